/*
 * Tests TraceKey parsing and formatting, GetSummary's rules for .NET and Java requests,
 * CreateSavedTrace's JSON layout, and the frame-tree extensions. P and F build props and frames
 * here and are shared with ConverterTests through a static using.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Profiler.Models;
using Profiler.UIConverters;
using Xunit;

namespace Profiler.Tests
{
	public class ModelTests
	{
		static readonly string Id = Guid.NewGuid().ToString();

		/// <summary>
		/// Argument pairs become a key and its value. A later duplicate key overwrites the earlier
		/// one, and an odd count throws when the missing value is read.
		/// </summary>
		internal static Dictionary<string, string> P(params string[] kv)
		{
			var d = new Dictionary<string, string>();
			for (int i = 0; i < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
			return d;
		}

		internal static Frame F(string call, decimal begin, decimal end, Dictionary<string, string> props = null, params Frame[] stacks)
		{
			// The params array becomes the child list, which is empty when no children are given.
			return new Frame(call, 0) { reqBegin = begin, reqEnd = end, props = props, stacks = stacks.ToList() };
		}

		static SavedProfileTrace Request()
		{
			// reqBegin and reqEnd are milliseconds since the Unix epoch, as GetSummary's Started
			// and TookMs show.
			return new SavedProfileTrace
			{
				requestUniqueId = "r1", lang = ".net", reqBegin = 1000m, reqEnd = 1250.6m, DBCalls = 2,
				props = P("relativeUrl", "/Home/Index", "httpMethod", "get", "statusCode", "200", "setAppName", "Shop"),
				DetailItems = new List<Item> { new Item { type = "web", name = "api", time = 0.1 }, new Item { type = "sql", name = "SELECT Orders", time = 0.3 } }
			};
		}

		[Fact]
		public void TraceKeyParsesAndFormatsTheSameKey()
		{
			// The key is "V1", the trace GUID, "C" plus the client id and "CD" plus the device id,
			// separated and ended by '|'.
			var key = TraceKey.Parse("V1|" + Id + "|C12|CD7|");
			Assert.Equal(Id, key.TraceId);
			Assert.Equal(12, key.ClientId);
			Assert.Equal(7, key.DeviceId);
			Assert.Equal("V1|" + Id + "|C12|CD7|", key.ToString());
		}

		[Fact]
		public void TraceKeyRejectsBadKeysAndDefaultsMissingParts()
		{
			Assert.Equal("V1|" + Id + "|C0|CD0|", TraceKey.Parse("V1|" + Id).GetKeyString());
			Assert.Throws<FormatException>(() => TraceKey.Parse("V2|" + Id + "|C1|CD1|"));
			Assert.Throws<FormatException>(() => TraceKey.Parse("V1|not-a-guid|C1|"));
			Assert.Throws<FormatException>(() => TraceKey.Parse("V1|" + Id + "|Cx|"));
			TraceKey tk;
			// TryParse reports failure with a null key instead of throwing.
			Assert.False(TraceKey.TryParse("V1|" + Id + "|C1|CDy|", out tk));
			Assert.Null(tk);
			// A device part must start with "CD", so a bare "D" is rejected.
			Assert.False(TraceKey.TryParse("V1|" + Id + "|C1|D|", out tk));
			Assert.Throws<FormatException>(() => TraceKey.Parse("V1|" + Id + "|C1|D|"));
			Assert.True(TraceKey.TryParse("V1|" + Id + "|C1|CD2|", out tk));
			Assert.Equal(2, tk.DeviceId);
		}

		[Fact]
		public void GetSummaryDescribesTheRequestAndListsItsItems()
		{
			var s = Request().GetSummary();
			Assert.Equal("r1", s.ID);
			Assert.Equal("/Home/Index", s.ReportingUrl);
			// UrlKey is the upper-cased method, a dash and the lower-cased URL.
			Assert.Equal("GET-/home/index", s.UrlKey);
			Assert.Equal((short)200, s.Status);
			Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc), s.Started);
			// 1250.6 - 1000 = 250.6 ms, reported as 251.
			Assert.Equal(251, s.TookMs);
			Assert.Equal("Shop", s.AppName);
			Assert.Equal(2, s.DBCalls);
			Assert.Equal(new[] { "SELECT Orders", "api" }, s.Items.Select(i => i.Name));
			// Items are sorted slowest first, each as a share of the items' total time: 0.3 of 0.4
			// s is 75, and 0.1 is 25.
			Assert.Equal(new[] { 75f, 25f }, s.Items.Select(i => i.Percentage));
			// Item times are in seconds, so 0.3 becomes 300 ms.
			Assert.Equal(300f, s.Items[0].TookMs);
			Assert.Equal("SELECT Orders", s.Slowest.Name);
		}

		[Fact]
		public void GetSummaryRules()
		{
			Assert.Null(new SavedProfileTrace().GetSummary());

			// java reports METHOD and STATUS, and must have them
			var java = new SavedProfileTrace { lang = "java", reqBegin = 0, props = P("METHOD", "put", "STATUS", "404", "httpRawUrl", "/a?b=1") };
			var s = java.GetSummary();
			Assert.Equal("PUT-/a?b=1", s.UrlKey);
			Assert.Equal((short)404, s.Status);
			Assert.Equal("/a?b=1", java.props["url"]);
			Assert.Throws<KeyNotFoundException>(() => new SavedProfileTrace { lang = "java", reqBegin = 0, props = P("METHOD", "GET") }.GetSummary());

			// no method means POST, no url "Unknown Url"
			Assert.Equal("POST-unknown url", new SavedProfileTrace { reqBegin = 0 }.GetSummary().UrlKey);

			// a missing module reports one placeholder and skips the call details
			var partial = Request();
			partial.props["missingModule"] = "1";
			s = partial.GetSummary();
			Assert.Equal("Data incomplete", s.Slowest.Name);
			Assert.Equal(0, s.DBCalls);
			Assert.Empty(s.Items);

			// a slowest item under 10 ms is not named
			var quick = Request();
			quick.DetailItems = new List<Item> { new Item { type = "sql", name = "x", time = 0.005 } };
			// The 0.005 s item is 5 ms, so its name is left empty.
			Assert.Equal("", quick.GetSummary().Slowest.Name);
		}

		[Fact]
		public void SavedTraceCarriesTheSummaryAndWritesTheBodiesLast()
		{
			var request = Request();
			var saved = request.CreateSavedTrace(new JSPerformanceTrace { ttfb = 5 }, "me", "box");
			Assert.Same(request, saved.Trace);
			Assert.Equal("GET-/home/index", saved.Summary.UrlKey);
			var json = JsonConvert.SerializeObject(saved);
			// Each name's position in the JSON. Sorted positions prove the properties are written
			// in this order.
			var order = new[] { "Author", "Machine", "Summary", "Trace", "JS" }.Select(n => json.IndexOf("\"" + n + "\":")).ToArray();
			Assert.Equal(order.OrderBy(i => i), order);
			Assert.True(order[0] >= 0);

			// any other request type is copied
			var ui = new UIProfileTrace { id = "u", props = P("a", "b"), stacks = new List<Frame>() };
			var copy = ui.ToSavedProfileTrace();
			Assert.Equal("u", copy.id);
			// The props dictionary is the same instance, not a copy.
			Assert.Same(ui.props, copy.props);
		}

		[Fact]
		public void ProfileRequestExtensions()
		{
			var leaf = F("c", 3, 4);
			var mid = F("b", 2, 5, null, leaf);
			var request = new SavedProfileTrace { reqBegin = 1000, reqEnd = 3500, stacks = new List<Frame> { F("a", 1, 6, null, mid), F("d", 6, 7) } };
			request.stacks[1].id = 9;
			// The order is depth-first with each parent before its children: a, b, c, then d.
			Assert.Equal("abcd", string.Concat(request.FindFrames(f => true).Select(f => f.call)));
			Assert.True(request.HasFrame(9));
			Assert.True(request.HasFrameByString("c"));
			leaf.parent = mid;
			mid.parent = request.stacks[0];
			// FindParent follows the parent links set above, nearest first, since F does not set
			// them.
			Assert.Equal("ba", string.Concat(request.FindParent(leaf, f => true).Select(f => f.call)));
			Assert.Equal(" -> a -> b -> c", leaf.GetParentChain());

			// more than one frame at the top, or within depth below it
			Assert.True(request.HasFrameCountGreaterThan(1));
			Assert.False(request.HasFrameCountGreaterThan(2));
			mid.stacks.AddRange(new[] { F("e", 0, 0), F("f", 0, 0) });
			Assert.False(request.HasFrameCountGreaterThan(2, 1));
			Assert.True(request.HasFrameCountGreaterThan(2, 2));

			// (3500 - 1000) / 1000 = 2.5 seconds.
			Assert.Equal(2.5m, request.GetTimeTakenSecs());
			request.reqEnd = 999;
			// An end before the begin gives null.
			Assert.Null(request.GetTimeTakenSecs());
			request.reqEnd = 1000 + 32768000m;
			// 32768000 ms is 32768 s, one past Int16.MaxValue, and it throws.
			Assert.Throws<InvalidOperationException>(() => request.GetTimeTakenSecs());

			request.props = P("big", "40000");
			// 40000 is beyond a short, so GetPropShort gives null while GetPropLong parses it.
			Assert.Null(request.GetPropShort("big"));
			Assert.Equal(40000L, request.GetPropLong("big"));
			// With no SQL statements the total is 0; otherwise their timeTaken values are summed.
			Assert.Equal(0m, request.TotalSqlTime());
			request.SqlStatements = new List<SqlStatement> { new SqlStatement { timeTaken = 1.5m }, new SqlStatement { timeTaken = 2 } };
			Assert.Equal(3.5m, request.TotalSqlTime());
			Assert.True("abc".IsASCII());
			Assert.False("é".IsASCII());
		}
	}
}
