using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using DevDash.Models;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Http;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// J12 the live hub at /signalr, with the served .NET client.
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
		public async Task ClientGetsToastsToAllAndToItselfAndIsDroppedAfterTheTimeoutWhenItVanishes()
		{
			var connection = new HubConnection($"http://localhost:{_host.Port}/");
			IHubProxy hub = connection.CreateHubProxy("SignalHub");
			var toasts = new BlockingCollection<string>();
			hub.On<string, int>("toast", (message, level) => toasts.Add($"{message}|{level}"));

			await connection.Start(new ClosedTabHttpClient());
			// The hub hears of the connection just after the client is told it is up.
			Assert.True(await Within(5, () => SignalHub.IsConnected));

			DataManager.SendToastMessage("to all", ToastLevel.Info);
			Assert.True(toasts.TryTake(out string toAll, 5000));
			DataManager.SendToastMessage("to you", ToastLevel.Warning, connection.ConnectionId);
			Assert.True(toasts.TryTake(out string toOne, 5000));
			DataManager.SendToastMessage("to someone else", ToastLevel.Error, Guid.NewGuid().ToString());
			Assert.False(toasts.TryTake(out _, 1000));
			Assert.Equal("to all|1", toAll);
			Assert.Equal("to you|3", toOne);

			// Like a closed browser tab: the client goes without telling the server.
			var gone = Stopwatch.StartNew();
			connection.Stop(TimeSpan.FromSeconds(1));
			Assert.True(await Within(15, () => !SignalHub.IsConnected));
			// Startup's disconnect timeout is six seconds.
			Assert.InRange(gone.Elapsed.TotalSeconds, 5, 12);
		}

		internal static async Task<bool> Within(int seconds, Func<bool> condition)
		{
			var watch = Stopwatch.StartNew();
			while (!condition() && watch.Elapsed.TotalSeconds < seconds)
				await Task.Delay(100);
			return condition();
		}

		/// <summary>
		/// The client's own HTTP client, except that its abort request never reaches the server.
		/// </summary>
		private class ClosedTabHttpClient : IHttpClient
		{
			private readonly DefaultHttpClient _inner = new DefaultHttpClient();

			public void Initialize(IConnection connection) => _inner.Initialize(connection);

			public Task<IResponse> Get(string url, Action<IRequest> prepareRequest, bool isLongRunning) =>
				_inner.Get(url, prepareRequest, isLongRunning);

			public Task<IResponse> Post(string url, Action<IRequest> prepareRequest, IDictionary<string, string> postData, bool isLongRunning) =>
				url.Contains("/abort")
					? Task.FromException<IResponse>(new WebException("the tab is closed"))
					: _inner.Post(url, prepareRequest, postData, isLongRunning);
		}
	}
}
