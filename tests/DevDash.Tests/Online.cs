using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DevDash.Models;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Profiler.Models;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// What a user has beside the dashboard (the online service's mail and web sign-in), and the
	/// account states the tests start from.
	/// </summary>
	internal static class Online
	{
		private static readonly HttpClient Client = new HttpClient();

		public static string NewEmail() => $"user-{Guid.NewGuid():N}@example.test";

		/// <summary>The verification code in the user's mailbox.</summary>
		public static Task<string> Mail(DashHost host, string email) =>
			Client.GetStringAsync($"{host.Online.Url}standin/mail?to={Uri.EscapeDataString(email)}");

		/// <summary>The usage telemetry the service received, once it holds an item of that name (within 10 s).</summary>
		public static async Task<List<JToken>> Telemetry(DashHost host, string name)
		{
			List<JToken> items = null;
			await HubTests.Within(10, () => (items = JArray.Parse(Client.GetStringAsync($"{host.Online.Url}standin/telemetry").Result).ToList())
				.Any(i => (string)i["data"]["baseData"]["name"] == name));
			return items;
		}

		/// <summary>An account made on the service's web site.</summary>
		public static async Task GiveUser(DashHost host, string email, string password) =>
			(await Client.PostAsync($"{host.Online.Url}standin/users", Json(new UserModel { Email = email, Password = password }))).EnsureSuccessStatusCode();

		/// <summary>The web sign-in, answering the token its link to the dashboard carries.</summary>
		public static async Task<string> WebSignIn(DashHost host, string email, string password) =>
			await (await Client.PostAsync($"{host.Online.Url}standin/signin", Json(new UserModel { Email = email, Password = password }))).Content.ReadAsStringAsync();

		/// <summary>
		/// Starts from a fresh install's account and registers a new email through the account
		/// route, verifying it when asked to.
		/// </summary>
		public static async Task<string> Register(DashHost host, bool verify = false)
		{
			AccountManager.SetAccountInfo(AccountManager.GetDefaultAccountInfo());
			string email = NewEmail();
			(await host.Http.PostAsync($"account/register/{email}", null)).EnsureSuccessStatusCode();
			Assert.Equal(email, AccountManager.GetAccountInfo().Email);
			if (verify)
				await PostForm(host, "account", "token", await Mail(host, email));
			return email;
		}

		/// <summary>
		/// Makes the stored account the service's demonstration account until disposed. (The tests
		/// give no account a paid licence: the licence server's stand-in grants none.)
		/// </summary>
		public static IDisposable Demo()
		{
			SetDemo(true);
			return new Undo(() => SetDemo(false));
		}

		private static void SetDemo(bool on)
		{
			var account = AccountManager.GetAccountInfo();
			account.DemoMode = on;
			AccountManager.SetAccountInfo(account);
		}

		private sealed class Undo : IDisposable
		{
			private readonly Action _action;
			public Undo(Action action) => _action = action;
			public void Dispose() => _action();
		}

		public static async Task<string> PostForm(DashHost host, string path, string name, string value, bool ajax = false)
		{
			var request = new HttpRequestMessage(HttpMethod.Post, path)
			{
				Content = new FormUrlEncodedContent(new Dictionary<string, string> { { name, value } })
			};
			if (ajax)
				request.Headers.Add("X-Requested-With", "XMLHttpRequest");
			return await (await host.Http.SendAsync(request)).Content.ReadAsStringAsync();
		}

		public static HttpRequestMessage Ajax(HttpMethod method, string path)
		{
			var request = new HttpRequestMessage(method, path);
			request.Headers.Add("X-Requested-With", "XMLHttpRequest");
			return request;
		}

		public static StringContent Json(object value) =>
			new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
	}

	/// <summary>
	/// A browser on the dashboard's hub that keeps the arguments of the pushes it hears.
	/// </summary>
	internal sealed class HubListener : IDisposable
	{
		private readonly HubConnection _connection;
		private readonly ConcurrentDictionary<string, BlockingCollection<IList<JToken>>> _pushes =
			new ConcurrentDictionary<string, BlockingCollection<IList<JToken>>>();

		public HubListener(DashHost host, params string[] methods)
		{
			_connection = new HubConnection($"http://localhost:{host.Port}/");
			IHubProxy hub = _connection.CreateHubProxy("SignalHub");
			foreach (string method in methods)
			{
				var pushes = _pushes.GetOrAdd(method, m => new BlockingCollection<IList<JToken>>());
				hub.Subscribe(method).Received += args => pushes.Add(args);
			}
			_connection.Start().Wait();
		}

		public string ConnectionId => _connection.ConnectionId;

		/// <summary>The arguments of the next push of the method, or null when none comes in time.</summary>
		public IList<JToken> Next(string method, int milliseconds = 5000) =>
			_pushes[method].TryTake(out var args, milliseconds) ? args : null;

		public void Dispose()
		{
			_connection.Stop(TimeSpan.FromSeconds(1));
		}
	}
}
