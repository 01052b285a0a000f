/*
 * Tests the custom-config controller by creating it directly and calling its actions on app
 * folders built under a unique subfolder of the host folder. Each controller gets a request whose
 * form body holds this test's hub connection id, or holds nothing. The constructor copies the
 * tools folder into the host folder and starts a hub client that records the named pushes in
 * arrival order. Dispose stops that client and puts back the RestartIIS hook a test may replace.
 * Tests wait on the pushes with HubTests.Within. Analyzed removes one mapping run's pushes from
 * the front of the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DevDash.Controllers;
using DevDash.Models;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// Custom instrumentation config. Its routes are premium and not for demo mode: over HTTP
	/// the free licence is refused, so behind the gates the controller's code is called directly,
	/// on folders made here, and its pushes are read from a hub client.
	/// </summary>
	[Collection("host")]
	public class CustomConfigTests : IDisposable
	{
		private readonly DashHost _host;
		private readonly HubConnection _connection;
		/// <summary>
		/// Every push in arrival order as name and payload. The hub handlers add to it on another
		/// thread, so each access takes a lock on it.
		/// </summary>
		private readonly List<KeyValuePair<string, JToken>> _pushes = new List<KeyValuePair<string, JToken>>();
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own folder and app names
		/// never collide.
		/// </summary>
		private readonly string _folder;
		/// <summary>
		/// RestartIIS as it was at construction. One test swaps in a counter, and Dispose restores
		/// this value.
		/// </summary>
		private readonly Func<bool> _restartIIS = PrefixEventManager.RestartIIS;

		public CustomConfigTests(DashHost host)
		{
			_host = host;
			_folder = Path.Combine(host.Folder, Guid.NewGuid().ToString("N"));
			// The install folder holds tools\AssemblyMapper.exe, as the host's build leaves it.
			string tools = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");
			Directory.CreateDirectory(Path.Combine(host.Folder, "tools"));
			// Overwriting is allowed because every test instance copies the same files into the
			// shared host folder.
			foreach (string file in Directory.GetFiles(tools))
				File.Copy(file, Path.Combine(host.Folder, "tools", Path.GetFileName(file)), true);

			_connection = new HubConnection($"http://localhost:{host.Port}/");
			IHubProxy hub = _connection.CreateHubProxy("SignalHub");
			// Each of these pushes carries a single JSON value and is stored under its own name.
			foreach (string name in new[] { "registerApplication", "analyzationProgress", "registerAssembly", "registerType", "directoryFound" })
				hub.On<JToken>(name, value => { lock (_pushes) _pushes.Add(new KeyValuePair<string, JToken>(name, value)); });
			// A toast carries a message and a level; only the message is kept.
			hub.On<string, int>("toast", (message, level) => { lock (_pushes) _pushes.Add(new KeyValuePair<string, JToken>("toast", message)); });
			// Waits for the start so the connection id exists before any request body uses it.
			_connection.Start().Wait();
		}

		public void Dispose()
		{
			_connection.Stop();
			PrefixEventManager.RestartIIS = _restartIIS;
		}

		[Fact]
		public async Task PageIsServedAndEveryRegisteredAppIsPushed()
		{
			// The page is taken before any app is added; its content is read at the end.
			HttpResponseMessage page = Controller().Config();
			string app = WebApp("Listed");
			Controller().AddApplication(app);

			// Even without a connection id the list is answered Accepted. Together with the push
			// from AddApplication, the app's path is announced twice.
			Assert.Equal(HttpStatusCode.Accepted, Controller(null).GetApplications().StatusCode);

			Assert.Equal(HttpStatusCode.OK, page.StatusCode);
			Assert.Contains("<html", await page.Content.ReadAsStringAsync(), StringComparison.OrdinalIgnoreCase);
			// Paths come back with backslashes, hence Windows(app).
			Assert.True(await HubTests.Within(10, () => Pushed("registerApplication").Count(a => (string)a["Path"] == Windows(app)) == 2));
		}

		[Fact]
		public async Task WebAppFolderAndExeAreRegisteredUnderTheirAppSettingsName()
		{
			string web = WebApp("Shop");
			string exe = ExeApp("Worker");

			JObject webApp = await Json(Controller().AddApplication(web));
			JObject exeApp = await Json(Controller().AddApplication(exe));

			// The id is the backslashed path, lower-cased, with each backslash turned into an
			// underscore.
			Assert.Equal(Windows(web).Replace("\\", "_").ToLower(), (string)webApp["Id"]);
			// A web.config folder is typed IIS Express and an exe folder Executable. Each takes
			// its name from the appSettings that AppSettings writes.
			Assert.Equal("Shop|IIS Express", $"{webApp["Name"]}|{webApp["AppType"]}");
			Assert.Equal("Worker app|Executable", $"{exeApp["Name"]}|{exeApp["AppType"]}");
			Assert.True(await HubTests.Within(10, () => Pushed("registerApplication").Count == 2));
			Assert.Equal(new[] { "Shop", "Worker app" }, Pushed("registerApplication").Select(a => (string)a["Name"]));
		}

		[Fact]
		public void AppIsNotRegisteredWithoutConnectionOrWithoutAWebAppOrExe()
		{
			// The plain folder has a dll in bin but no web.config, and only a vshost exe, so it
			// counts as neither kind of app.
			string plain = Path.Combine(_folder, "plain");
			Directory.CreateDirectory(Path.Combine(plain, "bin"));
			File.WriteAllText(Path.Combine(plain, "bin", "lib.dll"), "");
			File.WriteAllText(Path.Combine(plain, "app.vshost.exe"), "");

			// A request without a connection id is BadRequest even for a valid web app.
			Assert.Equal(HttpStatusCode.BadRequest, Controller(null).AddApplication(WebApp("Shop")).StatusCode);
			Assert.Equal(HttpStatusCode.NotFound, Controller().AddApplication(Path.Combine(_folder, "none")).StatusCode);
			Assert.Equal(HttpStatusCode.NotFound, Controller().AddApplication(plain).StatusCode);
		}

		[Fact]
		public async Task AppIsMappedOverThePipeAndWithinTheHourAgainFromTheCache()
		{
			string web = WebApp("Mapped");
			string id = (string)(await Json(Controller().AddApplication(web)))["Id"];
			// Map files that already exist, so only those this run writes are counted.
			List<string> before = Maps();

			// Accepted comes back at once; the mapping's results arrive later as pushes.
			Assert.Equal(HttpStatusCode.Accepted, Controller().LoadApplication(id).StatusCode);
			List<KeyValuePair<string, JToken>> mapped = await Analyzed();
			// The new files' write times are noted, to show the second run reads them without
			// rewriting them.
			var written = Maps().Except(before).ToDictionary(f => f, File.GetLastWriteTimeUtc);
			// A second load right after the first is within the hour, so it is served from those
			// files.
			Assert.Equal(HttpStatusCode.Accepted, Controller().LoadApplication(id).StatusCode);
			List<KeyValuePair<string, JToken>> cached = await Analyzed();

			// Progress runs 1, 2, 50, 100 and ends with 0, for both the mapped and the cached run.
			Assert.Equal(new[] { 1, 2, 50, 100, 0 }, Progress(mapped));
			var maps = mapped.Where(p => p.Key == "registerAssembly").Select(p => p.Value).ToList();
			// The two assemblies copied into bin, each tagged with the app's id and name.
			Assert.Equal(new[] { "Knock.Enums", "Profiler.Models" }, maps.Select(m => (string)m["name"]).OrderBy(m => m));
			Assert.All(maps, m => Assert.Equal($"{id}|Mapped", $"{m["appId"]}|{m["appName"]}"));
			// each assembly's types come in batches of at most 50, as many as it reported
			var types = mapped.Where(p => p.Key == "registerType").ToList();
			Assert.All(types, p => Assert.InRange(p.Value.Count(), 1, 50));
			// For each assembly, the reported type count equals the sum of its batch sizes.
			// Batches are grouped by the assembly field of their first type.
			Assert.Equal(maps.Select(m => $"{m["fullname"]}|{m["types"]}").OrderBy(m => m),
				types.GroupBy(p => (string)p.Value[0]["assembly"]).Select(g => $"{g.Key}|{g.Sum(p => p.Value.Count())}").OrderBy(m => m));
			Assert.Equal(4, written.Count);
			Assert.Equal(new[] { 1, 2, 50, 100, 0 }, Progress(cached));
			Assert.Equal(maps.Select(m => (string)m["fullname"]).OrderBy(n => n), cached.Where(p => p.Key == "registerAssembly").Select(p => (string)p.Value["fullname"]).OrderBy(n => n));
			Assert.Equal(types.Count, cached.Count(p => p.Key == "registerType"));
			// Unchanged write times show the cached run left the map files alone.
			Assert.All(written, f => Assert.Equal(f.Value, File.GetLastWriteTimeUtc(f.Key)));
		}

		[Fact]
		public async Task AnyFolderIsMappedForAllApps()
		{
			string exe = ExeApp("Worker");

			// LoadPath maps a folder for all apps, tagged with appId * and appName --.
			Assert.Equal(HttpStatusCode.Accepted, Controller().LoadPath(exe).StatusCode);
			List<KeyValuePair<string, JToken>> mapped = await Analyzed();

			// The exe folder holds one assembly, so a single registerAssembly push is expected.
			JToken map = mapped.Single(p => p.Key == "registerAssembly").Value;
			Assert.Equal("*|--|AssemblyMapper", $"{map["appId"]}|{map["appName"]}|{map["name"]}");
			Assert.Equal((int)map["types"], mapped.Where(p => p.Key == "registerType").Sum(p => p.Value.Count()));
		}

		[Fact]
		public async Task MappingAnUnknownAppOrNoPathIsNotFound()
		{
			// An unknown id, a blank id and an empty path are all NotFound, and a toast says
			// Application not found.
			Assert.Equal(HttpStatusCode.NotFound, Controller().LoadApplication("c~no_such_app").StatusCode);
			Assert.Equal(HttpStatusCode.NotFound, Controller().LoadApplication(" ").StatusCode);
			Assert.Equal(HttpStatusCode.NotFound, Controller().LoadPath("").StatusCode);
			Assert.True(await HubTests.Within(10, () => Pushed("toast").Any(t => (string)t == "Application not found")));
		}

		[Fact]
		public async Task DefaultAndAppConfigsAreSavedAndReadBackWithTheirMessageAndRestart()
		{
			int restarts = 0;
			// Counts calls and always returns true, since the count is above 0 after the
			// increment.
			PrefixEventManager.RestartIIS = () => ++restarts > 0;
			string id = (string)(await Json(Controller().AddApplication(ExeApp("Worker"))))["Id"];
			var cart = new ConfigMap { Class = "Shop.Cart", Method = "Add", Comment = "basket" };

			Assert.Equal(HttpStatusCode.OK, Controller().SaveDefaultMap(new List<ConfigMap> { cart }).StatusCode);
			Assert.Equal(1, restarts);
			Assert.Equal(HttpStatusCode.OK, Controller().AddMapping(new ConfigMap { Class = "Jobs.Run", Method = "Start" }, id).StatusCode);
			Assert.Equal(HttpStatusCode.OK, Controller().AddMapping(new ConfigMap { Class = "Jobs.Run", Method = "Stop" }, id).StatusCode);
			// Adding the same mapping again answers Found.
			Assert.Equal(HttpStatusCode.Found, Controller().AddMapping(new ConfigMap { Class = "Jobs.Run", Method = "Stop" }, id).StatusCode);
			Assert.Equal(HttpStatusCode.OK, Controller().RemoveMapping(new ConfigMap { Class = "Jobs.Run", Method = "Start" }, id).StatusCode);

			// Only the default save restarted; the app-level changes leave the count at 1.
			Assert.Equal(1, restarts);
			Assert.Equal("Shop.Cart.Add basket", string.Join(",", Controller().GetDefaultConfig().Select(m => $"{m.Class}.{m.Method} {m.Comment}")));
			Assert.Equal("Jobs.Run.Stop", string.Join(",", Controller().GetConfig(id).Select(m => $"{m.Class}.{m.Method}")));
			// The default map goes to ProfileClientConfig.txt in the host folder, and an app's map
			// to configs\<id>\ under it.
			Assert.Contains("Shop.Cart", File.ReadAllText(Path.Combine(_host.Folder, "ProfileClientConfig.txt")));
			Assert.Contains("Jobs.Run", File.ReadAllText(Path.Combine(_host.Folder, "configs", id, "ProfileClientConfig.txt")));
			// Four toasts in all. The first confirms the default save, and the fourth asks for the
			// app itself to be restarted.
			Assert.True(await HubTests.Within(10, () => Pushed("toast").Count == 4));
			Assert.Equal("Default Custom Configuration has been saved", (string)Pushed("toast")[0]);
			Assert.Equal("Custom Configuration for Worker app has been saved, Please restart the application.", (string)Pushed("toast")[3]);
		}

		[Fact]
		public void ConfigOfAnUnknownAppIsEmptyAndAMissingMappingIsRefused()
		{
			Assert.Empty(Controller().GetConfig("c~no_such_app"));
			// Saving a null map for an unknown app is BadRequest.
			Assert.Equal(HttpStatusCode.BadRequest, Controller().SaveMap(null, "c~no_such_app").StatusCode);
		}

		[Fact]
		public async Task FindPushesEachAppFolderUnderThePatternThenDone()
		{
			string web = WebApp("Shop");
			string exe = ExeApp("Worker");
			// An empty folder is neither kind of app, so it must not be pushed.
			Directory.CreateDirectory(Path.Combine(_folder, "empty"));

			// Answers OK at once, then pushes found folders and finally a push with done true.
			Assert.Equal(HttpStatusCode.OK, Controller().DirectorySelector(_folder).StatusCode);
			Assert.True(await HubTests.Within(10, () => Pushed("directoryFound").Any(f => (bool?)f["done"] == true)));

			// Each push with apps carries exactly one here; the done push has no apps field.
			var found = Pushed("directoryFound").Where(f => f["apps"] != null).Select(f => f["apps"].Single()).ToList();
			Assert.Equal(new[] { $"{web}|True|False", $"{exe}|False|True" }, found.Select(a => $"{a["path"]}|{a["webApp"]}|{a["executable"]}").OrderBy(a => a));
		}

		[Fact]
		public async Task FindEndsAtOnceForAMissingFolderAndNeedsAConnection()
		{
			// Without a connection id the search is refused.
			Assert.Equal(HttpStatusCode.BadRequest, Controller(null).DirectorySelector(_folder).StatusCode);
			// A missing folder still answers OK, but the only push is done plus a toast naming the
			// folder.
			Assert.Equal(HttpStatusCode.OK, Controller().DirectorySelector(Path.Combine(_folder, "none")).StatusCode);

			Assert.True(await HubTests.Within(10, () => Pushed("directoryFound").Any()));
			Assert.Equal(new[] { true }, Pushed("directoryFound").Select(f => (bool)f["done"]));
			Assert.Equal($"Directory {Windows(Path.Combine(_folder, "none"))} not found", (string)Pushed("toast").Single());
		}

		/// <summary>
		/// A null argument leaves the form body empty. Any other value adds connId as this test's
		/// connection id; the value itself is not used.
		/// </summary>
		private CustomConfigController Controller(string connId = "") => new CustomConfigController
		{
			Request = new HttpRequestMessage
			{
				Content = new FormUrlEncodedContent(connId == null ? new Dictionary<string, string>() : new Dictionary<string, string> { { "connId", _connection.ConnectionId } })
			}
		};

		/// <summary>
		/// A web app folder: real assemblies in bin and a web.config naming the app.
		/// </summary>
		private string WebApp(string name)
		{
			string path = Path.Combine(_folder, name.ToLower());
			Directory.CreateDirectory(Path.Combine(path, "bin"));
			// Real assemblies from the test output, so the mapper has types to read.
			foreach (string assembly in new[] { "Profiler.Models.dll", "Knock.Enums.dll" })
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assembly), Path.Combine(path, "bin", assembly));
			File.WriteAllText(Path.Combine(path, "web.config"), AppSettings(name));
			return path;
		}

		/// <summary>
		/// A program's folder: a real exe and its config naming the app.
		/// </summary>
		private string ExeApp(string name)
		{
			string path = Path.Combine(_folder, name.ToLower());
			Directory.CreateDirectory(path);
			// Copies the mapper exe from the tools folder that the constructor filled.
			File.Copy(Path.Combine(_host.Folder, "tools", "AssemblyMapper.exe"), Path.Combine(path, "AssemblyMapper.exe"));
			// The name gets " app" added, which is why this folder registers as "Worker app".
			File.WriteAllText(Path.Combine(path, "AssemblyMapper.exe.config"), AppSettings(name + " app"));
			return path;
		}

		private static string AppSettings(string name) =>
			$"<configuration><appSettings><add key=\"Stackify.AppName\" value=\"{name}\" /><add key=\"Stackify.Environment\" value=\"Dev\" /></appSettings></configuration>";

		/// <summary>
		/// The routes turn a path's slashes to backslashes.
		/// </summary>
		private static string Windows(string path) => path.Replace("/", "\\");

		private static async Task<JObject> Json(HttpResponseMessage response) => JObject.Parse(await response.Content.ReadAsStringAsync());

		/// <summary>
		/// The mapper's files in Data\Assemblies.
		/// </summary>
		private List<string> Maps()
		{
			string folder = Path.Combine(_host.Folder, "Data", "Assemblies");
			// An empty list when no mapping has created the folder yet.
			return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories).ToList() : new List<string>();
		}

		private List<JToken> Pushed(string name)
		{
			// Copies under the lock, so callers can enumerate while handlers keep adding.
			lock (_pushes) return _pushes.Where(p => p.Key == name).Select(p => p.Value).ToList();
		}

		/// <summary>
		/// The pushes of one analysis, up to its progress 0; they are taken off the list.
		/// </summary>
		private async Task<List<KeyValuePair<string, JToken>>> Analyzed()
		{
			// Waits up to 30 seconds for a progress 0 push, which ends a run.
			Assert.True(await HubTests.Within(30, () => Pushed("analyzationProgress").Any(p => (int)p["progress"] == 0)));
			lock (_pushes)
			{
				// end is one past the first progress 0, so the run includes that push. Removing
				// from the front leaves a later run's pushes in place.
				int end = _pushes.FindIndex(p => p.Key == "analyzationProgress" && (int)p.Value["progress"] == 0) + 1;
				var run = _pushes.Take(end).ToList();
				_pushes.RemoveRange(0, end);
				return run;
			}
		}

		private static IEnumerable<int> Progress(List<KeyValuePair<string, JToken>> run) =>
			run.Where(p => p.Key == "analyzationProgress").Select(p => (int)p.Value["progress"]);
	}
}
