using System;
using System.Collections.Concurrent;
using System.Diagnostics;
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
			hub.On<string, int>("toast", (message, level) => toasts.Add($"{message}|{level}"));

			await connection.Start();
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
			connection.Stop(TimeSpan.FromSeconds(1));
		}

		internal static async Task<bool> Within(int seconds, Func<bool> condition)
		{
			var watch = Stopwatch.StartNew();
			while (!condition() && watch.Elapsed.TotalSeconds < seconds)
				await Task.Delay(100);
			return condition();
		}
	}
}
