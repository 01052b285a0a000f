/*
 * Tests GuduSqlParser. ParseStatic turns a statement into a display label, SQL with its literals
 * stripped and a hash of it, and clean SQL with values put back. ParseCore's caches are checked
 * through the CacheHitMode it reports, along with the fallback for very long text. The last test
 * checks that outside prefix mode a new statement goes to the DAL's SQL cache and the upload
 * queue. The parser's caches are static and outlive each test, so tests use their own table names
 * (CacheA to CacheE, LongOrders, Uploaded) to keep entries left by other tests from giving
 * unplanned hits. The constructor sets prefix mode for every test, and only the last test turns it
 * off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Monitors.DAL;
using PrileRix.Core;
using PrileRix.Windows;
using Profiler.Models;
using Xunit;
using static PrileRix.Core.SqlParserBase;

// the parser keeps its caches and its parsers in statics
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrileRixWindows.Tests
{
    public class GuduSqlParserTests
    {
        static GuduSqlParserTests()
        {
            // the DAL's SQLite file goes to a new folder before any test reaches it, so no row is
            // left from an earlier run
            AppDomain.CurrentDomain.SetData("DataDirectory", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName);
        }

        /// <summary>
        /// Prefix mode is set again before every test because the upload test turns it off, and the
        /// setting is static.
        /// </summary>
        public GuduSqlParserTests()
        {
            ProfilerSettings.PrefixMode = true;
        }

        /// <summary>
        /// Reads the arguments as name/value pairs: Params("CustomerId", "42", "Status", "open")
        /// gives keys "customerid" and "status" with Order 0 and 1; a trailing odd argument is
        /// dropped by the integer division.
        /// </summary>
        static Dictionary<string, SqlParam> Params(params string[] nameValues)
        {
            return Enumerable.Range(0, nameValues.Length / 2).ToDictionary(i => nameValues[2 * i].ToLower(),
                i => new SqlParam { Name = nameValues[2 * i], Value = nameValues[2 * i + 1], Order = i });
        }

        [Theory]
        [InlineData(DbVendorType.Generic, "SELECT * FROM Orders WHERE CustomerId = 5 AND Status = 'open'", "SELECT * FROM Orders WHERE CustomerId = 7 AND Status = 'closed'",
            "SELECT Orders", "SELECT * FROM Orders WHERE CustomerId = @_p0 AND Status = @_p1")]
        [InlineData(DbVendorType.Generic, "SELECT Name FROM Products WHERE Id IN (1, 2, 3) AND Kind = 'x'", "SELECT Name FROM Products WHERE Id IN (4, 5) AND Kind = 'y'",
            "SELECT Products", "SELECT Name FROM Products WHERE Id IN (@_p0_in_list) AND Kind = @_p1")]
        [InlineData(DbVendorType.MicrosoftSql, "EXEC dbo.GetOrders @CustomerId = 5, @Status = N'open'", "EXEC dbo.GetOrders @CustomerId = 6, @Status = N'paid'",
            "dbo.GetOrders", "EXEC dbo.GetOrders @CustomerId = @_p0, @Status = @_p1")]
        public void ParseStatic_StripsLiteralsSoOtherValuesShareHashAndDisplay(DbVendorType vendor, string sql, string otherSql, string display, string strippedSql)
        {
            var statement = GuduSqlParser.ParseStatic(sql, true, vendor, true);
            var other = GuduSqlParser.ParseStatic(otherSql, true, vendor, true);

            Assert.Equal(display, statement.display);
            Assert.Equal(strippedSql, statement.strippedSql);
            // The hash is the MD5 checksum of the stripped SQL, so statements that differ only in
            // literals share it.
            Assert.Equal(strippedSql.GetMD5Checksum(), statement.hash);
            Assert.Equal(statement.hash, other.hash);
            Assert.Equal(display, other.display);
            Assert.Equal(sql, statement.rawSql);
        }

        [Fact]
        public void ParseStatic_PutsValuesBackInCleanSql()
        {
            // Clean SQL starts each clause on a new CRLF line and keeps NULL and the literal
            // values.
            var update = GuduSqlParser.ParseStatic("UPDATE Orders SET Note = NULL, Total = 20 WHERE Id = 3", true, DbVendorType.Generic, true);
            Assert.Equal("UPDATE Orders\r\nSET Note = NULL, Total = 20\r\nWHERE Id = 3", update.cleanSql);

            // A bare procedure name with values becomes an EXEC line listing each parameter, with
            // string values quoted.
            var sproc = GuduSqlParser.ParseStatic("dbo.GetOrders", true, DbVendorType.MicrosoftSql, true, Params("CustomerId", "42", "Status", "open"));
            Assert.Equal("dbo.GetOrders", sproc.display);
            Assert.Equal("EXEC dbo.GetOrders\r\n     @CustomerId = 42, @Status = 'open'", sproc.cleanSql);

            // A named parameter is replaced by its value, followed by a comment naming the
            // parameter.
            var named = GuduSqlParser.ParseStatic("SELECT * FROM Orders WHERE CustomerId = @CustomerId", true, DbVendorType.MicrosoftSql, true, Params("CustomerId", "42"));
            Assert.Equal("SELECT *\r\nFROM Orders\r\nWHERE CustomerId = 42 /* @CustomerId */", named.cleanSql);

            // MySQL ? markers take values from keys "1" and "2" in order; the stripped SQL keeps
            // the markers while the clean SQL fills in 5 and 'bob'.
            var markers = GuduSqlParser.ParseStatic("SELECT * FROM `users` WHERE id = ? AND name = ?", true, DbVendorType.MySql, true, Params("1", "5", "2", "bob"));
            Assert.Equal("SELECT * FROM `users` WHERE id = ? AND name = ?", markers.strippedSql);
            Assert.Equal("SELECT *\r\nFROM `users`\r\nWHERE id = 5 AND name = 'bob'", markers.cleanSql);
        }

        [Fact]
        public void ParseStatic_IgnoresTransactionCommandsAndEmptyText()
        {
            // A transaction command or text that is only blanks and a semicolon gives null; SET
            // NOCOUNT ON is parsed, and the whole text is its display.
            Assert.Null(GuduSqlParser.ParseStatic("commit", true));
            Assert.Null(GuduSqlParser.ParseStatic(" ; ", true));
            Assert.Equal("SET NOCOUNT ON", GuduSqlParser.ParseStatic("SET NOCOUNT ON", true, DbVendorType.MicrosoftSql, true).display);
        }

        [Fact]
        public void ParseCore_HitsEachCache()
        {
            var parser = new GuduSqlParser();
            // The second argument is true only when values are supplied, and the fourth is always
            // false.
            Func<string, DbVendorType, Dictionary<string, SqlParam>, ParseResult> parse = (sql, vendor, incoming) => parser.ParseCore(sql, incoming != null, vendor, false, incoming);

            var first = parse("SELECT * FROM CacheA WHERE Id = 1", DbVendorType.Generic, null);
            Assert.Equal(CacheHitMode.None, first.CacheHitMode);
            // The exact same text again is a CrossReference hit; the same shape with another
            // literal is an AfterParsedCacheHit.
            Assert.Equal(CacheHitMode.CrossReference, parse("SELECT * FROM CacheA WHERE Id = 1", DbVendorType.Generic, null).CacheHitMode);
            Assert.Equal(CacheHitMode.AfterParsedCacheHit, parse("SELECT * FROM CacheA WHERE Id = 2", DbVendorType.Generic, null).CacheHitMode);

            parse("SELECT * FROM CacheB WHERE Id = @id", DbVendorType.Generic, null);
            // With no literal to strip, a repeat of the text is found as raw SQL.
            Assert.Equal(CacheHitMode.RawSql, parse("SELECT * FROM CacheB WHERE Id = @id", DbVendorType.Generic, null).CacheHitMode);
            // cached without clean SQL, then asked for it with values
            var filled = parse("SELECT * FROM CacheB WHERE Id = @id", DbVendorType.Generic, Params("id", "42"));
            Assert.Equal((CacheHitMode.RawSql, "SELECT *\r\nFROM CacheB\r\nWHERE Id = 42 /* @id */"), (filled.CacheHitMode, filled.SqlStatement.cleanSql));

            parse("dbo.CacheC", DbVendorType.MicrosoftSql, null);
            // A bare procedure name seen before is a RawSqlAsExec hit.
            Assert.Equal(CacheHitMode.RawSqlAsExec, parse("dbo.CacheC", DbVendorType.MicrosoftSql, null).CacheHitMode);

            parse("EXEC dbo.CacheD @a, @b", DbVendorType.MicrosoftSql, Params());
            // The name was first cached as an EXEC with parameters; asking by the bare name with
            // values is a RawSqlWithParams hit, and the values fill the clean SQL in order.
            var withParams = parse("dbo.CacheD", DbVendorType.MicrosoftSql, Params("a", "1", "b", "x"));
            Assert.Equal(CacheHitMode.RawSqlWithParams, withParams.CacheHitMode);
            Assert.Equal("EXEC dbo.CacheD 1 /* @a */, 'x' /* @b */", withParams.SqlStatement.cleanSql);

            parse("INSERT INTO CacheE (a) VALUES (1)", DbVendorType.MicrosoftSql, null);
            Assert.Equal(CacheHitMode.AfterParsedCacheHit, parse("INSERT INTO CacheE (a) VALUES (2)", DbVendorType.MicrosoftSql, null).CacheHitMode);
            // A multi-row VALUES list for a cached insert is a RawSqlInsertBatch hit, and its
            // display is "INSERT CacheE".
            var batch = parse("INSERT INTO CacheE (a) VALUES (3), (4)", DbVendorType.MicrosoftSql, null);
            Assert.Equal(CacheHitMode.RawSqlInsertBatch, batch.CacheHitMode);
            Assert.Equal("INSERT CacheE", batch.SqlStatement.display);

        }

        [Fact]
        public void ParseCore_OverMaxLengthFallsBackToBaseParser()
        {
            // The 30,000-character literal makes the statement long enough for the fallback parser
            // to handle it.
            string sql = "SELECT * FROM LongOrders WHERE Note = '" + new string('x', 30000) + "'";

            var result = new GuduSqlParser().ParseCore(sql, true);

            Assert.Equal("SELECT LongOrders", result.SqlStatement.display);
            // On this path the hash is the MD5 of the display label and not of the stripped SQL.
            Assert.Equal("SELECT LongOrders".GetMD5Checksum(), result.SqlStatement.hash);
        }

        [Fact]
        public void OutsidePrefixMode_NewStatementGoesToSqlCacheAndUploadQueue()
        {
            ProfilerSettings.PrefixMode = false;
            // The static upload queue is drained so that the single-item check below counts only
            // this test's statements.
            while (ProfilerSettings.SqlUploadQueue.TryTake(out _)) { }

            var statement = GuduSqlParser.ParseStatic("SELECT * FROM Uploaded WHERE Id = 1", false);
            // It differs from the first statement only in its literal, so it shares the hash and
            // must not queue a second upload.
            GuduSqlParser.ParseStatic("SELECT * FROM Uploaded WHERE Id = 2", false);

            Assert.True(DeviceDataController.SqlQueryCacheExists(statement.hash));
            // Outside prefix mode the raw text is not kept on the result.
            Assert.Null(statement.rawSql);
            var queued = Assert.Single(ProfilerSettings.SqlUploadQueue);
            Assert.Equal(statement.hash, queued.hash);
            // The queued item carries the stripped text as its clean SQL and no stripped SQL of
            // its own.
            Assert.Equal("SELECT * FROM Uploaded WHERE Id = @_p0", queued.cleanSql);
            Assert.Null(queued.strippedSql);
        }
    }
}
