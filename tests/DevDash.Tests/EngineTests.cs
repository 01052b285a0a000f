/*
 * Feeds hand-written profiler logs through one ProfileLogProcessor and checks the requests it
 * builds. Read writes each text to a new file in the host's folder and processes it from a given
 * line, in a window from a given time to a day ahead. The same processor serves every Read of a
 * test, so a request one file leaves open is finished by a later file or by FinishPartialRequests.
 */
using System;
using System.IO;
using System.Linq;
using CLRProfiler;
using CLRProfiler.Models;
using CLRProfiler.Models.ProfileDataSource;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// The rules of the log engine the capture jobs rest on: requests across files and threads,
	/// requests cut short, lines that do not parse, the time window. In the host's collection, since
	/// a replay resets the engine's caches.
	/// </summary>
	[Collection("host")]
	public class EngineTests
	{
		private readonly DashHost _host;
		private readonly ProfileLogProcessor _processor = new ProfileLogProcessor(1000, true);

		public EngineTests(DashHost host)
		{
			_host = host;
		}

		private ScanFileResult Read(string text, int startLine = 0, bool final = true, DateTime? from = null)
		{
			var file = Path.Combine(_host.Folder, Guid.NewGuid().ToString("N") + ".log");
			File.WriteAllText(file, text);
			var profileFile = new ProfileFile { FileFullPath = file, FileName = Path.GetFileName(file), Source = new ProfileDataSource { SourceName = "test" } };
			return _processor.ProcessFile(profileFile, startLine, from ?? DateTime.MinValue, DateTime.UtcNow.AddDays(1), final);
		}

		[Fact]
		public void AContinuationOnAnotherThreadJoinsItsRequestUnderTheFrameThatHandedOffInALaterFile()
		{
			// Ticks become milliseconds as ms + ticks × 1000 / freq, so tick 300 gives 1000030,
			// the end of Index. The A line hands off task 42, so no request is complete yet.
			var first = Read("H {\"freq\":10000,\"ticks\":0,\"ms\":1000000}\nM 6 Shop.HomeController.Index\nM 4 System.Net.HttpWebRequest.GetResponse\n" +
				"B 1 0 join-1 {\"httpMethod\":\"GET\"}\n> 1 100 6\nA 1 200 task 42\n< 1 300 6\n");
			Assert.Equal(0, first.Requests);

			// C on thread 9 takes up task 42. E at tick 10000 gives reqEnd 1000000 + 1000 =
			// 1001000, and the call's ticks 5100 and 9100 give 1000510 and 1000910.
			var second = Read("H {\"freq\":10000,\"ticks\":0,\"ms\":1000000}\nC 9 5000 task 42\n> 9 5100 4 {\"tt\":\"web\",\"key\":\"http://api/prices\"}\n< 9 9100 4\nE 9 10000 {\"statusCode\":\"200\"}\n");

			var request = second.ProfilerRequests.Single();
			Assert.Equal("join-1", request.requestUniqueId);
			Assert.Equal(1000000m, request.reqBegin);
			Assert.Equal(1001000m, request.reqEnd);
			var index = request.stacks.Single();
			Assert.Equal("Shop.HomeController.Index", index.call);
			Assert.Equal(100L, index.begin);
			Assert.Equal(1000030m, index.reqEnd);
			var call = index.stacks.Single();
			Assert.Equal(("System.Net.HttpWebRequest.GetResponse", 1000510m, 1000910m), (call.call, call.reqBegin.Value, call.reqEnd.Value));
			Assert.Equal(1, request.WSCalls);
			Assert.Equal(("rest", "http://api/prices", 1L), (request.DetailItems.Single().type, request.DetailItems.Single().name, request.DetailItems.Single().cnt));
		}

		[Fact]
		public void AGrowingFileIsReadLineByLineAndARequestCutShortEndsAtItsLastLine()
		{
			const string text = "M 3 Db.Query\nB 2 1000 cut-1 {}\n> 2 1010 3 {\"sql\":\"SELECT a FROM T WHERE x = 1\"}\nthis is not a line\n< 2 1050 3\n> 2 1060 3 {\"sql\":\"SELECT a FROM T WHERE x = 2\"}";

			// Not final, so the last line, which has no closing newline, stays unread: 5 of the 6
			// lines are read, and the unparsable fourth is the one bad line.
			var part = Read(text, final: false);
			Assert.Equal(5, part.Lines);
			Assert.Equal(1, part.BadLines);
			var rest = Read(text, part.Lines);
			Assert.Equal(6, rest.Lines);
			Assert.Equal(0, rest.BadLines);
			Assert.Empty(rest.ProfilerRequests);

			// The request has no E line, so it ends only here, at its last line, tick 1060. The
			// first statement takes 1050 − 1010 = 40, and the second, begun at 1060, adds nothing.
			ProfileLogManager.FinishPartialRequests(_processor, DateTime.UtcNow.AddMinutes(1));
			var request = rest.ProfilerRequests.Single();
			Assert.Equal(1060m, request.reqEnd);
			// both statements have one form: one statement, its time summed
			var statement = request.SqlStatements.Single();
			Assert.Equal(40m, statement.timeTaken);
			Assert.Equal(2, request.DBCalls);
			Assert.Equal(new[] { statement.hash, statement.hash }, request.stacks.Select(x => x.props["sqlHash"]));
			Assert.False(RequestCache.Items.ContainsKey("cut-1"));
		}

		[Fact]
		public void RequestsThatBeganBeforeTheWindowAreDropped()
		{
			var result = Read("B 1 1000 old-1 {}\nE 1 2000 {}\n", from: DateTime.UtcNow.AddDays(-1));

			Assert.Empty(result.ProfilerRequests);
			Assert.False(RequestCache.Items.ContainsKey("old-1"));
		}
	}
}
