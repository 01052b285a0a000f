using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using DevDash.Models;
using PrileRix.Core;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// J11 the SystemResourceTracker the start sets going: its update timer pushes each ten
	/// seconds' breakdown to the browsers; its cleanup drops old summaries and, once an hour, runs
	/// the hourly job.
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
		public async Task TheCleanupDropsSummariesOlderThanFiveMinutesAndRunsTheHourlyJobWhenDue()
		{
			var tracker = SystemResourceTracker.Instance;
			DateTime old = DateTime.UtcNow.AddMinutes(-6).Truncate(TimeSpan.FromSeconds(10)), recent = old.AddMinutes(3);
			DataManager.Summaries[old] = new AppSummary();
			DataManager.Summaries[recent] = new AppSummary();
			await Online.Register(_host);
			DiagnosticsTests.SwitchProfiler(_host, "true");
			var telemetry = new HttpListener { Prefixes = { _host.Telemetry } };
			telemetry.Start();
			try
			{
				using (var browser = new HubListener(_host, "version"))
				{
					var sent = Task.Run(() => MessageTests.Read(telemetry.GetContext()));
					// As the cleanup timer fires, an hour after the last hourly job.
					typeof(SystemResourceTracker).GetField("_LastHourlyJob", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tracker, DateTime.UtcNow.AddHours(-2));
					typeof(SystemResourceTracker).GetMethod("CleanupHistory", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tracker, new object[] { null });

					Assert.False(DataManager.Summaries.ContainsKey(old));
					Assert.True(DataManager.Summaries.ContainsKey(recent));
					// The hourly job: the usage event, the messages (with the new version) and the ping.
					Assert.Same(sent, await Task.WhenAny(sent, Task.Delay(10000)));
					Assert.Contains("\"name\":\"Profiler enabled\"", await sent);
					Assert.True((bool)browser.Next("version")[0]);
					Assert.Contains(DataManager.Messages, m => m.Html == "A new version is available.");
				}
			}
			finally
			{
				telemetry.Close();
				DiagnosticsTests.SwitchProfiler(_host, "false");
				AccountManager.SetAccountInfo(AccountManager.GetDefaultAccountInfo());
			}
		}
	}
}
