/*
 * Runs hand-built .NET and Java traces, built with the P and F helpers from ModelTests, through
 * the converter that GetConverter picks. It checks the UI trace that comes back: frame names, HTML
 * display text, displayType, pathlevel and percent props, filler frames over untimed gaps, and a
 * browser frame when JS timings are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Profiler.Models;
using Profiler.UIConverters;
using Xunit;
using static Profiler.Tests.ModelTests;
using UIFrame = Profiler.UIConverters.UIProfileTrace.UIFrame;

namespace Profiler.Tests
{
	public class ConverterTests
	{
		/// <summary>
		/// Frames point at this statement by hash "h1", and the converter shows its display text.
		/// </summary>
		static readonly List<SqlStatement> Sql = new List<SqlStatement> { new SqlStatement { hash = "h1", display = "SELECT Orders" } };

		/// <summary>
		/// A 400 ms MVC request (1000 to 1400) whose handler holds a SQL call, an outbound HTTP
		/// call and a 1 ms Redis call.
		/// </summary>
		static SavedProfileTrace DotNetRequest()
		{
			return new SavedProfileTrace
			{
				lang = ".net", requestType = "mvc", reqBegin = 1000, reqEnd = 1400, SqlStatements = Sql,
				props = P("httpMethod", "GET", "relativeUrl", "/home", "statusCode", "200", "startHeaders", "Host: shop"),
				stacks = new List<Frame>
				{
					F("HTTP Modules Begin", 1000, 1010, null, F("System.Web.Security.FormsAuthenticationModule.OnEnter", 1002, 1008)),
					F("Primary Handler", 1010, 1380, null,
						F("System.Data.SqlClient.SqlCommand.ExecuteReader", 1020, 1250, P("sqlHash", "h1", "Records", "3")),
						F("System.Net.HttpWebRequest.GetResponse", 1300, 1360, P("key", "GET http://api.example/x", "statusDesc", "Not Found")),
						F("ServiceStack.Redis.RedisClient.Exec", 1360, 1361, P("method", "GET", "key", "k1"))),
					F("HTTP Modules End", 1380, 1400)
				}
			};
		}

		/// <summary>
		/// A 500 ms Java request whose log error sits inside a MongoDB frame, to test opening its
		/// ancestors.
		/// </summary>
		static SavedProfileTrace JavaRequest()
		{
			return new SavedProfileTrace
			{
				lang = "java", reqBegin = 0, reqEnd = 500, SqlStatements = Sql, props = P("METHOD", "GET", "STATUS", "404"),
				stacks = new List<Frame>
				{
					F("org.apache.catalina.core.StandardEngineValve.invoke", 0, 500, P("CATEGORY", "Servlet Container", "SUBCATEGORY", "Begin", "METHOD", "GET", "URI", "http://shop/app/x", "REQUEST_HEADERS", "{\"Accept\":\"*/*\"}"),
						F("com.shop.OrderDao.find", 10, 300, P("CATEGORY", "Database", "SUBCATEGORY", "Execute", "SQLHASH", "h1", "NUM_ROWS", "3")),
						F("org.apache.http.impl.client.CloseableHttpClient.execute", 350, 420, P("CATEGORY", "Web External", "SUBCATEGORY", "Execute", "METHOD", "GET", "URL", "http://api.example:8080/x")),
						F("net.sf.ehcache.Cache.get", 420, 421, P("CATEGORY", "Cache", "SUBCATEGORY", "Execute", "OPERATION", "get", "CACHENAME", "orders", "CACHEKEY", "k1")),
						F("com.mongodb.DBCollection.find", 430, 440, P("CATEGORY", "MongoDB", "MONGODB_COLLECTION", "orders", "MONGODB_QUERY", "{}"),
							F("org.slf4j.Logger.error", 435, 436, P("CATEGORY", "Log", "LEVEL", "error", "MESSAGE", "failed", "EXCEPTION", "java.lang.IllegalStateException: boom")))),
					F("org.apache.catalina.connector.CoyoteAdapter.service", 500, 500, P("CATEGORY", "Servlet Container", "SUBCATEGORY", "End", "STATUS", "404"))
				}
			};
		}

		static UIFrame Find(UIProfileTrace trace, string call)
		{
			// Single throws unless exactly one converted frame has this call, so each lookup also
			// asserts uniqueness.
			return (UIFrame)trace.FindFrames(f => f.call == call).Single();
		}

		[Fact]
		public void GetConverterPicksJavaOrDotNet()
		{
			Assert.IsType<JavaTraceConverter>(new SavedProfileTrace { lang = "java" }.GetConverter());
			// The lang match is case-sensitive: "Java" falls back to the .NET converter, while
			// requestType "java" alone is enough for Java.
			Assert.IsType<JavaTraceConverter>(new SavedProfileTrace { requestType = "java" }.GetConverter());
			Assert.IsType<DotNetConverter>(new SavedProfileTrace { lang = "Java" }.GetConverter());
			// A null request is rejected with ArgumentException rather than given a default
			// converter.
			Assert.Throws<ArgumentException>(() => ((IProfileRequest)null).GetConverter());
		}

		[Fact]
		public void DotNetRequestBecomesAUITrace()
		{
			var request = DotNetRequest();
			var ui = request.GetConverter().Process(request, null);
			// "HTTP Modules Begin" and "HTTP Modules End" become "Request Started" and "Request
			// Completed".
			Assert.Equal(new[] { "Request Started", "Primary Handler", "Request Completed" }, ui.stacks.Select(f => f.call));
			var started = (UIFrame)ui.stacks[0];
			Assert.Equal("Request Started<span class=\"text-info\">GET /home</span>", started.displayHtml);
			Assert.Equal("frameCollapsed", started.GetProp("displayType"));
			// The FormsAuthentication frame from the begin modules ends up under the third child,
			// "Modules".
			Assert.Equal(new[] { "Request", "Request Headers", "Modules" }, started.stacks.Select(f => f.call));
			Assert.Equal("System.Web.Security.FormsAuthenticationModule.OnEnter", started.stacks[2].stacks.Single().call);
			Assert.Equal("Primary Handler (ASP.NET MVC)", ((UIFrame)ui.stacks[1]).displayHtml);
			Assert.EndsWith("Status: 200</span>", ((UIFrame)ui.stacks[2]).displayHtml);

			var sql = Find(ui, "System.Data.SqlClient.SqlCommand.ExecuteReader");
			// sqlHash "h1" is looked up in SqlStatements for the text, followed by the Records
			// prop.
			Assert.EndsWith("SELECT Orders, Records: 3</span>", sql.displayHtml);
			Assert.Equal("sql", sql.GetProp("displayType"));
			// Percent of the request: the call runs from 1020 to 1250, which is 230 ms of 400, so
			// 57.5.
			Assert.Equal(57.5, sql.percent, 6);
			var web = Find(ui, "System.Net.HttpWebRequest.GetResponse");
			// The statusDesc "Not Found" is reported as code 404 ahead of the key.
			Assert.EndsWith("Response: 404 Not Found, GET http://api.example/x</span>", web.displayHtml);
			Assert.Equal("web external", web.GetProp("displayType"));
			// The converted call name drops "RedisClient" from the raw
			// "ServiceStack.Redis.RedisClient.Exec".
			var cache = Find(ui, "ServiceStack.Redis.Exec");
			Assert.EndsWith("GET &quot;k1&quot;</span>", cache.displayHtml);
			Assert.Equal("cache", cache.GetProp("firstOfType"));
		}

		[Fact]
		public void FillerFramesCoverGapsAndHotPathLevelsFollowDuration()
		{
			var request = DotNetRequest();
			// Ending the handler at 1385 instead of 1380 leaves 24 ms after the Redis call for a
			// trailing filler.
			request.stacks[1].reqEnd = 1385;
			request.stacks[2].reqBegin = 1385;
			var ui = request.GetConverter().Process(request, null);
			var handler = (UIFrame)ui.stacks[1];
			Assert.Equal(new[] { "System.Data.SqlClient.SqlCommand.ExecuteReader", "Untracked Application Code", "System.Net.HttpWebRequest.GetResponse", "ServiceStack.Redis.Exec", "Untracked Application Code" },
				handler.stacks.Select(f => f.call));
			var gap = handler.stacks[1];
			// The filler spans exactly the 50 ms between the SQL end and the HTTP start.
			Assert.Equal(new decimal?[] { 1250, 1300 }, new[] { gap.reqBegin, gap.reqEnd });
			Assert.Equal("unknown_app_block", gap.GetProp("displayType"));
			var tail = handler.stacks[4];
			Assert.Equal(new decimal?[] { 1361, 1385 }, new[] { tail.reqBegin, tail.reqEnd });
			Assert.Equal("text-info", tail.GetProp("frame-class"));

			// over 200 ms hot, over 50 warm, under 2 hidden, 50 itself none; the handler is always hidden
			Assert.Equal(new[] { "hot", null, "warm", "hide", null }, handler.stacks.Select(f => f.GetProp("pathlevel")));
			Assert.Equal("hide", handler.GetProp("pathlevel"));
		}

		[Fact]
		public void JavaRequestBecomesAUITraceWithErrorsExpanded()
		{
			var request = JavaRequest();
			var ui = request.GetConverter().Process(request, null);
			var begin = (UIFrame)ui.stacks[0];
			Assert.EndsWith("GET /app/x</span>", begin.displayHtml);
			Assert.Equal("hide", begin.GetProp("pathlevel"));
			// HTTP Details comes first. A filler covers the 50 ms from 300 to 350, and the log
			// frame stays nested in the MongoDB frame.
			Assert.Equal(new[] { "HTTP Details", "com.shop.OrderDao.find", "Untracked Application Code", "org.apache.http.impl.client.CloseableHttpClient.execute", "net.sf.ehcache.Cache.get", "com.mongodb.DBCollection.find" },
				begin.stacks.Select(f => f.call));
			// The REQUEST_HEADERS JSON becomes "name: value" text in logMsg.
			Assert.Equal("Accept: */*", begin.stacks[0].GetProp("logMsg").Trim());

			var db = Find(ui, "com.shop.OrderDao.find");
			Assert.EndsWith("SELECT Orders, Records: 3</span>", db.displayHtml);
			// The call runs from 10 to 300, which is 290 ms, so it is hot.
			Assert.Equal("hot", db.GetProp("pathlevel"));
			var web = Find(ui, "org.apache.http.impl.client.CloseableHttpClient.execute");
			Assert.EndsWith("GET http://api.example:8080/x</span>", web.displayHtml);
			// detailkey keeps the scheme, host and port of the URL, without the path.
			Assert.Equal("http://api.example:8080", web.GetProp("detailkey"));
			Assert.Equal("Response", web.stacks.Single().call);
			Assert.EndsWith("get orders k1</span>", Find(ui, "net.sf.ehcache.Cache.get").displayHtml);
			var error = Find(ui, "org.slf4j.Logger.error");
			Assert.Equal("Caught <span class=\"text-info\">java.lang.IllegalStateException</span>", error.displayHtml);
			Assert.Equal("exception", error.GetProp("displayType"));
			// STATUS 404 is shown along with the name NotFound.
			Assert.EndsWith("Status: 404 NotFound</span>", ((UIFrame)ui.stacks[1]).displayHtml);

			// every collapsed ancestor of the error is opened
			Assert.Null(Find(ui, "com.mongodb.DBCollection.find").GetProp("displayType"));
			Assert.Null(begin.GetProp("displayType"));
			Assert.Contains("\"displayHtml\"", Newtonsoft.Json.JsonConvert.SerializeObject(ui));
		}

		[Fact]
		public void JavaClientDataIsEncodedAndOddFramesStillConvert()
		{
			// A Link header with angle brackets plus 40 more headers, so the header text passes 40
			// lines.
			var headers = "{\"Link\":\"<http://shop/p2>\"," + string.Join(",", Enumerable.Range(0, 40).Select(i => "\"H" + i + "\":\"v\"")) + "}";
			var request = JavaRequest();
			request.stacks[0].props["REQUEST_HEADERS"] = headers;
			request.stacks[0].props["REQUEST_BODY"] = "a=1";
			request.stacks[1].props["RESPONSE_HEADERS"] = headers;
			// a header sent twice comes as a list, and a log line may carry no level
			request.stacks[0].stacks[1].props["RESPONSE_HEADERS"] = "{\"Set-Cookie\":[\"a=1\",\"b=2\"]}";
			// stacks[0].stacks[3] is the MongoDB frame, and its only child is the log frame.
			var log = request.stacks[0].stacks[3].stacks[0];
			log.props.Remove("LEVEL");
			log.props.Remove("EXCEPTION");
			var ui = request.GetConverter().Process(request, null);

			// more than 40 lines, with a body and without one
			Assert.Equal(2, ui.FindFrames(f => f.call == "HTTP Details" && f.GetProp("logMsg").StartsWith("Link: &lt;http://shop/p2&gt;")).Count());
			// Only the begin frame, which has REQUEST_BODY, yields a frame with logData.
			Assert.Equal("a=1", ui.FindFrames(f => f.GetProp("logData") != null).Single().GetProp("logData"));
			Assert.EndsWith("GET http://api.example:8080/x</span>", Find(ui, "org.apache.http.impl.client.CloseableHttpClient.execute").displayHtml);
			// With LEVEL and EXCEPTION removed, the MESSAGE still becomes logMsg.
			Assert.Equal("failed", Find(ui, "org.slf4j.Logger.error").GetProp("logMsg").Trim());
		}

		[Fact]
		public void BrowserTimingsAreAddedAsTheirOwnFrame()
		{
			// All browser times share one scale whose whole is loadend 400, as the percents below
			// show.
			var js = new JSPerformanceTrace
			{
				ttfb = 100, ttlb = 150, ttdom = 300, loadend = 400,
				resources = new List<JSPerformanceTrace.Resource> { new JSPerformanceTrace.Resource { url = "http://localhost/opsmanager/site.css", start = 160, ttlb = 40 } }
			};
			var request = DotNetRequest();
			var browser = (UIFrame)request.GetConverter().Process(request, js).stacks.Last();
			Assert.Equal("Browser Rendering", browser.call);
			// The resource frame is named by the last URL segment, "site.css".
			Assert.Equal(new[] { "Server response", "Download full server response", "site.css", "DOM Ready", "Browser Load Completed" }, browser.stacks.Select(f => f.call));
			var css = (UIFrame)browser.stacks[2];
			// The resource spans from start to start plus ttlb: 160 to 200.
			Assert.Equal(new decimal?[] { 160, 200 }, new[] { css.reqBegin, css.reqEnd });
			// 40 of 400 is 10 percent, and a start at 160 of 400 gives 40.
			Assert.Equal(10, css.percent, 6);
			Assert.Equal(40, css.startpercent, 6);
			// DOM Ready starts at ttdom 300, which is 75 percent of 400.
			Assert.Equal(75, ((UIFrame)browser.stacks[3]).startpercent, 6);
		}
	}
}
