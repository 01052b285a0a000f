using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PrileRix.Core;
using Profiler.Models;
using Xunit;
using static DevDash.ConfigDiagnostics;

namespace DevDash.Tests
{
	/// <summary>
	/// ConfigDiagnostics.ScanProcesses over this machine's processes (IIS Express and Visual
	/// Studio are copies of sleep under their names), the profiler events in the event log and the
	/// banners it sends, with the profiler switched on.
	/// </summary>
	[Collection("host")]
	public class DiagnosticsTests : IDisposable
	{
		private readonly DashHost _host;
		private readonly HubListener _browser;

		public DiagnosticsTests(DashHost host)
		{
			_host = host;
			_browser = new HubListener(host, "toast");
			SwitchProfiler(host, "true");
		}

		public void Dispose()
		{
			_browser.Dispose();
			SwitchProfiler(_host, "false");
			Environment.SetEnvironmentVariable("COR_PROFILER", null);
			Environment.SetEnvironmentVariable("COR_ENABLE_PROFILING", null);
		}

		[Fact]
		public void NewWebServersAreTrackedWithTheirProfilerStateAndWarnedAbout()
		{
			// Under Mono a process's start environment reads as this one's: the variables the new
			// processes see are set here. First another profiler's.
			Environment.SetEnvironmentVariable("COR_ENABLE_PROFILING", "1");
			Environment.SetEnvironmentVariable("COR_PROFILER", "{71DA0A04-7777-4EC6-9643-7D28B46A8A41}");
			var (express, studio) = (Start("iisexpress"), Start("devenv"));
			WaitTillTracked(express, studio);
			var banners = Banners(2);
			Assert.Contains("New IIS Express process found, but Visual Studio needs to be restarted before Prefix will work", banners);
			Assert.Contains("Visual Studio needs to be restarted before Prefix will work properly", banners);
			Assert.Equal(WebserverInfo.EnvVarStatus.Incorrect, TrackedProcesses[express.Id].EnvironmentVariables);
			Assert.Equal(WebserverInfo.ProcessTypeEnum.VSDevEnv, TrackedProcesses[studio.Id].ProcessType);

			// The right variables; the .NET runtime logged another profiler loading into one process,
			// and the profiler writes logs for the other.
			Environment.SetEnvironmentVariable("COR_PROFILER", ProfilerSettings.PROFILER_GUID);
			var (other, profiled) = (Start("iisexpress"), Start("iisexpress"));
			WriteProfilerEvent(other.Id, "{ad5651a8-b5c8-46ca-a11b-e82aec2b8e78}");
			Directory.CreateDirectory(Path.Combine(_host.Folder, "Data", "ProfilerLogs", profiled.Id.ToString()));
			WaitTillTracked(other, profiled);
			// Another test run's processes may be warned about too.
			banners = Banners(1);
			Assert.Contains($"New IIS Express process found (pid {other.Id}), but a different profiler (Microsoft SCOM) is active. Conflicting profiler found.", banners);
			Assert.DoesNotContain(banners, x => x.Contains($"pid {profiled.Id}"));
			var info = TrackedProcesses[other.Id];
			Assert.Equal((EventViewerScanResult.WrongProfiler, WebserverInfo.EnvVarStatus.Correct, false), (info.EventViewerScanResult, info.EnvironmentVariables, info.ProfilerLoaded));
			info = TrackedProcesses[profiled.Id];
			Assert.Equal((EventViewerScanResult.NotFound, true, true), (info.EventViewerScanResult, info.HasProfilerFolder, info.ProfilerLoaded));

			foreach (var process in new[] { express, studio, other, profiled })
				process.Kill();
		}

		internal static void SwitchProfiler(DashHost host, string on)
		{
			var ini = new IniParser(Path.Combine(host.Folder, "stackify.ini"));
			ini.AddSetting("Settings", "ProfileDotnet", on);
			ini.SaveSettings();
			SettingsManager.RefreshSettings();
		}

		private static Process Start(string name)
		{
			string program = Path.Combine(TestMachine.Root, name);
			if (!File.Exists(program))
				File.Copy("/bin/sleep", program);
			return Process.Start(program, "120");
		}

		/// <summary>
		/// Waits till a scan took the processes up: the tracker's, or one of its own once they are
		/// old enough to be looked at (5 seconds).
		/// </summary>
		private static void WaitTillTracked(params Process[] processes)
		{
			var watch = Stopwatch.StartNew();
			while (!processes.All(x => TrackedProcesses.ContainsKey(x.Id)) && watch.Elapsed.TotalSeconds < 20)
			{
				System.Threading.Thread.Sleep(500);
				if (watch.Elapsed.TotalSeconds > 5)
					ScanProcesses();
			}
		}

		/// <summary>
		/// The banners among the next toasts, waiting for that many and a second more.
		/// </summary>
		private string[] Banners(int count) =>
			Enumerable.Range(0, count + 1).Select(i => _browser.Next("toast", i < count ? 5000 : 1000)).TakeWhile(x => x != null)
				.Where(x => (int)x[1] == (int)ToastLevel.Banner).Select(x => (string)x[0]).ToArray();

		private static void WriteProfilerEvent(int pid, string clsid)
		{
			if (!EventLog.SourceExists(".NET Runtime"))
				EventLog.CreateEventSource(".NET Runtime", "Application");
			EventLog.WriteEntry(".NET Runtime", $".NET Runtime version 4.0.30319.0 - The profiler was loaded successfully.  Profiler CLSID: '{clsid}'.  Process ID (decimal): {pid}.  Message ID: [0x2507].",
				EventLogEntryType.Information, 1022);
		}
	}
}
