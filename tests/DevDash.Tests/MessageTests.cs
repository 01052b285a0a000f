using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DevDash.Models;
using DevDash.PelleVik;
using Newtonsoft.Json.Linq;
using Profiler.Models;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// The service's messages, the trace-list banners and the popup; usage telemetry.
	/// </summary>
	[Collection("host")]
	public class MessageTests : IDisposable
	{
		/// <summary>
		/// banner1.html to banner4.html: the set each round hands back to MarketingManager, and the
		/// only values a mixed-in banner may take.
		/// </summary>
		private static readonly string[] Banners = Enumerable.Range(1, 4).Select(i => $"/file/marketing/tracelist/banner{i}.html").ToArray();
		private readonly DashHost _host;
		private readonly HubListener _hub;

		public MessageTests(DashHost host)
		{
			_host = host;
			_hub = new HubListener(host, "version", "requestCompleted", "marketingPopUp");
		}

		public void Dispose() => _hub.Dispose();

		[Fact]
		public async Task SyncKeepsTheMessagesPushesTheNewVersionAndTheTraceListMixesInABannerThenThePopupComesOnce()
		{
			await Online.Register(_host);
			bool synced = await AccountApi.SyncMessages();
			var version = _hub.Next("version");
			string banner = SendTraceList(60);
			// The first lost focus pushes the popup, and the same post repeated below must not.
			var acknowledged = await _host.Http.PostAsync("event/windowlostfocus", Online.Json(new UserEventData { connectionid = _hub.ConnectionId }));
			var popup = _hub.Next("marketingPopUp");
			await _host.Http.PostAsync("event/windowlostfocus", Online.Json(new UserEventData { connectionid = _hub.ConnectionId }));

			Assert.True(synced);
			Assert.Equal("Acknowledged", await acknowledged.Content.ReadAsStringAsync());
			Assert.Equal(new short[] { 99, 0, 1001, 1001, 1001, 1001, 1002 }, DataManager.Messages.Select(m => m.Type));
			Assert.True((bool)version[0]);
			Assert.Contains(banner, Banners);
			Assert.Equal("/file/marketing/popups/popup1.html", (string)popup[0]);
			// One popup a day.
			Assert.Null(_hub.Next("marketingPopUp", 1000));
		}

		[Fact]
		public async Task ADemonstrationGetsItsOwnMessagesAndNoAccountNoSync()
		{
			await Online.Register(_host);
			using (Online.Demo())
			{
				Assert.True(await AccountApi.SyncMessages());
				Assert.Equal("You are looking at the demonstration.", DataManager.Messages.Single().Html);
			}

			var account = AccountManager.GetAccountInfo();
			// With no email there is no account to sync for, so SyncMessages answers false.
			account.Email = null;
			AccountManager.SetAccountInfo(account);
			Assert.False(await AccountApi.SyncMessages());
		}

		[Fact]
		public async Task EachBannerCanComeFirstFromAFreshSet()
		{
			await Online.Register(_host);
			var first = new HashSet<string>();
			for (int i = 0; i < 40; i++)
			{
				// Resetting the set before each list lets any banner come first, and 40 rounds
				// make it likely that each of the four is seen.
				MarketingManager.SetBanners(Banners.ToList());
				first.Add(SendTraceList(60));
			}

			Assert.Equal(Banners.OrderBy(b => b), first.OrderBy(b => b));
		}

		[Fact]
		public async Task TelemetryFlushesItsQueueWithThePlaceholderKeyAndTheAnonymousIdAndADemonstrationSendsNothing()
		{
			await Online.Register(_host);
			string page = Guid.NewGuid().ToString();
			// This event is tracked in demonstration mode, so the service must not receive it; the
			// last assertion checks that no name starting with the page id and " in" arrived.
			using (Online.Demo())
				EventTracker.TrackEvent(page + " in a demonstration", true);
			EventTracker.TrackPageView(page);
			EventTracker.TrackEvent("Profiler enabled", true);

			var sent = await Online.Telemetry(_host, page);
			var view = sent.Single(i => (string)i["data"]["baseData"]["name"] == page);
			Assert.Equal("YOUR_INSTRUMENTATION_KEY", (string)view["iKey"]);
			Assert.Equal(SettingsManager.DashSettings.AnonymousID, (string)view["tags"]["ai.device.id"]);
			Assert.DoesNotContain(sent, i => ((string)i["data"]["baseData"]["name"]).StartsWith(page + " in"));
		}

		/// <summary>
		/// Sends that many trace-list rows to this browser and answers the banner mixed in.
		/// </summary>
		private string SendTraceList(int count)
		{
			var summaries = Enumerable.Range(0, count).Select(i => new RequestSummary { ID = i.ToString(), Started = DateTime.UtcNow });
			MarketingManager.SendToTraceList(summaries, _hub.ConnectionId);
			var items = new List<JToken>();
			// The rows may be split over several requestCompleted pushes, each carrying an array
			// of items as its first argument, and collecting stops once count summaries have come.
			while (items.Count(i => (int)i["Type"] == (int)TraceListItemType.RequestSummary) < count)
				items.AddRange(_hub.Next("requestCompleted")[0]);
			// Single requires exactly one banner among the collected items.
			return (string)items.Single(i => (int)i["Type"] == (int)TraceListItemType.Banner)["Item"]["Src"];
		}
	}
}
