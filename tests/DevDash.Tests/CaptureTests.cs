/*
 * Drives the dashboard over HTTP. Profiler log text is built from two templates and either dropped
 * into per-process folders under Data\ProfilerLogs, where the running host picks it up itself, or
 * written to a loose file and fed to the replay route. The tests read results back from trace/list
 * and trace/model, post browser timings to jstrace, and listen for hub pushes through HubListener.
 * They also round-trip the settings route against the ini file in the host folder. Listed polls
 * because pickup from the folders happens in the background. The settings test puts its values
 * back in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DevDash.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// Pages, ping, captured requests, live capture, replay and settings, over HTTP through
	/// the real Startup, with profiler logs written by hand (README, "Profiler log format").
	/// </summary>
	[Collection("host")]
	public class CaptureTests
	{
		private readonly DashHost _host;

		public CaptureTests(DashHost host)
		{
			_host = host;
		}

		internal const string DotNetLog = @"H {""lang"":""dotnet"",""host"":""WEB1"",""app"":""Shop"",""freq"":1000,""ticks"":0,""ms"":@MS}
M 1 HTTP Modules Begin
M 3 System.Data.SqlClient.SqlCommand.ExecuteReader
B 7 0 @ID {""httpMethod"":""GET"",""relativeUrl"":""/home/index"",""reportingUrl"":""/Home/Index""}
> 7 1 1
< 7 5 1
> 7 8 3 {""tt"":""db"",""sql"":""SELECT * FROM Orders WHERE Id = 5""}
< 7 20 3 {""Records"":""1""}
A 7 21 http @ID-call
E 7 100 {""statusCode"":""200""}
";

		// @LANG empty: the file says nothing of its language, as a replay with isjava=true may get.
		internal const string JavaLog = @"H {""lang"":""@LANG"",""app"":""prices"",""freq"":1000,""ticks"":0,""ms"":@MS}
M 1 org.apache.catalina.core.StandardHostValve.invoke
M 2 com.example.PriceDao.find
B 21 0 @ID {""METHOD"":""GET"",""URL"":""/prices""}
L 21 0 http @LINK-call
> 21 1 1 {""CATEGORY"":""Servlet Container"",""SUBCATEGORY"":""Framework""}
> 21 10 2 {""CATEGORY"":""Database"",""SUBCATEGORY"":""Execute"",""TT"":""DB"",""SQL"":""SELECT price FROM prices WHERE sku = 'A1'""}
< 21 30 2 {""NUM_ROWS"":""1""}
< 21 40 1
E 21 45 {""STATUS"":""200""}
";

		internal static string Log(string template, string id, string link = "none", string lang = "java") =>
			template.Replace("@MS", ((long)DateTime.UtcNow.Subtract(Profiler.Models.ExtensionMethods.EPOCH_START).TotalMilliseconds).ToString())
				.Replace("@ID", id).Replace("@LINK", link).Replace("@LANG", lang);

		/// <summary>
		/// Writes into Data\ProfilerLogs\&lt;process&gt; under the host folder, creating it first,
		/// and returns the path so a caller can append to the file later.
		/// </summary>
		private string Drop(string process, string name, string text)
		{
			var folder = Path.Combine(_host.Folder, "Data", "ProfilerLogs", process);
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, name), text);
			return Path.Combine(folder, name);
		}

		/// <summary>
		/// Writes to a uniquely named file directly in the host folder, not under
		/// Data\ProfilerLogs, for use with replay.
		/// </summary>
		private string Write(string text)
		{
			var file = Path.Combine(_host.Folder, Guid.NewGuid().ToString("N") + ".log");
			File.WriteAllText(file, text);
			return file;
		}

		private async Task<JArray> List() => JArray.Parse(await _host.Http.GetStringAsync("trace/list"));

		private async Task<JObject> Model(string id) => JObject.Parse(await _host.Http.GetStringAsync("trace/model/" + id));

		/// <summary>
		/// Polls trace/list every 200 ms for up to 15 seconds until every id is listed. It returns
		/// false on timeout instead of throwing, so the caller's assert reports it.
		/// </summary>
		private async Task<bool> Listed(params string[] ids)
		{
			var watch = Stopwatch.StartNew();
			while (watch.Elapsed.TotalSeconds < 15)
			{
				var listed = (await List()).Select(x => (string)x["ID"]).ToList();
				if (ids.All(listed.Contains))
					return true;
				await Task.Delay(200);
			}
			return false;
		}

		/// <summary>Whether a push of the method that carries the text comes within 10 seconds of the last.</summary>
		private static bool Received(HubListener browser, string method, string text)
		{
			// Reads pushes until Next yields null. Each push's arguments are joined with spaces,
			// so the text can match any of them.
			for (var push = browser.Next(method, 10000); push != null; push = browser.Next(method, 10000))
				if (string.Join(" ", push).Contains(text))
					return true;
			return false;
		}

		[Fact]
		public async Task PagesServeTheListTheHelpPageAndATraceOrItsMissingPage()
		{
			// Replaying first puts page-1 in the cache, so trace/page-1 has a trace to show.
			await _host.Http.GetStringAsync($"replay?file={Uri.EscapeDataString(Write(Log(DotNetLog, "page-1")))}");

			foreach (var path in new[] { "", "dash" })
			{
				string index = await _host.Http.GetStringAsync(path);
				Assert.Contains("<title>Requests</title>", index);
				Assert.Contains("/scripts/dash.min.js", index);
			}
			Assert.Contains("No requests yet", await _host.Http.GetStringAsync("norequests"));
			string trace = await _host.Http.GetStringAsync("trace/page-1");
			Assert.Contains("/trace/model/page-1", trace);
			// GetStringAsync throws on an error status, so an unknown id still comes back as a
			// normal page that names the id.
			string missing = await _host.Http.GetStringAsync("trace/nothing-here");
			Assert.Contains("Trace not found", missing);
			Assert.Contains("nothing-here", missing);
		}

		[Fact]
		public async Task PingAnswersPong()
		{
			Assert.Equal("Pong :-)", await _host.Http.GetStringAsync("ping"));
		}

		[Fact]
		public async Task CapturedDotNetAndJavaRequestsAreListedShownLinkedAndTakeBrowserTimings()
		{
			// Separate process folders hold the two logs. Linking the Java log to net-1 makes the
			// pair refer to each other.
			Drop("101", "a.log", Log(DotNetLog, "net-1"));
			Drop("102", "b.log", Log(JavaLog, "java-1", link: "net-1"));
			Assert.True(await Listed("net-1", "java-1"));

			var rows = await List();
			var net = rows.First(x => (string)x["ID"] == "net-1");
			Assert.Equal("GET", (string)net["HttpMethod"]);
			Assert.Equal("/Home/Index", (string)net["ReportingUrl"]);
			Assert.Equal(200, (int)net["Status"]);
			Assert.Equal(100, (int)net["TookMs"]);
			Assert.Equal(1, (int)net["DBCalls"]);
			// The statement SELECT * FROM Orders WHERE Id = 5 is shown shortened to its verb and
			// table.
			Assert.Equal("SELECT Orders", (string)net["Slowest"]["Name"]);
			var java = rows.First(x => (string)x["ID"] == "java-1");
			Assert.Equal("java", (string)java["Lang"]);
			Assert.Equal(200, (int)java["Status"]);
			// UrlKey joins the method and URL with a dash.
			Assert.Equal("GET-/prices", (string)java["UrlKey"]);

			var netTrace = (await Model("net-1"))["Trace"];
			Assert.Equal("Request Started", (string)netTrace["stacks"][0]["call"]);
			var sqlFrame = netTrace["stacks"].Single(x => (string)x["call"] == "System.Data.SqlClient.SqlCommand.ExecuteReader");
			Assert.Contains("SELECT Orders, Records: 1", (string)sqlFrame["displayHtml"]);
			Assert.Equal("sql", (string)sqlFrame["props"]["displayType"]);
			Assert.Equal("SELECT Orders", (string)netTrace["SqlStatements"].Single()["display"]);
			// The .NET A line and the Java L line both carry net-1-call, which is how each trace
			// names the other in linkedRequests.
			Assert.Equal("java-1", (string)netTrace["props"]["linkedRequests"]);

			var javaTrace = (await Model("java-1"))["Trace"];
			Assert.Equal("java", (string)javaTrace["lang"]);
			// The DAO frame sits under the servlet frame. Its display keeps only class and method,
			// then the shortened SQL and row count.
			var dao = javaTrace["stacks"][0]["stacks"][0];
			Assert.Equal("PriceDao.find <span class=\"text-info\">SELECT prices, Records: 1</span>", (string)dao["displayHtml"]);
			Assert.Equal("net-1", (string)javaTrace["props"]["linkedRequests"]);

			// Timings for net-1 are posted as JSON. They come back as a Browser Rendering frame
			// whose children follow the asserted order, with each resource between the download
			// and DOM Ready.
			var posted = await _host.Http.PostAsync("jstrace", new StringContent(
				"{\"sf_req_id\":\"net-1\",\"ttfb\":120,\"ttlb\":150,\"ttdom\":300,\"loadend\":420,\"resources\":[{\"url\":\"/site.css\",\"start\":160,\"ttlb\":20}]}", Encoding.UTF8, "application/json"));
			Assert.True(posted.IsSuccessStatusCode);
			var browser = (await Model("net-1"))["Trace"]["stacks"].Single(x => (string)x["call"] == "Browser Rendering");
			Assert.Equal(new[] { "Server response", "Download full server response", "/site.css", "DOM Ready", "Browser Load Completed" },
				browser["stacks"].Select(x => (string)x["call"]));
			// For an unknown id the model route answers the JSON literal null, not an error
			// status.
			Assert.Equal("null", await _host.Http.GetStringAsync("trace/model/nothing-here"));
		}

		[Fact]
		public async Task ALogFileWrittenIntoTheOutputFolderIsListedAndPushedToTheBrowser()
		{
			// The listener opens before the file appears, so the requestCompleted push cannot be
			// missed.
			using (var browser = new HubListener(_host, "requestCompleted"))
			{
				// written in two goes, the second finishing the line the first left open
				var text = Log(DotNetLog, "live-1");
				// Leaving off the last 20 characters cuts into the final E line, so after 1.5
				// seconds the request must still be unlisted.
				var file = Drop("103", "live.log", text.Substring(0, text.Length - 20));
				await Task.Delay(1500);
				Assert.DoesNotContain((await List()), x => (string)x["ID"] == "live-1");
				// Appending the rest completes the E line, and with it the request.
				File.AppendAllText(file, text.Substring(text.Length - 20));

				Assert.True(Received(browser, "requestCompleted", "live-1"));
				Assert.True(await Listed("live-1"));
			}
		}

		[Fact]
		public async Task ReplayReadsADotNetOrJavaFileIntoTheListAndRefusesAMissingFile()
		{
			// Replay answers with counts: one request and no bad lines.
			var result = JObject.Parse(await _host.Http.GetStringAsync($"replay?file={Uri.EscapeDataString(Write(Log(DotNetLog, "replay-net")))}"));
			Assert.Equal(1, (int)result["Requests"]);
			Assert.Equal(0, (int)result["BadLines"]);
			Assert.True(await Listed("replay-net"));

			// the second request never ends
			string unfinished = Log(JavaLog, "replay-java-open", lang: "");
			// Two Java requests with the language left empty, the second cut off before its E
			// line. The isjava=true flag tells replay the language.
			var java = Write(Log(JavaLog, "replay-java", lang: "") + unfinished.Substring(0, unfinished.IndexOf("E 21")));
			result = JObject.Parse(await _host.Http.GetStringAsync($"replay?file={Uri.EscapeDataString(java)}&isjava=true"));
			Assert.Equal(2, (int)result["Requests"]);
			Assert.Equal(JTokenType.Null, result["ProfilerRequests"].Type);
			var rows = await List();
			Assert.Contains(rows, x => (string)x["ID"] == "replay-java" && (string)x["Lang"] == "java");
			// The unfinished request is still listed, with a null Status.
			Assert.Contains(rows, x => (string)x["ID"] == "replay-java-open" && x["Status"].Type == JTokenType.Null);
			// a replay starts from an empty cache
			Assert.DoesNotContain(rows, x => (string)x["ID"] == "replay-net");

			// A missing file answers 500 with File not found in the body.
			var missing = await _host.Http.GetAsync($"replay?file={Uri.EscapeDataString(Path.Combine(_host.Folder, "no.log"))}");
			Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
			Assert.Contains("File not found", await missing.Content.ReadAsStringAsync());
		}

		[Fact]
		public async Task SettingsRoundTripThroughStackifyIniToastAPortChangeAndStayInDemoMode()
		{
			// The current settings are kept so the finally block can restore the port and cache
			// size.
			var before = JObject.Parse(await _host.Http.GetStringAsync("settings"));
			Assert.Equal(_host.Port, (int)before["Port"]);
			using (var browser = new HubListener(_host, "toast"))
			{
				try
				{
					// The port goes up by one, the cache size is 150 and every flag is flipped.
					// The reply echoes the saved values.
					var saved = await Post(new { Port = _host.Port + 1, CacheSize = 150, DebugLogs = true, TraceLogs = true, RawUrls = true, ShowSuggestions = false });
					Assert.Equal(_host.Port + 1, (int)saved["Port"]);
					Assert.Equal(150, (int)saved["CacheSize"]);
					Assert.True((bool)saved["DebugLogs"]);
					// The ini file uses its own key names, such as MaxRequestCount for CacheSize
					// and CaptureDebug for DebugLogs.
					string ini = File.ReadAllText(Path.Combine(_host.Folder, "stackify.ini"));
					Assert.Contains($"Port={_host.Port + 1}", ini);
					Assert.Contains("MaxRequestCount=150", ini);
					Assert.Contains("CaptureDebug=True", ini);
					Assert.Contains("ShowSuggestions=False", ini);
					// A port change pushes a toast whose text contains "to finish changing the
					// port".
					Assert.True(Received(browser, "toast", "to finish changing the port"));
					Assert.Equal(150, (int)JObject.Parse(await _host.Http.GetStringAsync("settings"))["CacheSize"]);

					// out of range: the cache size stays
					Assert.Equal(150, (int)(await Post(new { CacheSize = 5 }))["CacheSize"]);

					// With demo mode on, a post changes nothing. The port stays one up, the cache
					// size stays 150, and the ini file never gets MaxRequestCount=300.
					AccountManager.GetAccountInfo().DemoMode = true;
					var refused = await Post(new { Port = _host.Port + 2, CacheSize = 300 });
					Assert.Equal(_host.Port + 1, (int)refused["Port"]);
					Assert.Equal(150, (int)refused["CacheSize"]);
					Assert.DoesNotContain("MaxRequestCount=300", File.ReadAllText(Path.Combine(_host.Folder, "stackify.ini")));
				}
				finally
				{
					// Demo mode goes off first, or the restoring post below would be refused too.
					AccountManager.GetAccountInfo().DemoMode = false;
					await Post(new { Port = _host.Port, CacheSize = (int)before["CacheSize"], DebugLogs = false, TraceLogs = false, RawUrls = false, ShowSuggestions = true });
				}
			}
			// The in-process settings are back on the original port.
			Assert.Equal(_host.Port, SettingsManager.DashSettings.Port);
		}

		/// <summary>
		/// Posts the object as JSON and parses the reply whatever its status, so refused posts can
		/// be checked too.
		/// </summary>
		private async Task<JObject> Post(object settings)
		{
			var response = await _host.Http.PostAsync("settings", new StringContent(JObject.FromObject(settings).ToString(), Encoding.UTF8, "application/json"));
			return JObject.Parse(await response.Content.ReadAsStringAsync());
		}
	}
}
