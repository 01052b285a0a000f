/*
 * Tests trace sharing end to end. A request log written to the profiler's log folder becomes a
 * cached trace, which is then saved to a provider, listed through hub pushes, read back as a JSON
 * model, downloaded, uploaded as a file or fetched from a URL. Each gated route is first called
 * over HTTP to check its 426 answer, then on a fresh ShareController through Call. Call and Form
 * are internal static so RemoteTests can reuse them, and the nested TraceServer gives the URL
 * tests a local server that records every path it is asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using DevDash.Controllers;
using DevDash.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// Saving, listing, showing and downloading traces; uploading them as a file or from a
	/// URL. The premium and not-demo routes answer 426 over HTTP to the free licence, so their
	/// tests begin behind the gates, calling the controller.
	/// </summary>
	[Collection("host")]
	public class ShareTests
	{
		private readonly DashHost _host;

		public ShareTests(DashHost host)
		{
			_host = host;
		}

		/// <summary>A request the profiler captured, as its log file brings it in.</summary>
		private async Task<string> Capture()
		{
			string id = Guid.NewGuid().ToString();
			// The host picks up logs from folders under Data/ProfilerLogs.
			string folder = Path.Combine(_host.Folder, "Data", "ProfilerLogs", "201");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, id + ".log"), CaptureTests.Log(CaptureTests.DotNetLog, id));
			// Polls for up to 15 seconds until the log has been read into the profile cache, so a
			// slow pickup fails here rather than in a later step.
			Assert.True(await HubTests.Within(15, () => ProfileCache.GetProfileRequestFromCache(id) != null));
			return id;
		}

		/// <summary>
		/// Builds the controller directly with a POST request whose body is the given content, or
		/// an empty form when none is given, so actions that read the request work without routing.
		/// </summary>
		internal static Task<HttpResponseMessage> Call<T>(Func<T, HttpResponseMessage> action, HttpContent content = null) where T : ApiController, new()
		{
			var controller = new T { Request = new HttpRequestMessage(HttpMethod.Post, "http://localhost/") { Content = content ?? new FormUrlEncodedContent(new Dictionary<string, string>()) } };
			// Runs the synchronous action on the thread pool and hands back a task the tests await
			// like their HTTP calls.
			return Task.Run(() => action(controller));
		}

		internal static HttpContent Form(string name, string value) => new FormUrlEncodedContent(new Dictionary<string, string> { { name, value } });

		/// <summary>
		/// Fetches a saved trace's model as JSON; the name is escaped because saved names hold
		/// spaces.
		/// </summary>
		private Task<JObject> Model(string source, string name) =>
			_host.Http.GetStringAsync($"share/model/{source}/{Uri.EscapeDataString(name)}").ContinueWith(t => JObject.Parse(t.Result));

		/// <summary>The saved traces a provider's listing pushes to a browser, by file name.</summary>
		private async Task<List<string>> Listed(string source)
		{
			using (var hub = new HubListener(_host, "savedTrace"))
			{
				// the hub hears of the connection just after the client is told it is up
				Assert.True(await HubTests.Within(5, () => SignalHub.IsConnected));
				// The listing is pushed to the connection named by connId, as one savedTrace
				// message per file.
				await Online.PostForm(_host, $"share/{source}", "connId", hub.ConnectionId);
				var files = new List<string>();
				// Waits the default time for the first push, then one second for each next one;
				// the first one-second gap ends the list.
				for (var push = hub.Next("savedTrace"); push != null; push = hub.Next("savedTrace", 1000))
					files.Add((string)push[0]["File"]);
				return files;
			}
		}

		[Fact]
		public async Task ACapturedTraceIsSavedToMyDocumentsListedShownAndDownloaded()
		{
			string id = await Capture();
			// Both the save and the download route refuse the free licence over HTTP with 426.
			Assert.Equal(HttpStatusCode.UpgradeRequired, (await _host.Http.PostAsync($"share/MyDocuments/{id}", Form("screenshot", ""))).StatusCode);
			Assert.Equal(HttpStatusCode.UpgradeRequired, (await _host.Http.PostAsync($"download/{id}", null)).StatusCode);

			// Called directly past the gate; the response text ends in the saved file's name.
			var saved = await Call<ShareController>(c => c.Save("MyDocuments", id));
			string name = Path.GetFileNameWithoutExtension(await saved.Content.ReadAsStringAsync());
			Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
			// The name ends with the request's site, method and route and its start time formatted
			// with no decimals; for example, a reqBegin of 1234.6 gives "at 1235".
			Assert.EndsWith("-Shop GET HomeIndex at " + string.Format("{0:0}", ProfileCache.GetProfileRequestFromCache(id).reqBegin), name);
			// one file in the providers' folder, whatever the URL's slashes
			Assert.True(File.Exists(Path.Combine(_host.Folder, "Data", "Traces", name + ".trace")));
			Assert.Contains(name, await Listed("MyDocuments"));

			var model = await Model("MyDocuments", name);
			Assert.Equal(id, (string)model["Trace"]["id"]);
			// Saving marks the trace's props with isSavedTrace.
			Assert.Equal("true", (string)model["Trace"]["props"]["isSavedTrace"]);
			Assert.Equal("SELECT Orders", (string)model["Trace"]["SqlStatements"].Single()["display"]);
			// The share page for the trace loads its data from the model route.
			Assert.Contains($"/share/model/MyDocuments/{name}", await _host.Http.GetStringAsync($"share/MyDocuments/{Uri.EscapeDataString(name)}"));

			var download = await Call<ShareController>(c => c.Download(id));
			Assert.Equal("attachment", download.Content.Headers.ContentDisposition.DispositionType);
			// The header's file name may arrive quoted, hence the Trim.
			Assert.Equal(name + ".trace", download.Content.Headers.ContentDisposition.FileName.Trim('"'));
			var trace = JObject.Parse(await download.Content.ReadAsStringAsync());
			Assert.Equal(id, (string)trace["Trace"]["requestUniqueId"]);
			Assert.Equal("/Home/Index", (string)trace["Summary"]["ReportingUrl"]);
		}

		[Fact]
		public async Task ATraceSharedOnlineIsKeptByTheServiceAndReadBackFromTheAddressItAnswers()
		{
			string id = await Capture();
			Assert.Equal(HttpStatusCode.UpgradeRequired, (await _host.Http.PostAsync($"share/Online/{id}", Form("screenshot", ""))).StatusCode);

			// The screenshot goes up in the form as a data URL.
			var shared = await Call<ShareController>(c => c.Save("Online", id), Form("screenshot", "data:image/png;base64,AAAA"));
			string address = await shared.Content.ReadAsStringAsync();
			// Sharing online answers the address the online service gave back for the trace.
			Assert.StartsWith(_host.Online.Url + "standin/trace?id=", address);
			// Uploading that address reads the trace back and answers the local address it is kept
			// under, "/share/Online/{name}".
			var fetched = await Json(await Call<ShareController>(c => c.UploadUrl(address)));
			Assert.Equal(id, (string)(await Model("Online", ((string)fetched["url"]).Substring("/share/Online/".Length)))["Trace"]["id"]);

			// a form without a screenshot shares the trace without one
			var noScreenshot = await Call<ShareController>(c => c.Save("Online", id));
			Assert.StartsWith(_host.Online.Url + "standin/trace?id=", await noScreenshot.Content.ReadAsStringAsync());
		}

		[Fact]
		public async Task SavingShowingAndDownloadingRefuseWhatIsNotThere()
		{
			string id = await Capture();
			// Each call misses something different: an unknown request id, an unknown provider, an
			// unknown download id, and, below, a listing for an unknown provider.
			var noTrace = await Call<ShareController>(c => c.Save("MyDocuments", "no-such-request"));
			var noProvider = await Call<ShareController>(c => c.Save("Nowhere", id));
			var noDownload = await Call<ShareController>(c => c.Download("no-such-request"));
			var noList = await _host.Http.PostAsync("share/Nowhere", Form("connId", ""));

			Assert.Equal(new[] { HttpStatusCode.NotFound, HttpStatusCode.NotFound, HttpStatusCode.NotFound, HttpStatusCode.NotFound },
				new[] { noTrace.StatusCode, noProvider.StatusCode, noDownload.StatusCode, noList.StatusCode });
			Assert.Equal("Unable to find the provider.", noProvider.ReasonPhrase);
			// The model route answers a JSON null for an unknown trace, while the share page shows
			// a not-found text.
			Assert.Equal("null", await _host.Http.GetStringAsync("share/model/MyDocuments/no-such-trace"));
			Assert.Contains("Trace not found", await _host.Http.GetStringAsync("share/MyDocuments/no-such-trace"));
		}

		/// <summary>
		/// Sends the text as one multipart part named "file" with the given file name.
		/// </summary>
		private static MultipartFormDataContent Upload(string fileName, string text) =>
			new MultipartFormDataContent { { new StringContent(text), "file", fileName } };

		private static async Task<JObject> Json(HttpResponseMessage response) => JObject.Parse(await response.Content.ReadAsStringAsync());

		[Fact]
		public async Task AnUploadedTraceFileIsListedUnderOnlineAndAProfilerLogIsReplayed()
		{
			string id = await Capture();
			string text = await (await Call<ShareController>(c => c.Download(id))).Content.ReadAsStringAsync();
			Assert.Equal(HttpStatusCode.UpgradeRequired, (await _host.Http.PostAsync("share/uploadFile", Upload("shop.trace", text))).StatusCode);

			// Each answer is JSON with success and a url under /share/Online/.
			var first = await Json(await Call<ShareController>(c => c.UploadFile(), Upload("shop.trace", text)));
			var second = await Json(await Call<ShareController>(c => c.UploadFile(), Upload("shop.trace", text)));
			Assert.True((bool)first["success"]);
			string name = ((string)first["url"]).Substring("/share/Online/".Length);
			// the same trace again is kept beside the first, and its address opens it
			Assert.Equal($"/share/Online/{name}(1)", (string)second["url"]);
			Assert.Equal(id, (string)(await Model("Online", name + "(1)"))["Trace"]["id"]);
			Assert.Contains(name, await Listed("Online"));
			Assert.Contains(name + "(1)", await Listed("Online"));

			string replayed = Guid.NewGuid().ToString();
			// A profiler log is replayed rather than stored: the answer is a message, and the
			// request it holds reaches the cache within 15 seconds.
			var log = await Json(await Call<ShareController>(c => c.UploadFile(), Upload("app.log", CaptureTests.Log(CaptureTests.DotNetLog, replayed))));
			Assert.Equal("Starting replay of requests", (string)log["message"]);
			Assert.True(await HubTests.Within(15, () => ProfileCache.GetProfileRequestFromCache(replayed) != null));
		}

		[Fact]
		public async Task UploadsOtherThanAFileTraceOrLogAreRefused()
		{
			// A url-encoded form gets 403; a multipart file that is neither a trace nor a log gets
			// 406.
			var notMultipart = await Call<ShareController>(c => c.UploadFile(), Form("file", "x"));
			var notATrace = await Call<ShareController>(c => c.UploadFile(), Upload("other.json", "{\"Author\":\"me\"}"));

			Assert.Equal(HttpStatusCode.Forbidden, notMultipart.StatusCode);
			Assert.Equal(HttpStatusCode.NotAcceptable, notATrace.StatusCode);
			Assert.Equal("Unrecognized File Format", notATrace.ReasonPhrase);
		}

		[Fact]
		public async Task ATraceIsFetchedFromAUrlThroughARefreshPageOrTheDownloadHeader()
		{
			string id = await Capture();
			string text = await (await Call<ShareController>(c => c.Download(id))).Content.ReadAsStringAsync();
			using (var server = new TraceServer(text))
			{
				Assert.Equal(HttpStatusCode.UpgradeRequired, (await _host.Http.PostAsync("share/uploadUrl", Form("url", server.Url + "trace"))).StatusCode);

				// Four ways in: the trace itself, a page that meta-refreshes to it, a response
				// whose prefix.trace.download header names it, and the trace URL without its
				// scheme.
				foreach (string url in new[] { server.Url + "trace", server.Url + "page", server.Url + "header", server.Url.Substring("http://".Length) + "trace" })
				{
					var fetched = await Json(await Call<ShareController>(c => c.UploadUrl(), Form("url", url)));
					string name = ((string)fetched["url"]).Substring("/share/Online/".Length);
					Assert.Equal(id, (string)(await Model("Online", name))["Trace"]["id"]);
				}
				// The server's log shows the path each fetch took: page and header each cost one
				// more request, for trace, and the URL without a scheme still reaches trace.
				Assert.Equal(new[] { "trace", "page", "trace", "header", "trace", "trace" }, server.Asked);

				var missing = await Call<ShareController>(c => c.UploadUrl(server.Url + "missing"));
				// The plain page is a 200 HTML answer with no refresh or header, and is still
				// answered 404.
				var plainPage = await Call<ShareController>(c => c.UploadUrl(server.Url + "plain"));
				Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
				// The reason phrase names the URL that was tried.
				Assert.Equal($"Trace not found at {server.Url}missing", missing.ReasonPhrase);
				Assert.Equal(HttpStatusCode.NotFound, plainPage.StatusCode);
			}
		}

		[Fact]
		public void ShareLinksOfDropboxGoogleDriveAndOneDriveAreRewrittenToTheirDownloadForm()
		{
			// Each resolver takes a UriBuilder and returns the download address, or null when it
			// does not rewrite the link.
			string Resolve(IUrlResolver resolver, string url) => resolver.Resolve(new UriBuilder(url));

			// Dropbox: dl=0 becomes dl=1, the other query values stay, and the result carries an
			// explicit :443; a link that already has dl=1 gives null.
			Assert.Equal("https://www.dropbox.com:443/s/abc123/shop.trace?dl=1&rlkey=a%2Bb",
				Resolve(new DropBoxResolver(), "https://www.dropbox.com/s/abc123/shop.trace?dl=0&rlkey=a%2Bb"));
			Assert.Null(Resolve(new DropBoxResolver(), "https://www.dropbox.com/s/abc123/shop.trace?dl=1"));
			// Google Drive: the id from /file/d/{id} becomes an export-download address, with or
			// without /view after it; a docs.google.com host gives null.
			Assert.Equal("https://drive.google.com/uc?export=download&id=1AbC-d_E",
				Resolve(new GoogleDriveResolver(), "https://drive.google.com/file/d/1AbC-d_E/view?usp=sharing"));
			Assert.Equal("https://drive.google.com/uc?export=download&id=1AbC",
				Resolve(new GoogleDriveResolver(), "https://drive.google.com/file/d/1AbC"));
			Assert.Null(Resolve(new GoogleDriveResolver(), "https://docs.google.com/file/d/1AbC/view"));
			// OneDrive: redir becomes download with the query kept; a link without authkey gives
			// null.
			Assert.Equal("https://onedrive.live.com:443/download?cid=C1&resid=C1%21105&authkey=%21AbC",
				Resolve(new OneDriveResolver(), "https://onedrive.live.com/redir?cid=C1&resid=C1%21105&authkey=%21AbC"));
			Assert.Null(Resolve(new OneDriveResolver(), "https://onedrive.live.com/redir?cid=C1&resid=C1%21105"));
		}

		/// <summary>
		/// A web server on 127.0.0.1 that serves a trace as a file, behind a meta-refresh page and
		/// behind the download header, and a plain page that is not one.
		/// </summary>
		private sealed class TraceServer : IDisposable
		{
			private readonly HttpListener _listener = new HttpListener();
			public readonly string Url;
			/// <summary>
			/// Paths asked for, in arrival order; added under a lock because the serving loop runs
			/// on another thread.
			/// </summary>
			public readonly List<string> Asked = new List<string>();

			public TraceServer(string trace)
			{
				// A throwaway TcpListener on port 0 gets a free loopback port, which is released
				// so HttpListener can register it as a prefix.
				var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
				probe.Stop();
				_listener.Prefixes.Add(Url);
				_listener.Start();
				// Serves one request at a time in the background; Dispose closes the listener,
				// GetContextAsync then throws, and the loop returns.
				Task.Run(async () =>
				{
					while (_listener.IsListening)
					{
						HttpListenerContext context;
						try { context = await _listener.GetContextAsync(); }
						catch (Exception) { return; }
						// For example, "/trace" becomes "trace".
						string path = context.Request.Url.AbsolutePath.Trim('/');
						lock (Asked) Asked.Add(path);
						// Every answer starts as an empty HTML body; an unknown path keeps that
						// body and gets a 404 status.
						string body = "", type = "text/html";
						if (path == "trace") { body = trace; type = "application/json"; }
						else if (path == "page") body = $"<html><head><meta http-equiv=\"refresh\" content=\"0; url={Url}trace\"></head></html>";
						else if (path == "header") context.Response.AddHeader("prefix.trace.download", Url + "trace");
						else if (path == "plain") body = "<html><body>no trace here</body></html>";
						else context.Response.StatusCode = 404;
						context.Response.ContentType = type;
						byte[] bytes = Encoding.UTF8.GetBytes(body);
						context.Response.OutputStream.Write(bytes, 0, bytes.Length);
						// Closing the response sends it and frees the connection for the next
						// request.
						context.Response.Close();
					}
				});
			}

			public void Dispose() => _listener.Close();
		}
	}
}
