using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Profiler.Models;
using PrileRix.Core.Models;

namespace PrileRix.Core
{
	public class SqlParserBase
	{
		protected static string AUTO_PARAM_FORMAT = "_p{0}";

		///select select cols from table [where criteria] [groupby (cols)] [having (criteria)] [orderby (cols [ASC|DESC])] [limit (limit [, offset])
		protected static Regex _SelectRegex = new Regex(@"^\s*SELECT\s+(?<select>(?:\([^)]*\)|.)+)\s+FROM\s+(?<from>(?:\([^)]*\)|.)+?)(?:\s+WHERE\s+(?<where>(?:\([^)]*\)|.)+?))?(?:\s+GROUP BY\s+(?<groupby>(?:\([^)]*\)|.)+?))?(?:\s+HAVING\s+(?<having>(?:\([^)]*\)|.)+?))?(?:\s+ORDER BY\s+(?<orderby>(?:\([^)]*\)|.)+?))?(?:\s+LIMIT\s+(?<limit>(?:\([^)]*\)|.)+?))?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
		protected static Regex _SelectRegex2 = new Regex(@"\s+FROM\s+(?<from>[^)\(]+?)\s+WHERE", RegexOptions.Multiline | RegexOptions.IgnoreCase);

		/// <summary>
		/// Shared across all instances and threads with no locking around it.
		/// </summary>
		public static Dictionary<string, SqlCacheItem> _Cache = new Dictionary<string, SqlCacheItem>();

		public class ParseResult
		{
			public ParseResult(SqlStatement statement)
			{
				SqlStatement = statement;
			}
			public ParseResult(SqlStatementWork workItem)
			{
				WorkItem = workItem;
			}
			/// <summary>
			/// Stops the given stopwatch and records its time; a null stopwatch leaves Took at
			/// zero.
			/// </summary>
			public ParseResult(Stopwatch stopwatch, SqlStatementWork workItem)
			{
				if (stopwatch != null)
				{
					stopwatch.Stop();
					Took = stopwatch.Elapsed;
				}
				WorkItem = workItem;
			}
			public SqlStatement SqlStatement { get; set; }
			public CacheHitMode CacheHitMode { get; set; }
			public TimeSpan Took { get; set; }
			public SqlStatementWork WorkItem { get; set; }
		}
		public class SqlStatementWork
		{
			public SqlStatement Statement;
			public int paramsIndex;
			public List<string> Displays = new List<string>();
			public DbVendorType VendorType;
			public Dictionary<string,SqlParam> IncomingParams; //params incoming to be replaced per param name
			public Dictionary<string, SqlParam> ParsedOutParams; //params that were found while parsing, added to list to be passed back after parsing
			public bool IsMsSqlSproc;
			public int foundParams;
			public bool CollectCompleteFormattedSql;
		}

		public enum CacheHitMode
		{
			None = 0,
			RawSql = 1,
			RawSqlAsExec = 2,
			RawSqlWithParams = 3,
			CrossReference = 4,
			RawSqlInsertBatch = 5,
			AfterParsedCacheHit = 6
		}

		public enum DbVendorType
		{
			Generic = 0,
			MicrosoftSql = 1,
			Oracle = 2,
			MySql = 3
		}

		/// <summary>
		/// Removes cache entries not used for a day, the time the DAL's SQL cache counts an entry fresh.
		/// </summary>
		public virtual void CleanupCache()
		{
			// Keys are copied into a list first so entries can be removed while the dictionary is
			// walked.
			foreach (var key in _Cache.Where(x => x.Value.Cached < DateTime.UtcNow.AddDays(-1)).Select(x => x.Key).ToList())
			{
				_Cache.Remove(key);
			}
		}

		/// <summary>
		/// Reduces the sql to a short display of the table it selects from, or OTHER
		/// </summary>
		/// <param name="sql"></param>
		public virtual ParseResult ParseCore(string sql, bool collectCleanSql, DbVendorType sqlVendor = DbVendorType.Generic, bool skipCache = false, Dictionary<string,SqlParam> sqlParams = null)
		{
			var sw = new Stopwatch();
			sw.Start();

			string selectPart = null;
			string fromPart = null;

			// Only the table text between FROM and WHERE is used; a statement with no WHERE, or
			// with parentheses in that span, falls through to OTHER.
			Match selectMatch2 = _SelectRegex2.Match(sql);
			if (selectMatch2.Success && selectMatch2.Groups["from"].Success)
			{
				fromPart = selectMatch2.Groups["from"].Value;
				// Cuts a table alias so "FROM Orders AS o WHERE" gives "SELECT Orders"; the check
				// is case-sensitive, so a lowercase " as " stays in the display.
				int pos = fromPart.IndexOf(" AS ");
				if (pos == -1)
				{
					selectPart = "SELECT " + fromPart;
				}
				else
				{
					selectPart = "SELECT " + fromPart.Substring(0, pos);
				}
			}

			if (selectPart == null)
			{
				selectPart = "OTHER";
			}

			// The hash is taken from the short display, not the raw SQL, so every statement over
			// the same table shares one hash.
			return new ParseResult(sw, null) {SqlStatement = new SqlStatement()
			{
				rawSql = ProfilerSettings.PrefixMode ? sql : null,
				cleanSql = ProfilerSettings.PrefixMode ? sql : selectPart,
				strippedSql = ProfilerSettings.PrefixMode ? sql : selectPart,
				display = selectPart,
				hash = selectPart.GetMD5Checksum()
			} };
		}

		public SqlStatement Parse(string sql, bool collectCleanSql, DbVendorType dbVendorType = DbVendorType.Generic, bool skipCache = false, Dictionary<string, SqlParam> sqlParams = null)
		{
			var parseResult = ParseCore(sql, collectCleanSql, dbVendorType, skipCache, sqlParams);

			// Returns null only when an override of ParseCore returns null.
			return parseResult?.SqlStatement;
		}
	}
}
