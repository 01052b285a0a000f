using System;
using System.IO;
using System.Threading.Tasks;
using DevDash.Models;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// The SystemResourceTracker the start sets going: its update timer pushes each ten
	/// seconds' breakdown to the browsers; its cleanup, first 5 seconds in, drops old summaries
	/// and, once an hour, runs the hourly job.
	/// </summary>
	[Collection("host")]
	public class ResourceTrackerTests
	{
		private readonly DashHost _host;

		public ResourceTrackerTests(DashHost host)
		{
			_host = host;
		}

		[Fact]
		public void TheBreakdownOfTheTenSecondsACapturedRequestFellInReachesTheBrowser()
		{
			using (var browser = new HubListener(_host, "performanceBreakdown"))
			{
				var folder = Path.Combine(_host.Folder, "Data", "ProfilerLogs", "tracker");
				Directory.CreateDirectory(folder);
				File.WriteAllText(Path.Combine(folder, "tracker.log"), CaptureTests.Log(CaptureTests.DotNetLog, Guid.NewGuid().ToString("N")));

				var breakdown = browser.Next("performanceBreakdown", 35000);
				while (breakdown != null && (long)breakdown[0]["RequestCount"] == 0)
					breakdown = browser.Next("performanceBreakdown", 35000);

				Assert.NotNull(breakdown);
				var period = (DateTime)breakdown[0]["TimePeriod"];
				Assert.Equal(0, period.Second % 10);
				Assert.Equal((long)period.Subtract(DataManager.EPOCH_START).TotalMilliseconds, (long)breakdown[0]["EpochMs"]);
				Assert.True((double)breakdown[0]["TotalTime"] > 0);
			}
		}

		[Fact]
		public async Task TheFirstCleanupDropsSummariesOlderThanFiveMinutesAndRunsTheHourlyJob()
		{
			// The hourly job's usage event: the profiler is off from the start.
			var sent = await Online.Telemetry(_host, "Profiler disabled");

			Assert.False(DataManager.Summaries.ContainsKey(_host.Started.AddMinutes(-6)));
			Assert.True(DataManager.Summaries.ContainsKey(_host.Started.AddMinutes(-3)));
			Assert.Contains(sent, i => (string)i["data"]["baseData"]["name"] == "Profiler disabled"
				&& (string)i["tags"]["ai.device.id"] == SettingsManager.DashSettings.AnonymousID);
		}
	}
}
