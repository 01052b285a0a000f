/*
 * Connects SignalR clients to the dashboard's SignalHub and checks which clients toasts reach and
 * which origins the negotiate route answers. Within is the polling helper that DashHost and Online
 * also use.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using DevDash.Models;
using Microsoft.AspNet.SignalR.Client;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// The live hub at /signalr, with the served .NET client.
	/// </summary>
	[Collection("host")]
	public class HubTests
	{
		private readonly DashHost _host;

		public HubTests(DashHost host)
		{
			_host = host;
		}

		[Fact]
		public async Task ClientGetsToastsToAllAndToItself()
		{
			var connection = new HubConnection($"http://localhost:{_host.Port}/");
			IHubProxy hub = connection.CreateHubProxy("SignalHub");
			var toasts = new BlockingCollection<string>();
			// Each toast arrives as a message and a numeric level, so Info reads as 1 and Warning
			// as 3.
			hub.On<string, int>("toast", (message, level) => toasts.Add($"{message}|{level}"));

			await connection.Start();
			// The hub hears of the connection just after the client is told it is up.
			Assert.True(await Within(5, () => SignalHub.IsConnected));

			DataManager.SendToastMessage("to all", ToastLevel.Info);
			Assert.True(toasts.TryTake(out string toAll, 5000));
			DataManager.SendToastMessage("to you", ToastLevel.Warning, connection.ConnectionId);
			Assert.True(toasts.TryTake(out string toOne, 5000));
			// No client holds this connection id, so nothing may arrive within a second.
			DataManager.SendToastMessage("to someone else", ToastLevel.Error, Guid.NewGuid().ToString());
			Assert.False(toasts.TryTake(out _, 1000));
			Assert.Equal("to all|1", toAll);
			Assert.Equal("to you|3", toOne);
			connection.Stop(TimeSpan.FromSeconds(1));
		}

		[Fact]
		public async Task HubAnswersOnlyListedOriginsAndNoJsonp()
		{
			// callback=f asks for a JSONP reply, and a body starting with { shows that plain JSON
			// came back instead.
			string negotiate = "signalr/negotiate?clientProtocol=1.5&connectionData=%5B%7B%22name%22%3A%22signalhub%22%7D%5D&callback=f";
			foreach (string origin in new[] { "http://127.0.0.1", "http://other.example" })
			{
				var request = new HttpRequestMessage(HttpMethod.Get, negotiate);
				request.Headers.Add("Origin", origin);
				HttpResponseMessage response = await _host.Http.SendAsync(request);
				Assert.Equal(origin == "http://127.0.0.1", response.Headers.Contains("Access-Control-Allow-Origin"));
				Assert.StartsWith("{", await response.Content.ReadAsStringAsync());
			}
		}

		internal static async Task<bool> Within(int seconds, Func<bool> condition)
		{
			var watch = Stopwatch.StartNew();
			// Polls every 100 ms and tests the condition once more after the loop, so a condition
			// that turns true right at the deadline still counts.
			while (!condition() && watch.Elapsed.TotalSeconds < seconds)
				await Task.Delay(100);
			return condition();
		}
	}
}
