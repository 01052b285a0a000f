/*
 * Tests the remote-trace route. A cached trace is pushed to the browser as remoteTraceData, while
 * an uncached one is asked of the online service, whose status messages and refusal arrive as
 * remoteTraceMessage pushes. Each test gets its own HubListener from the constructor, and xUnit
 * disposes it after the test. The licensed path is reached by calling PremiumController directly
 * through ShareTests.Call, with the listener's connection id posted as connId so the pushes come
 * to that listener.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DevDash.Controllers;
using DevDash.Models;
using Newtonsoft.Json.Linq;
using Profiler.Models;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// Remote traces: POST /remote/{key} answers a cached trace through the hub at once, and
	/// otherwise asks the online service's remote-trace hub, whose refusal reaches the browser.
	/// The route answers 426 over HTTP to the free licence, so the tests begin behind the gate.
	/// </summary>
	[Collection("host")]
	public class RemoteTests : IDisposable
	{
		private readonly DashHost _host;
		private readonly HubListener _hub;

		public RemoteTests(DashHost host)
		{
			_host = host;
			_hub = new HubListener(host, "remoteTraceData", "remoteTraceMessage");
		}

		public void Dispose() => _hub.Dispose();

		/// <summary>
		/// Runs the action in-process with connId in the form body, which names the hub connection
		/// the results are pushed to.
		/// </summary>
		private Task<HttpResponseMessage> Remote(string key, string connId) =>
			ShareTests.Call<PremiumController>(c => c.GetRemoteTrace(key), ShareTests.Form("connId", connId));

		[Fact]
		public async Task ACachedTraceIsAnsweredAtOnceThroughTheHub()
		{
			string id = Guid.NewGuid().ToString();
			// Saves a minimal .NET trace under a fresh id, so the key below finds it in the cache.
			ProfileCache.SaveToDisk(new SavedTrace { Author = "me", Trace = new SavedProfileTrace { requestUniqueId = id, id = id, lang = ".net", reqBegin = 0, reqEnd = 5,
				props = new System.Collections.Generic.Dictionary<string, string> { { "httpMethod", "GET" }, { "reportingUrl", "/cached" } },
				stacks = new System.Collections.Generic.List<Frame> { new Frame("Primary Handler", 1) { reqBegin = 0, reqEnd = 5 } } } });
			// The request id goes in the key's second |-separated field, and comes back as the
			// first argument of each push.
			string key = $"V1|{id}|C1|CD2|";
			// Over HTTP the same request is refused with 426 under the free licence.
			Assert.Equal(HttpStatusCode.UpgradeRequired, (await _host.Http.PostAsync("remote/" + Uri.EscapeDataString(key), ShareTests.Form("connId", _hub.ConnectionId))).StatusCode);

			Assert.Equal(HttpStatusCode.OK, (await Remote(key, _hub.ConnectionId)).StatusCode);
			var data = _hub.Next("remoteTraceData");
			Assert.Equal(id, (string)data[0]);
			Assert.Equal(id, (string)data[1]["id"]);
			// A cached trace produces no message push; the 500 ms bounds how long the test waits
			// for one.
			Assert.Null(_hub.Next("remoteTraceMessage", 500));
		}

		[Fact]
		public async Task AnUncachedTraceIsAskedOfTheOnlineServiceWhichRefusesItAsUnlicensed()
		{
			// Registers the dashboard with the online service first, since this path asks that
			// service for the trace.
			await Online.Register(_host, verify: true);
			string id = Guid.NewGuid().ToString();

			Assert.Equal(HttpStatusCode.OK, (await Remote($"V1|{id}|C1|CD2|", _hub.ConnectionId)).StatusCode);
			// Takes four messages, waiting up to ten seconds for each; a timeout gives null and
			// fails the checks below.
			var messages = Enumerable.Range(0, 4).Select(_ => _hub.Next("remoteTraceMessage", 10000)).ToList();
			Assert.All(messages, m => Assert.Equal(id, (string)m[0]));
			// The third argument is each message's kind: two status updates, then not-cached, then
			// the error.
			Assert.Equal(new[] { "status", "status", "nolongercached", "error" }, messages.Select(m => (string)m[2]));
			Assert.Contains("premium licence", (string)messages[2][1]);
			Assert.Equal("An authorization error occurred while retrieving the trace: No licence for this", (string)messages[3][1]);
			// the refusal is the last word
			Assert.Null(_hub.Next("remoteTraceMessage", 1000));
			Assert.Null(_hub.Next("remoteTraceData", 500));
		}

		[Fact]
		public async Task AKeyNotInTheV1FormIsRefused()
		{
			var badKey = await Remote("V2|nothing", _hub.ConnectionId);

			Assert.Equal(HttpStatusCode.BadRequest, badKey.StatusCode);
			// The refusal text travels as the response's reason phrase.
			Assert.Equal("Invalid Key Format", badKey.ReasonPhrase);
		}
	}
}
