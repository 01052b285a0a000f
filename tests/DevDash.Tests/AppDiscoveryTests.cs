/*
 * Exercises IIS web-app discovery against the test machine's applicationHost.config. The first
 * test adds a site to that file and runs discovery. It then checks the cached app list, the
 * per-app settings and the logging-library flags, and that a hub client hears registerApplication
 * for the new site only once. The second test calls PrefixEventManager.DiscoverApps directly to
 * show that a scan returns apps only after the file's content changes, and null once the registry
 * reports IIS major version 6. Both tests write the original config text back before they end, and
 * the registry value is reset in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DevDash.PelleVik;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Win32;
using PrileRix.Core;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// IIS application discovery: AppDiscovery through the host's PrefixEventListener and
	/// IISAppDiscovery, on the IIS stand-in's applicationHost.config.
	/// </summary>
	[Collection("host")]
	public class AppDiscoveryTests
	{
		private readonly DashHost _host;

		/// <summary>
		/// xUnit hands in the shared "host" collection fixture; its Port is where the hub client
		/// connects.
		/// </summary>
		public AppDiscoveryTests(DashHost host)
		{
			_host = host;
		}

		[Fact]
		public async Task DiscoversTheSitesAppsCachesThemAndAnnouncesNewOnesOnce()
		{
			// A site no scan has seen yet (the tracker's scans cache the others without a client).
			int id = new Random().Next(100, 1000);
			// The original text is kept so the finally block can write it back.
			string config = File.ReadAllText(TestMachine.ApplicationHost);
			// Replacing the closing sites tag appends the new site last. Its random id of 100 to
			// 999 keeps its key, W3SVC_{id}_ROOT-{id}, apart from sites 1 and 2.
			File.WriteAllText(TestMachine.ApplicationHost, config.Replace("</sites>", $"<site name=\"Shop\" id=\"{id}\"><application path=\"/\">" +
				"<virtualDirectory path=\"/\" physicalPath=\"%windir%\\..\\inetpub\\intranet\" /></application></site></sites>"));
			var connection = new HubConnection($"http://localhost:{_host.Port}/");
			IHubProxy hub = connection.CreateHubProxy("SignalHub");
			// The handler runs on the hub client's thread, so a BlockingCollection lets the test
			// take pushes later with a timeout.
			var registered = new BlockingCollection<string>();
			// Each push is kept as appId|name|type; the path argument is dropped.
			hub.On<string, string, string, string>("registerApplication", (appId, path, name, type) => registered.Add($"{appId}|{name}|{type}"));
			await connection.Start();
			try
			{
				// Waits until the server side sees the connection, so the announcement of the new
				// site has a client to reach.
				Assert.True(await HubTests.Within(5, () => SignalHub.IsConnected));
				AppDiscovery.DiscoverWebApps(true);

				var apps = ProfilerSettings.CachedWebApps;
				// Each key is an app id plus a dash and its site id: the site 1 root, its /api
				// app, the site 2 root and the new site. Both sides are sorted so dictionary order
				// does not matter.
				Assert.Equal(new[] { "W3SVC_1_ROOT-1", "W3SVC_1_ROOT_api-1", "W3SVC_2_ROOT-2", $"W3SVC_{id}_ROOT-{id}" }.OrderBy(x => x), apps.Keys.OrderBy(x => x));
				var root = apps["W3SVC_1_ROOT-1"];
				Assert.Equal(("Storefront", "Development", "DefaultAppPool", "Default Web Site", "1"), (root.Z01_DisplayName, root.EnvironmentSetting, root.AppPoolName, root.SiteName, root.Z03_SiteID));
				// The stored path may mix backslashes and relative parts. Turning them to slashes
				// and taking the full path lets it match the machine's inetpub\wwwroot.
				Assert.Equal(Path.Combine(TestMachine.Root, "inetpub", "wwwroot"), Path.GetFullPath(root.PhysicalPath.Replace('\\', '/')));
				Assert.Equal(("Default Web Site/api", "2.1", "/api"), (apps["W3SVC_1_ROOT_api-1"].Z01_DisplayName, apps["W3SVC_1_ROOT_api-1"].AppVersion, apps["W3SVC_1_ROOT_api-1"].ApplicationPath));
				// The intranet folder has no web.config: listed with the server's settings alone.
				Assert.Equal(("Intranet/", "IntranetPool"), (apps["W3SVC_2_ROOT-2"].Z01_DisplayName, apps["W3SVC_2_ROOT-2"].AppPoolName));
				// For the apps in this config, discovery sets the first two flags and leaves the
				// third false.
				Assert.True(DevDashWindowsHost.IISAppDiscovery.UsingLog4Net && DevDashWindowsHost.IISAppDiscovery.UsingNLog);
				Assert.False(DevDashWindowsHost.IISAppDiscovery.UsingStackifyLib);

				// The new site's name is also cached in AppConfigNameCache under its full key.
				Assert.Equal("Shop/", AppConfigNameCache.Instance.GetFromCache($"W3SVC_{id}_ROOT-{id}").Name);
				Assert.True(await HubTests.Within(5, () => registered.Contains($"W3SVC_{id}_ROOT-{id}|Shop/|IIS")));
				// A short pause lets late pushes arrive, and the loop then drains them so the
				// second run starts from an empty collection.
				await Task.Delay(500);
				while (registered.TryTake(out _)) { }

				// A second discovery over the same config keeps 4 apps and must push nothing
				// within a second, because known apps are not announced again.
				AppDiscovery.DiscoverWebApps(true);
				Assert.Equal(4, apps.Count);
				Assert.False(registered.TryTake(out _, 1000));
			}
			finally
			{
				connection.Stop();
				File.WriteAllText(TestMachine.ApplicationHost, config);
			}
		}

		[Fact]
		public void ScansAgainOnlyWhenApplicationHostChangesAndNeverWithoutIis7()
		{
			// Brings discovery up to date with the current file before the DiscoverApps(false)
			// calls are checked.
			AppDiscovery.DiscoverWebApps(true);
			// The first look only notes the file's time.
			Assert.Null(PrefixEventManager.DiscoverApps(false));

			string config = File.ReadAllText(TestMachine.ApplicationHost);
			// Renumbering site 2 to 7 changes the content, so that site's root app id becomes
			// W3SVC_7_ROOT.
			File.WriteAllText(TestMachine.ApplicationHost, config.Replace("id=\"2\"", "id=\"7\""));
			// Moves the write time a minute ahead so it is newer than the time the last look
			// noted.
			File.SetLastWriteTimeUtc(TestMachine.ApplicationHost, DateTime.UtcNow.AddMinutes(1));
			var scan = PrefixEventManager.DiscoverApps(false);
			Assert.Contains(scan, x => x.Z04_AppID == "W3SVC_7_ROOT");
			// Same content and same time as the last scan, so the result is null.
			Assert.Null(PrefixEventManager.DiscoverApps(false));
			// A newer time with the same content is no change.
			File.SetLastWriteTimeUtc(TestMachine.ApplicationHost, DateTime.UtcNow.AddMinutes(2));
			Assert.Null(PrefixEventManager.DiscoverApps(false));
			File.WriteAllText(TestMachine.ApplicationHost, config);
			File.SetLastWriteTimeUtc(TestMachine.ApplicationHost, DateTime.UtcNow.AddMinutes(3));
			// With the original text back and a newer time, a scan lists 3 apps: two on site 1 and
			// one on site 2.
			Assert.Equal(3, PrefixEventManager.DiscoverApps(false).Count);

			// With MajorVersion 6 under InetStp, even a call with true returns null. The finally
			// block writes 10 back.
			Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp", true).SetValue("MajorVersion", 6);
			try
			{
				Assert.Null(PrefixEventManager.DiscoverApps(true));
			}
			finally
			{
				Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp", true).SetValue("MajorVersion", 10);
			}
		}
	}
}
