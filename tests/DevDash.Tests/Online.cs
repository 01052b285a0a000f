using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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

		/// <summary>
		/// The pushes to the browsers, as the host program hands them to the dashboard.
		/// </summary>
		public static void SetHostDelegates()
		{
			var hub = GlobalHost.ConnectionManager.GetHubContext<SignalHub>();
			if (PrefixEventManager.SignalR_Client == null)
				PrefixEventManager.SignalR_Client = id => string.IsNullOrEmpty(id) ? hub.Clients.All : hub.Clients.Client(id);
			if (PrefixEventManager.IsSignalRConnected == null)
				PrefixEventManager.IsSignalRConnected = () => SignalHub.IsConnected;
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
			Online.SetHostDelegates();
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
