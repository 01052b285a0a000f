/*
 * Drives the profiler switch and IIS restart routes over the shared host's HTTP client and checks
 * what each call leaves behind: the stackify.ini text, the W3SVC service's Environment registry
 * value, SettingsManager's profiler check, and the toasts a HubListener hears. Each test ends by
 * turning demo mode on to check the refusal. A finally block then turns it off again, because the
 * account info belongs to the whole "host" collection and later tests would otherwise see demo
 * mode.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// POST /settings/profiler/{enabled} and /settings/restartiis, through DashController and
	/// the host's PrefixEventListener, on the IIS stand-in.
	/// </summary>
	[Collection("host")]
	public class ProfilerSwitchTests
	{
		/// <summary>
		/// Machine registry key of the IIS web service; its multi-string Environment value holds
		/// the profiler variables the service gets.
		/// </summary>
		private const string W3svc = @"SYSTEM\CurrentControlSet\Services\W3SVC";
		private readonly DashHost _host;

		public ProfilerSwitchTests(DashHost host)
		{
			_host = host;
		}

		/// <summary>
		/// Posts with no body and returns the raw response text, which for these routes is "true"
		/// or "false".
		/// </summary>
		private async Task<string> Post(string path) => await (await _host.Http.PostAsync(path, null)).Content.ReadAsStringAsync();

		/// <summary>
		/// Read fresh on each use, so every assertion sees the file as the last request left it.
		/// </summary>
		private string Ini => File.ReadAllText(Path.Combine(_host.Folder, "stackify.ini"));

		[Fact]
		public async Task SwitchingTheProfilerOnAndOffWritesStackifyIniClearsTheServiceCopyAndTellsTheBrowser()
		{
			// Seeds both profiler variables plus one unrelated entry, so the check after enabling
			// can show that only the profiler pair is removed.
			Registry.LocalMachine.CreateSubKey(W3svc).SetValue("Environment",
				new[] { "COR_ENABLE_PROFILING=1", "COR_PROFILER={68130646-C19E-459E-8BF4-5137ED7B3FD7}", "APP_MODE=test" }, RegistryValueKind.MultiString);
			using (var browser = new HubListener(_host, "hideWelcome", "toast"))
			{
				try
				{
					Assert.Equal("true", await Post("settings/profiler/true"));
					Assert.NotNull(browser.Next("hideWelcome"));
					Assert.Contains("ProfileDotnet=true", Ini);
					Assert.True(SettingsManager.IsDotNetProfilerConfigured());
					// IIS 7 and later: the service's own copy of the variables goes, its other values stay.
					Assert.Equal(new[] { "APP_MODE=test" }, Registry.LocalMachine.OpenSubKey(W3svc).GetValue("Environment"));

					Assert.Equal("true", await Post("settings/profiler/false"));
					// A toast is compared as its arguments joined by "|": the message, then a
					// number that differs by kind (3 for refusals, 1 for progress, 0 for done, 2
					// for failure in these tests).
					Assert.Equal("Profiler has been disabled|3", string.Join("|", browser.Next("toast")));
					Assert.Contains("ProfileDotnet=false", Ini);
					Assert.False(SettingsManager.IsDotNetProfilerConfigured());

					// In demo mode the switch answers "false", toasts the reason and leaves the
					// ini at the false it already held.
					AccountManager.GetAccountInfo().DemoMode = true;
					Assert.Equal("false", await Post("settings/profiler/true"));
					Assert.Equal("Demo mode does not allow the Profiler to be changed|3", string.Join("|", browser.Next("toast")));
					Assert.Contains("ProfileDotnet=false", Ini);
				}
				finally
				{
					AccountManager.GetAccountInfo().DemoMode = false;
				}
			}
		}

		[Fact]
		public async Task RestartingIisToastsEachStepOrItsFailureAndDemoModeRefuses()
		{
			using (var browser = new HubListener(_host, "toast"))
			{
				try
				{
					Assert.Equal("true", await Post("settings/restartiis"));
					Assert.Equal("Stopping IIS...|1", string.Join("|", browser.Next("toast")));
					Assert.Equal("Starting IIS...|1", string.Join("|", browser.Next("toast")));
					Assert.Equal("IIS has been restarted|0", string.Join("|", browser.Next("toast")));

					// iisreset can't be run: the restart is reported as not done, and still answered true.
					File.Move(TestMachine.IisReset, TestMachine.IisReset + ".gone");
					Assert.Equal("true", await Post("settings/restartiis"));
					Assert.Equal("Stopping IIS...|1", string.Join("|", browser.Next("toast")));
					// Only the stopping toast comes before the failure toast; no starting toast is
					// sent.
					Assert.Equal("IIS restart not completed.|2", string.Join("|", browser.Next("toast")));

					AccountManager.GetAccountInfo().DemoMode = true;
					Assert.Equal("false", await Post("settings/restartiis"));
					Assert.Equal("Demo mode does not allow restarting IIS|3", string.Join("|", browser.Next("toast")));
				}
				finally
				{
					AccountManager.GetAccountInfo().DemoMode = false;
					// Moves iisreset back only if it was moved, so a failure before the move
					// doesn't make the cleanup throw.
					if (File.Exists(TestMachine.IisReset + ".gone"))
						File.Move(TestMachine.IisReset + ".gone", TestMachine.IisReset);
				}
			}
		}
	}
}
