/*
 * Exercises StaticFileTester's extension rules, SqlParserBase's table-name fallback and its shared
 * static cache, and GlobalSemaphoreWrapper's rule of one holder at a time, with its timeout
 * messages.
 */
using System;
using PrileRix.Core;
using PrileRix.Core.Models;
using PrileRix.Core.Threading;
using Xunit;

namespace Profiler.Tests
{
	public class CoreTests
	{
		[Fact]
		public void StaticFilesAreToldFromPages()
		{
			string ext;
			Assert.True(StaticFileTester.IsStaticFile("/content/Site.CSS", out ext));
			Assert.Equal("css", ext);
			Assert.True(StaticFileTester.IsStaticFile("logo.png", out ext));
			Assert.False(StaticFileTester.IsStaticFile("/default.aspx", out ext));
			// A page is not static, yet its extension is still returned.
			Assert.Equal("aspx", ext);
			Assert.False(StaticFileTester.IsStaticFile("/api/orders.svc", out ext));
			// A dot that appears only in a folder name gives no extension.
			Assert.False(StaticFileTester.IsStaticFile("/v1.2/orders", out ext));
			Assert.Null(ext);
			// A name that is all extension also gives none.
			Assert.False(StaticFileTester.IsStaticFile("/dir/.htaccess", out ext));
			Assert.Null(ext);
			// A handler path stays non-static even though it ends in .js.
			Assert.False(StaticFileTester.IsStaticFile("/cassette.axd/script/a.js", out ext));
			Assert.True(StaticFileTester.IsStaticFile(null, out ext));
		}

		[Fact]
		public void SqlFallbackShowsTheTableOrOther()
		{
			var parser = new SqlParserBase();
			try
			{
				// PrefixMode is a static setting, so the finally block restores it for other
				// tests.
				ProfilerSettings.PrefixMode = false;
				var s = parser.Parse("SELECT id FROM Orders AS o WHERE o.id = 1", true);
				Assert.Equal("SELECT Orders", s.display);
				Assert.Equal("SELECT Orders", s.cleanSql);
				// Outside prefix mode, the raw statement is not kept.
				Assert.Null(s.rawSql);
				Assert.Equal("SELECT Orders".GetMD5Checksum(), s.hash);
				// the hash follows the display, so statements over one table share it
				Assert.Equal(s.hash, parser.Parse("select name from Orders where x = 2", false).hash);
				// An alias given with AS is kept. An UPDATE, and a SELECT with no WHERE, fall back
				// to OTHER.
				Assert.Equal("SELECT Orders as o", parser.Parse("select * from Orders as o where id = 1", true).display);
				Assert.Equal("OTHER", parser.Parse("UPDATE Orders SET x = 1 WHERE id = 2", true).display);
				Assert.Equal("OTHER", parser.Parse("SELECT * FROM Orders", true).display);

				// the dashboard keeps the statement itself
				ProfilerSettings.PrefixMode = true;
				const string sql = "SELECT id FROM Orders WHERE id = 1";
				s = parser.Parse(sql, true);
				Assert.Equal(sql, s.rawSql);
				Assert.Equal(sql, s.cleanSql);
				Assert.Equal("SELECT Orders", s.display);
			}
			finally
			{
				ProfilerSettings.PrefixMode = false;
			}
		}

		[Fact]
		public void CleanupCacheDropsEntriesUnusedForADay()
		{
			var key = Guid.NewGuid().ToString();
			// The GUID prefix keeps these keys apart in the shared static cache. An entry 25 hours
			// old is past the one-day limit, and one a minute old is not.
			SqlParserBase._Cache[key + "old"] = new SqlCacheItem { Cached = DateTime.UtcNow.AddHours(-25) };
			SqlParserBase._Cache[key + "new"] = new SqlCacheItem { Cached = DateTime.UtcNow.AddMinutes(-1) };
			new SqlParserBase().CleanupCache();
			Assert.False(SqlParserBase._Cache.ContainsKey(key + "old"));
			Assert.True(SqlParserBase._Cache.ContainsKey(key + "new"));
		}

		[Fact]
		public void NamedSemaphoreAdmitsOneHolderAtATime()
		{
			var name = Guid.NewGuid().ToString();
			using (new GlobalSemaphoreWrapper(name, TimeSpan.FromSeconds(1)))
			{
				// While the name is held, a second wrapper with a zero timeout fails at once and
				// carries the given message.
				var ex = Assert.Throws<SemaphoreTimeoutException>(() => new GlobalSemaphoreWrapper(name, TimeSpan.Zero, "busy"));
				Assert.Equal("busy", ex.Message);
				// A blank message is replaced by the default one.
				ex = Assert.Throws<SemaphoreTimeoutException>(() => new GlobalSemaphoreWrapper(name, TimeSpan.FromMilliseconds(50), " "));
				Assert.Equal("Timeout waiting for exclusive access on Semaphore", ex.Message);
			}
			// Disposing the first wrapper frees the name.
			using (new GlobalSemaphoreWrapper(name, TimeSpan.Zero)) { }
			Assert.Throws<ArgumentOutOfRangeException>(() => new GlobalSemaphoreWrapper(name, TimeSpan.FromMilliseconds(-1)));
		}
	}
}
