/*
 * Turns captured SQL text into a SqlStatement with a short display, a hash of its literal-stripped
 * form and, when asked, readable SQL with parameter values filled back in. ParseCore trims the
 * text, drops a few fixed control commands, maps the vendor and may collapse numeric IN lists with
 * a regex. It then tries several cache lookups before it falls back to a full parse on a
 * per-vendor TGSqlParser kept in static state. During processing, CleanTokens and
 * RemoveInStatement replace literals in place with auto parameters recorded in ParsedOutParams,
 * and the resulting hash keys the local cache and the device upload queue. ApplySqlParams,
 * SetCleanSql and the display-text helpers reverse this, writing parameter values back into
 * formatted SQL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using gudusoft.gsqlparser;
using static gudusoft.gsqlparser.Units.lzbasetype;
using Monitors.DAL;
using PrileRix.Core;
using PrileRix.Core.Models;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using Profiler.Models;
using log4net;

namespace PrileRix.Windows
{
    public partial class GuduSqlParser : SqlParserBase
    {
        /// <summary>
        /// Text longer than this never reaches the third-party parser and is passed to the base
        /// ParseCore instead; SetCleanSql has its own separate 10000-character limit for pretty
        /// printing.
        /// </summary>
        static readonly int MaxSqlLengthToParse = 30000;

        private static readonly ILog log = LogManager.GetLogger(typeof(GuduSqlParser));

        /// <summary>
        /// Starts false and is switched on by RemoveInStatement once a single IN list with more
        /// than five literal values has been seen. Because the field is static, every later
        /// ParseCore call then pre-collapses numeric IN lists with _RegexIn before hashing, unless
        /// clean SQL is being collected.
        /// </summary>
        public static bool _PreparseOutINStatements = false;
        /// <summary>
        /// One TGSqlParser per vendor, created on first use in ParseCore and reused afterwards.
        /// ParseCore, CreateParseResultFromCache and SetCleanSql all overwrite its SqlText and
        /// reparse, so its statement list always reflects the most recent Parse call for that
        /// vendor.
        /// </summary>
        public static Dictionary<TDbVendor, TGSqlParser> _Parsers = new Dictionary<TDbVendor, TGSqlParser>();

        /// <summary>
        /// Maps the text of an INSERT up to and including its first VALUES keyword to the hash of
        /// the parsed statement. Batch inserts whose row lists differ but share that prefix can
        /// then be resolved from _Cache without parsing.
        /// </summary>
        public static Dictionary<string, string> _BatchInsertCommandCache = new Dictionary<string, string>();

        public static Regex _RegexIn = new Regex(@"IN \((?>[0-9,\s]*)\)(\s|$)", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled);

        /// <summary>
        /// Disposes every cached vendor parser and installs an empty dictionary, so the next
        /// ParseCore for any vendor builds a fresh parser and sets the formatting options again.
        /// </summary>
        public static void Dispose()
        {
            _Parsers.ForEach(x => x.Value.Dispose());
            _Parsers = new Dictionary<TDbVendor, TGSqlParser>();
        }


        /// <summary>
        /// The base cache is cleared first, then the device-side query cache that ParseCore checks
        /// before uploading.
        /// </summary>
        public override void CleanupCache()
        {
            base.CleanupCache();

            DeviceDataController.SqlQueryCacheCleanup();
        }

        /// <summary>
        /// static version of the parser
        /// </summary>
        public static SqlStatement ParseStatic(string sql, bool collectCleanSql, DbVendorType dbVendorType = DbVendorType.Generic, bool skipCache = false, Dictionary<string, SqlParam> sqlParams = null)
        {
            // A new instance is created for each call, but _Parsers, _BatchInsertCommandCache and
            // _PreparseOutINStatements are static, so this call shares them with every other
            // parser instance.
            var parser = new GuduSqlParser();
            return parser.Parse(sql, collectCleanSql, dbVendorType, skipCache, sqlParams);
        }

        /// <summary>
        /// The main SQL parsing logic
        /// </summary>
        public override ParseResult ParseCore(string sql, bool collectCleanSql, DbVendorType dbVendorType = DbVendorType.Generic, bool skipCache = false,
                Dictionary<string, SqlParam> incomingParams = null)
        {
            // For null text the lifted comparison is false, so null falls through to the
            // IsNullOrEmpty check below and yields null rather than going to the base class.
            if (sql?.Length > MaxSqlLengthToParse)
            {
                return base.ParseCore(sql, collectCleanSql, dbVendorType, skipCache, incomingParams);
            }

            try
            {
                // Nothing assigns this variable in this method, so every ParseResult built here,
                // cached or parsed, receives null for it.
                Stopwatch stopwatch = null;
                if (string.IsNullOrEmpty(sql))
                {
                    return null;
                }

                // Trimming happens before the command filter and before any hashing, so variants
                // that differ only in leading or trailing whitespace share cache keys.
                sql = sql.Trim();

                //we don't need to parse transaction control commands
                if (sql.Length < 100)
                {
                    //we do a switch to get hashes smaller and match on the constant
                    switch (sql.ToLower())
                    {
                        // Only whole-text matches after lowercasing are dropped; "commit;" or
                        // "begin transaction" do not match and go on to be parsed. A null result
                        // means nothing is recorded for these commands.
                        case "set character_set_results=null":
                        case "set session transaction isolation level repeatable read":
                        case "show variables":
                        case "show collation":
                        case "show warnings":
                        case "commit":
                        case "begin":
                            return null;
                    }
                }


                // The vendor selects both the grammar and which shared parser instance in _Parsers
                // is used; any DbVendorType other than the three listed, including Generic, uses
                // the generic grammar.
                TDbVendor parserVendor = TDbVendor.DbVendorGeneric;
                switch (dbVendorType)
                {
                    case DbVendorType.MySql:
                        parserVendor = TDbVendor.DbVendorMysql;
                        break;

                    case DbVendorType.MicrosoftSql:
                        parserVendor = TDbVendor.DbVendorMssql;
                        break;

                    case DbVendorType.Oracle:
                        parserVendor = TDbVendor.DbVendorOracle;
                        break;

                    default:
                        parserVendor = TDbVendor.DbVendorGeneric;
                        break;

                }

                // This work item carries the state shared by all later steps. paramsIndex numbers
                // every auto parameter created by the IN rewrite, CleanTokens and
                // RemoveInStatement, which keeps names unique within one statement, and
                // ParsedOutParams collects the literal values those parameters replaced, keyed by
                // lowercase name.
                SqlStatementWork sqlStatementWork = new SqlStatementWork()
                {
                    paramsIndex = 0,
                    Statement = new SqlStatement(),
                    VendorType = dbVendorType,
                    IncomingParams = incomingParams,
                    ParsedOutParams = new Dictionary<string, SqlParam>(),
                    CollectCompleteFormattedSql = collectCleanSql
                };

                // The pre-collapse is skipped when clean SQL is collected, because the values
                // replaced here are not added to ParsedOutParams and could not be shown again.
                if (_PreparseOutINStatements && !collectCleanSql)
                {
                    // A plain substring search avoids running the regex on text without "IN (";
                    // the regex then starts scanning at the first such position.
                    int prefilter = sql.IndexOf("IN (", StringComparison.CurrentCultureIgnoreCase);

                    if (prefilter > -1)
                    {
                        var matches = _RegexIn.Matches(sql, prefilter);
                        foreach (Match match in matches)
                        {
                            // Each matching list becomes a single auto parameter with an
                            // "_in_list" suffix, numbered from paramsIndex. A first match uses
                            // index 0 and a second uses index 1, so "IN (1,2,3)" and "IN (4,5)" in
                            // the same position produce identical text and therefore the same
                            // hash.
                            string replacement = string.Format("IN ({0}) ",
                                GetVendorFormattedSqlParam(string.Format(AUTO_PARAM_FORMAT + "_in_list", sqlStatementWork.paramsIndex++), parserVendor));

                            // Replace substitutes every occurrence of the matched text, not only
                            // this match, so an identical list appearing twice takes the name
                            // built for its first match. The matches were taken from the string as
                            // it stood before any replacement.
                            sql = sql.Replace(match.Value, replacement);
                        }
                    }
                }

                // Key for the raw-text lookup below. It hashes the trimmed and possibly
                // IN-collapsed text before any INSERT DELAYED or EXEC rewrite, so it can differ
                // from md5KeyFast computed after parsing.
                var md5Key = sql.GetMD5Checksum();


                //first we see if we have a key from the raw sql
                if (!skipCache)
                {
                    SqlCacheItem cacheItem;
                    // CreateParseResultFromCache can return null, for instance when full formatted
                    // SQL is requested but the entry has auto parameters. In that case the next
                    // lookup strategy is tried; on success the entry's Cached time is refreshed so
                    // it stays current.
                    if (_Cache.TryGetValue(md5Key, out cacheItem))
                    {
                        var parseResult = CreateParseResultFromCache(stopwatch, sqlStatementWork, collectCleanSql, md5Key, parserVendor, cacheItem, CacheHitMode.RawSql);
                        if (parseResult != null)
                        {
                            _Cache[md5Key].Cached = DateTime.UtcNow;
                            return parseResult;
                        }
                    }
                }

                //next we see if its a parameterized sql statement
                //we need to let the parser handle non-parameterized sprocs
                if (!sql.Contains(" "))
                {
                    // Text without any space is treated as a bare procedure name and looked up
                    // under the hash of "EXEC " plus the name, the form the MSSQL retry below
                    // gives such calls. For example, "usp_Foo" is looked up under the hash of
                    // "EXEC usp_Foo".
                    string parameterizedKey = ("EXEC " + sql).GetMD5Checksum();
                    if (skipCache == false)
                    {
                        SqlCacheItem cacheItem;
                        if (_Cache.TryGetValue(parameterizedKey, out cacheItem))
                        {
                            var parseResult = CreateParseResultFromCache(stopwatch, sqlStatementWork, collectCleanSql, parameterizedKey, parserVendor, cacheItem, CacheHitMode.RawSqlAsExec);
                            if (parseResult != null)
                            {
                                _Cache[parameterizedKey].Cached = DateTime.UtcNow;
                                return parseResult;
                            }
                        }
                    }
                }

                //next we look at the cached raw sql table
                if (skipCache == false)
                {

                    // Reads the cross reference written after an earlier full parse, which maps
                    // this raw-text hash to a statement hash for 15 minutes. It is read here but
                    // only consulted last, after the parameter and batch-insert lookups.
                    var outObject = MemoryCache.Default.Get("SqlParser-RawSql-" + md5Key);

                    //next see if our old key exists
                    if (incomingParams != null && incomingParams.Count > 0)
                    {
                        // Builds a key from the command plus its incoming parameter names in
                        // Order. For example, "usp_Foo" with parameters a (Order 1) and b (Order
                        // 2) becomes "EXEC usp_Foo @a, @b," and then "EXEC usp_Foo @a, @b" after
                        // the trailing comma is trimmed, before hashing.
                        var statementDisplayText = new StringBuilder();

                        if (!sql.Contains(" "))
                        {
                            statementDisplayText.Append("EXEC ");
                        }

                        statementDisplayText.Append(sql);

                        foreach (var param in incomingParams.OrderBy(x => x.Value.Order))
                        {
                            statementDisplayText.Append(" @" + param.Key + ",");
                        }

                        string md5KeyFast = statementDisplayText.ToString().TrimEnd(',').GetMD5Checksum();
                        SqlCacheItem cacheItem;
                        if (_Cache.TryGetValue(md5KeyFast, out cacheItem))
                        {
                            var parseResult = CreateParseResultFromCache(stopwatch, sqlStatementWork, collectCleanSql, md5KeyFast, parserVendor, cacheItem, CacheHitMode.RawSqlWithParams);
                            if (parseResult != null)
                            {
                                _Cache[md5KeyFast].Cached = DateTime.UtcNow;
                                return parseResult;
                            }
                        }
                    }

                    // Any stored INSERT prefix that this text starts with, compared
                    // case-insensitively, supplies a statement hash from an earlier parse of the
                    // same command with different rows.
                    if (sql.StartsWith("INSERT ", StringComparison.CurrentCultureIgnoreCase))
                    {
                        foreach (var item in _BatchInsertCommandCache)
                        {
                            if (sql.StartsWith(item.Key, StringComparison.CurrentCultureIgnoreCase))
                            {
                                SqlCacheItem cacheItem;
                                if (_Cache.TryGetValue(item.Value, out cacheItem))
                                {
                                    var parseResult = CreateParseResultFromCache(stopwatch, sqlStatementWork, collectCleanSql, item.Value, parserVendor, cacheItem, CacheHitMode.RawSqlInsertBatch);
                                    if (parseResult != null)
                                    {
                                        _Cache[item.Value].Cached = DateTime.UtcNow;
                                        return parseResult;
                                    }
                                }

                                // The search stops at the first matching prefix, whether or not
                                // its entry produced a result; a miss here falls through to the
                                // cross-reference lookup.
                                break;
                            }
                        }

                    }

                    // outObject holds the statement hash that an earlier full parse of identical
                    // raw text stored in MemoryCache.
                    if (outObject != null)
                    {
                        SqlCacheItem cacheItem;
                        if (_Cache.TryGetValue(outObject.ToString(), out cacheItem))
                        {
                            var parseResult = CreateParseResultFromCache(stopwatch, sqlStatementWork, collectCleanSql, outObject.ToString(), parserVendor, cacheItem, CacheHitMode.CrossReference);
                            if (parseResult != null)
                            {
                                _Cache[outObject.ToString()].Cached = DateTime.UtcNow;
                                return parseResult;
                            }
                        }
                    }
                }


                // The first parse for a vendor sets the static gFmtOpt formatting options before
                // creating its parser. These options shape the PrettySql and PrettyPrint output
                // that SetCleanSql uses, whichever vendor is active.
                if (!_Parsers.ContainsKey(parserVendor))
                {

                    //call this once before we start
                    gFmtOpt.case_keywords = TCaseOption.cfoUpperCase;
                    gFmtOpt.SelectItemInNewLine = false;
                    gFmtOpt.Select_Columnlist_Style = TAlignStyle.asNewLine;
                    gFmtOpt.Select_Columnlist_Comma = TLinefeedsCommaOption.lfAfterComma;
                    gFmtOpt.Select_FromclauseSpaceAfterComma = 1;
                    gFmtOpt.Select_ListitemSpaceAfterComma = 1;
                    gFmtOpt.Select_Orderby_Style = TAlignStyle.asNewLine;
                    gFmtOpt.WSAB_AfterCommaInExpr = true;

                    gFmtOpt.Update_Columnlist_Style = TAlignStyle.asNewLine;
                    gFmtOpt.Insert_Columnlist_Style = TAlignStyle.asNewLine;
                    gFmtOpt.Delete_Columnlist_Style = TAlignStyle.asNewLine;

                    gFmtOpt.Insert_Valuelist_Style = TAlignStyle.asNewLine;

                    gFmtOpt.SelectItemInNewLine = false;
                    gFmtOpt.AlignAliasInSelectList = true;
                    gFmtOpt.TreatDistinctAsVirtualColumn = false;

                    _Parsers[parserVendor] = new TGSqlParser(parserVendor);
                }

                // Captures the text from a leading INSERT up to the first VALUES keyword, across
                // line breaks, and is empty for anything else. It is taken before the DELAYED and
                // EXEC rewrites so that it matches the raw text of later batches.
                TGSqlParser sqlparser = _Parsers[parserVendor];
                string originalSqlCommand = Regex.Match(sql, @"^INSERT\s.*?\sVALUES\b", RegexOptions.IgnoreCase | RegexOptions.Singleline).Value;

                // MySQL "INSERT DELAYED" is reduced to a plain INSERT before parsing; the
                // batch-insert prefix captured above keeps the DELAYED wording.
                if (parserVendor == TDbVendor.DbVendorMysql)
                {
                    sql = sql.Replace("INSERT DELAYED ", "INSERT ", StringComparison.CurrentCultureIgnoreCase);
                }

                // Assigning SqlText and calling Parse replaces the shared parser's statement list
                // with the statements of this text.
                sqlparser.SqlText.Text = sql;
                sqlparser.Parse();

                //simulate old parser logic
                if (sqlparser.SqlStatements.Count() > 0 && sqlparser.SqlStatements.First().SqlStatementType == TSqlStatementType.sstUnknown
                    && parserVendor == TDbVendor.DbVendorMssql
                    && sql.IndexOf("select ", StringComparison.OrdinalIgnoreCase) == -1
                    && sql.IndexOf("update ", StringComparison.OrdinalIgnoreCase) == -1
                    && sql.IndexOf("delete ", StringComparison.OrdinalIgnoreCase) == -1
                    && sql.IndexOf("exec ", StringComparison.OrdinalIgnoreCase) == -1
                    )
                {
                    // MSSQL text the parser could not classify, and which contains none of the
                    // words select, update, delete or exec, is retried as "EXEC " plus the text.
                    // If it is then recognised as an execute, sql itself gains the prefix, so
                    // later hashes, the display and the cross reference all use it; for example,
                    // "usp_Foo 1, 2" becomes "EXEC usp_Foo 1, 2". Otherwise the original text is
                    // parsed again, so the statement list matches sql.
                    sqlparser.SqlText.Text = "EXEC " + sql;
                    sqlparser.Parse();

                    if (sqlparser.SqlStatements.Count() > 0 && sqlparser.SqlStatements.First().SqlStatementType == TSqlStatementType.sstMssqlExecute)
                    {
                        sql = "EXEC " + sql;
                        sqlparser.SqlStatements.First().SqlStatementType = TSqlStatementType.sstMssqlExecute;
                    }
                    else
                    {
                        sqlparser.SqlText.Text = sql;
                        sqlparser.Parse();
                    }
                }

                // Parse errors are only logged; processing continues with whatever statements the
                // parser produced.
                if (sqlparser.ErrorCount > 0)
                {
                    log.Fatal("Errors parsing SQL: " + sql + " " + sqlparser.ErrorMessages);
                }

                // A false result from ProcessStatements ends the call with null, before anything
                // is hashed, cached or uploaded.
                int sqlStatementCount = sqlparser.SqlStatements.Count();
                if (!ProcessStatements(sql, sqlparser.SqlStatements, sqlStatementCount, sqlStatementWork, parserVendor, true))
                {
                    return null;
                }

                //combine all the displays
                if (string.IsNullOrEmpty(sqlStatementWork.Statement.display))
                {
                    // When no statement-level display was set, the per-statement displays are
                    // joined with ", ". For example, ["SELECT A", "UPDATE B"] gives "SELECT A,
                    // UPDATE B".
                    sqlStatementWork.Statement.display = "";

                    foreach (string display in sqlStatementWork.Displays)
                    {
                        if (!string.IsNullOrEmpty(sqlStatementWork.Statement.display))
                        {
                            sqlStatementWork.Statement.display += ", ";
                        }

                        sqlStatementWork.Statement.display += display;
                    }
                }

                try
                {
                    // Hash of the final text, which may be EXEC-prefixed. It is the key for the
                    // MemoryCache cross reference and the fallback statement hash if the stripped
                    // text cannot be hashed.
                    string md5KeyFast = sql.GetMD5Checksum();

                    try
                    {
                        // The stripped SQL, with literals replaced by auto parameters, is
                        // preferred so that statements differing only in literal values share one
                        // hash; cleanSql is used only when no stripped text exists.
                        if (!string.IsNullOrEmpty(sqlStatementWork.Statement.strippedSql))
                        {
                            sqlStatementWork.Statement.hash = sqlStatementWork.Statement.strippedSql.GetMD5Checksum();
                        }
                        else if (!string.IsNullOrEmpty(sqlStatementWork.Statement.cleanSql))
                        {
                            sqlStatementWork.Statement.hash = sqlStatementWork.Statement.cleanSql.GetMD5Checksum();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                        sqlStatementWork.Statement.hash = md5KeyFast;
                    }


                    // The cross reference expires 15 minutes after it is set; identical raw text
                    // within that window is resolved through outObject without parsing.
                    if (!skipCache)
                    {
                        //cache the original requets so we don't need to parse parameter sqls
                        MemoryCache.Default.Set("SqlParser-RawSql-" + md5KeyFast,
                            sqlStatementWork.Statement.hash,
                            DateTimeOffset.UtcNow.AddMinutes(15), null);
                    }


                    //its possible we can find it here
                    if (!skipCache)
                    {
                        // A hit here means other raw text has already produced the same normalized
                        // statement, so the stored entry is reused.
                        SqlCacheItem cacheItem;
                        if (_Cache.TryGetValue(sqlStatementWork.Statement.hash, out cacheItem))
                        {
                            // An INSERT's text up to VALUES maps to this hash, so later batches of
                            // other row counts hit the batch-insert lookup above.
                            if (!String.IsNullOrEmpty(originalSqlCommand))
                            {
                                // This check is case-sensitive, unlike the regex that captured the
                                // prefix, so only prefixes written as upper-case INSERT are
                                // recorded for the batch-insert lookup.
                                if (originalSqlCommand.StartsWith("INSERT"))
                                {
                                    _BatchInsertCommandCache[originalSqlCommand] = sqlStatementWork.Statement.hash;
                                }
                            }

                            // AfterParsedCacheHit lets CreateParseResultFromCache copy the
                            // cleanSql that this parse has just built, instead of rebuilding it
                            // from cached text.
                            var parseResult = CreateParseResultFromCache(stopwatch, sqlStatementWork, collectCleanSql, sqlStatementWork.Statement.hash, parserVendor, cacheItem, CacheHitMode.AfterParsedCacheHit);
                            if (parseResult != null)
                            {
                                _Cache[sqlStatementWork.Statement.hash].Cached = DateTime.UtcNow;
                                return parseResult;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failures while hashing or probing the cache are logged as warnings, and
                    // processing continues to the store-and-upload path with whatever hash was
                    // set.
                    log.Warn(e);
                }

                //fallback to taking a substring
                if (string.IsNullOrEmpty(sqlStatementWork.Statement.display))
                {
                    // The fallback display is the statement type followed directly by the Left(50)
                    // slice of sql, with no separator between them and with CRLF pairs removed.
                    sqlStatementWork.Statement.display = (sqlStatementWork.Statement.type + sql.Left(50)).Replace("\r\n", "");
                }

                //MSSQL Execute Sproc -- clean it up for display
                if (sqlStatementWork.Statement.display.StartsWith("EXEC ", StringComparison.OrdinalIgnoreCase))
                {
                    // Drops the five characters of an "EXEC " prefix, matched without regard to
                    // case, so "EXEC usp_Foo" is displayed as "usp_Foo".
                    sqlStatementWork.Statement.display = sqlStatementWork.Statement.display.Substring(5);
                }

                //this is new -- we now go off the hash for caching
                if (!_Cache.ContainsKey(sqlStatementWork.Statement.hash))
                {
                    // Only hashes not yet in _Cache are stored. With skipCache nothing is stored,
                    // but the upload branch below still runs, so each such call repeats the
                    // device-cache check.
                    if (!skipCache)
                    {
                        //add it to the local cache
                        _Cache[sqlStatementWork.Statement.hash] = new SqlCacheItem
                        {
                            StrippedSql = sqlStatementWork.Statement.strippedSql,
                            IsMsSqlSproc = sqlStatementWork.IsMsSqlSproc,
                            ParsedOutParamsCount = (short)(sqlStatementWork.ParsedOutParams?.Count ?? 0),
                            Display = sqlStatementWork.Statement.display
                        };
                    }

                    // In prefix mode, or when uploads are skipped, nothing is written to the
                    // device query cache and nothing is queued for upload.
                    if (!ProfilerSettings.PrefixMode && !ProfilerSettings.SkipUploads)
                    {
                        //none of this should happen it prefix mode
                        //if someone does want full detail we need to disable prefix mode which upates a setting which forces a config refresh


                        //wipe out the sql text to minimize data usage 
                        //only needed for updates, otherwise we set the rawSql right away
                        if (!sqlStatementWork.CollectCompleteFormattedSql)
                        {
                            sqlStatementWork.Statement.rawSql = null;
                        }

                        //if we don't have a cached item we need to upload it and cache it
                        if (!DeviceDataController.SqlQueryCacheExists(sqlStatementWork.Statement.hash))
                        {
                            //ok lets upsert this bad boy
                            DeviceDataController.SqlQueryCacheUpsert(new SqlQueryCache
                            {
                                Display = sqlStatementWork.Statement.display,
                                Hash = sqlStatementWork.Statement.hash,
                                IsMsSqlSproc = sqlStatementWork.IsMsSqlSproc,
                                ParsedOutParams = (short)sqlStatementWork.ParsedOutParams.Count,
                                StrippedSql = sqlStatementWork.Statement.strippedSql,
                                LastUpdated = DateTime.UtcNow
                            });

                            //queue up the upload
                            var uploadSqlItem = sqlStatementWork.Statement.Clone();
                            // The uploaded copy carries the stripped text as its cleanSql, so
                            // queued statements contain auto parameter names rather than literal
                            // values.
                            uploadSqlItem.cleanSql = sqlStatementWork.Statement.strippedSql;
                            uploadSqlItem.strippedSql = null;

                            ProfilerSettings.SqlUploadQueue.Add(uploadSqlItem);
                        }
                    }

                }
                else
                {
                    // A known hash only has its timestamp refreshed; nothing is uploaded again.
                    _Cache[sqlStatementWork.Statement.hash].Cached = DateTime.UtcNow;
                }

                // A full parse returns CacheHitMode.None, along with the statement exactly as the
                // preceding steps left it.
                return new ParseResult(stopwatch, sqlStatementWork)
                {
                    SqlStatement = sqlStatementWork.Statement,
                    CacheHitMode = CacheHitMode.None
                };
            }
            catch (Exception ex)
            {
                // Any exception during parsing is logged with the SQL text and turned into a null
                // result, the same result that ignored commands produce.
                log.Error($"Error parsing sql {sql}", ex);

                return null;
            }
        }

        /// <summary>
        /// Builds a ParseResult from a cache entry, carrying only the hash and the display plus
        /// cleanSql where it can be produced. A null return tells ParseCore to try its next lookup
        /// or to parse in full.
        /// </summary>
        ParseResult CreateParseResultFromCache(Stopwatch stopwatch, SqlStatementWork workItem, bool collectCleanSql,
                string sqlHash, TDbVendor sqlVendor, SqlCacheItem cacheItem, CacheHitMode cacheHitMode)
        {
            //we have to do a bit more processing here
            //we have out params in our cleansql we dont have to set
            if (workItem.CollectCompleteFormattedSql && cacheItem.ParsedOutParamsCount > 0)
            {
                // The cache item stores only a count of auto parameters, not their values, so
                // readable SQL cannot be rebuilt from it; returning null forces a full parse that
                // collects those values again.
                return null;
            }

            ParseResult result = new ParseResult(stopwatch, workItem)
            {
                CacheHitMode = cacheHitMode
            };

            //only the hash is being used right now
            result.SqlStatement = new SqlStatement
            {
                hash = sqlHash,
                display = cacheItem.Display
            };

            // Copies the cached procedure flag into the caller's work item, which ParseCore passes
            // on to the ParseResult.
            workItem.IsMsSqlSproc = cacheItem.IsMsSqlSproc;

            if (collectCleanSql)
            {
                //if its a raw direct cache hit we already know the clean sql
                //that works for something like a reindex uspindex_Foo which gets called several times per minute
                if (cacheHitMode == CacheHitMode.AfterParsedCacheHit)
                {
                    // On an AfterParsedCacheHit the statement has just been fully parsed, so its cleanSql
                    // already exists.
                    result.SqlStatement.cleanSql = workItem.Statement.cleanSql;
                }
                else
                {
                    //otherwise we dont preprocess it
                    if (workItem.CollectCompleteFormattedSql)
                    {
                        //another cache hit
                        if ((workItem.IncomingParams?.Count ?? 0) > 0)
                        {

                            // The cached stripped SQL is reparsed and the incoming parameter
                            // values are filled in to rebuild readable SQL. With no parser for
                            // sqlVendor yet, null sends the caller on to the full parse.
                            TGSqlParser sqlparser;
                            if (!_Parsers.TryGetValue(sqlVendor, out sqlparser))
                            {
                                return null;
                            }

                            // This reparse replaces the shared parser's statement list.
                            // ApplySqlParams then writes values into the @name and ? tokens, and
                            // SetCleanSql appends each statement with skipDisplayLogic true, so it
                            // does not reparse again.
                            sqlparser.SqlText.Text = cacheItem.StrippedSql;
                            sqlparser.Parse();

                            foreach (var st in sqlparser.SqlStatements)
                            {
                                ApplySqlParams(st, workItem);
                                string newSql = st.PreparedSqlText;

                                //we know that the clean SQL has already been stripped of large params
                                SetCleanSql(cacheItem.StrippedSql, workItem, st, sqlVendor, newSql, true, cacheItem.IsMsSqlSproc);
                            }

                            // cleanSql is filled only when incoming parameters exist; other cache
                            // hits leave it unset even when collectCleanSql is true.
                            result.SqlStatement.cleanSql = workItem.Statement.cleanSql;
                        }
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// shared logic to set the clean SQl at the statement level
        /// </summary>
        static void SetCleanSql(string rawSql, SqlStatementWork workStatement, TCustomSqlStatement st,
            TDbVendor sqlVendor, string newSqlStatement, bool skipDisplayLogic, bool appendSqlParamsForSproc)
        {
            // Each call appends to any existing cleanSql, separated by CRLF, so multi-statement
            // text accumulates one statement at a time.
            SqlStatement statement = workStatement.Statement;

            if (!string.IsNullOrEmpty(statement.cleanSql))
            {
                statement.cleanSql += "\r\n";
            }


            //check for things that would cause us to crap out the pretty printer
            if (newSqlStatement?.Length > 10000)
            {
                //we dont add the pretty printer for ive got some sql that cause nulls
                statement.cleanSql += newSqlStatement;
            }
            else
            {
                // With skipDisplayLogic, or when complete formatting is not requested, the
                // statement's own PrettySql is used when rawSql is under 10000 characters, and
                // PreparedSqlText otherwise. A null rawSql makes the comparison false and selects
                // PreparedSqlText.
                if (skipDisplayLogic || workStatement.CollectCompleteFormattedSql == false)
                {
                    //this is slow -- we are trying to cut down on time

                    //if we are using prefix mode return the raw sql
                    if (rawSql?.Length < 10000)
                    {
                        statement.cleanSql += st.PrettySql.Trim();
                    }
                    else
                    {
                        //skip the newlines etc
                        statement.cleanSql += st.PreparedSqlText.Trim();
                    }
                }
                else
                {
                    // Full formatting reparses newSqlStatement on the shared vendor parser and
                    // pretty prints it, which replaces that parser's current text and statement
                    // list.
                    TGSqlParser sqlparser = _Parsers[sqlVendor];

                    sqlparser.SqlText.Text = newSqlStatement;
                    sqlparser.Parse();

                    sqlparser.PrettyPrint();

                    //this check is a bit redundant, but if in doubt throw it in
                    if (sqlparser.FormattedSqlText.Text.Length > 0)
                    {
                        statement.cleanSql += sqlparser.FormattedSqlText.Text.Trim();
                    }

                }

                //we might have included sqlParams but sometimes the sproc calls those out explicitly
                //sadly scanning the params sql is the least deterministic way to figure it out
                if (appendSqlParamsForSproc && workStatement.CollectCompleteFormattedSql && workStatement != null && workStatement.IncomingParams?.Count > 0)
                {
                    //newSqlStatement might contain a select, might be a sproc
                    if ((workStatement.IncomingParams?.Count ?? 0) > 0)
                    {
                        // Incoming parameters whose name does not already appear in the text are
                        // appended in Order on a new indented line. For example, "EXEC usp_Foo"
                        // with a=5 and b=x becomes "EXEC usp_Foo\r\n     @a = 5, @b = 'x'" after
                        // trailing separators are trimmed. The check is a plain, case-sensitive
                        // substring match.
                        statement.cleanSql += "\r\n     ";
                    }

                    foreach (var kvp in workStatement.IncomingParams.OrderBy(x => x.Value.Order))
                    {
                        //we might already have declared the sql param in the sproc itself
                        if (!statement.cleanSql.Contains(kvp.Value.Name))
                        {
                            statement.cleanSql = statement.cleanSql + GetSprocParameterDisplayText(kvp.Value.Name, kvp.Value.Value) + ", ";
                        }
                    }

                    statement.cleanSql = statement.cleanSql.TrimEnd(' ', ',', '\r', '\n');
                }

            }
        }


        /// <summary>
        /// parses where clause and recurses into sub expressions
        /// </summary>
        static void ProcessWhere(TLzCustomExpression whereclause, SqlStatementWork workStatement, TDbVendor sqlVendor)
        {
            // Each flattened IN expression is collapsed first, and then the whole where clause is
            // cleaned. The order matters: CleanTokens skips blanked tokens and tokens whose text
            // starts with "@", so the single IN parameter is not replaced a second time.
            if (whereclause.flatexprs != null)
            {
                foreach (var item in whereclause.flatexprs)
                {
                    //this removes "in(params)" and replaces it with parameter in list
                    if (item is TLzCustomExpression)
                    {
                        TLzCustomExpression lzItem = item as TLzCustomExpression;

                        // The IN expression's span runs from its start token to its end token in
                        // the shared token list.
                        if (lzItem.oper == TLzOpType.totIn)
                        {
                            RemoveInStatement(sqlVendor, workStatement, lzItem.StartToken.Container, lzItem.StartToken.posinlist, lzItem.EndToken.posinlist);
                        }
                    }
                }



            }

            CleanTokens(sqlVendor, workStatement, whereclause);
        }

        /// <summary>
        /// Sets the actuals parameter values on the sql statement
        /// </summary>
        static public void ApplySqlParams(TCustomSqlStatement statement, SqlStatementWork workItem)
        {
            // The token list containing the statement's first token is walked from its first token
            // to its last, and matching tokens are rewritten in place.
            TSourceTokenList tList = statement?.FirstToken?.Container;

            if (tList == null)
            {
                return;
            }

            // Counts "?" placeholders in order, starting at 1; for example, the third "?" is
            // looked up under the incoming key "3".
            int globalIndex = 0;

            foreach (TSourceToken token in tList)
            {

                // Together with the next check, this retypes any token whose text starts with "@"
                // as a variable marker, whatever type the parser gave it.
                if (token.TokenType == TTokenType.ttasciinumber && token?.AsText?.StartsWith("@") == true)
                {
                    token.TokenType = TTokenType.tttempsqlvariablemarker;
                }

                if (token.TokenType != TTokenType.tttempsqlvariablemarker && token?.AsText?.StartsWith("@") == true)
                {
                    token.TokenType = TTokenType.tttempsqlvariablemarker;
                }

                if (token.TokenType == TTokenType.tttempsqlvariablemarker)
                {
                    //do we care what the values are from the statement?
                    //getting rid of any pretty printer logic that falls over -- it might have thrown an exception before and thus would have scanned one by one
                    //but its cool cause tokens aren't objects, theyre primitive

                    string paramName = token?.AsText.TrimStart('@');
                    string paramKey = paramName.ToLower();
                    if (workItem.IncomingParams?.ContainsKey(paramKey) ?? false)
                    {
                        token.AsText = GetParameterDisplayText(paramName, workItem.IncomingParams[paramKey].Value, true);
                    }
                    else if (workItem.ParsedOutParams?.ContainsKey(paramKey) ?? false)
                    {
                        token.AsText = GetParameterDisplayText(paramName, workItem.ParsedOutParams[paramKey].Value, false);
                    }
                }

                if (token.TokenType == TTokenType.ttquestionmark && token?.AsText?.Equals("?") == true)
                {
                    globalIndex++;

                    string indexText = globalIndex.ToString();

                    if (workItem.IncomingParams?.ContainsKey(indexText) ?? false)
                    {
                        // Positional values are written without any name comment.
                        token.AsText = GetParameterDisplayText(indexText, workItem.IncomingParams[indexText].Value, false);
                    }
                }
            }
        }

        public static string GetSprocParameterDisplayText(string paramName, string value)
        {
            bool addQuotes = true;
            if (value == null)
            {
                addQuotes = true;
                value = "?";
            }
            else if (value.Equals("System.DBNull", StringComparison.CurrentCultureIgnoreCase))
            {
                addQuotes = false;
                value = "NULL";
            }
            else if (value.StartsWith("DTT:"))
            {
                long binaryDate;
                if (Int64.TryParse(value.Substring(4), out binaryDate))
                {
                    value = DateTime.FromBinary(binaryDate).ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
                else
                {
                    log.Error(string.Format("Error converting {0} to a date", value));
                    value = "Error parsing date";
                }
            }
            else if (value.StartsWith("DTOT:"))
            {
                long binaryDate;
                if (Int64.TryParse(value.Substring(5), out binaryDate))
                {
                    value = new System.DateTimeOffset(binaryDate, TimeSpan.Zero).ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
                else
                {
                    log.Error(string.Format("Error converting {0} to a date", value));
                    value = "Error parsing date";
                }
            }
            else if (value.Equals("true", StringComparison.CurrentCultureIgnoreCase) || value.Equals("false", StringComparison.CurrentCultureIgnoreCase))
            {
                addQuotes = false;
            }
            else
            {
                double number;
                if (Double.TryParse(value, out number))
                {
                    addQuotes = false;
                }
            }

            if (addQuotes)
            {
                value = "'" + value + "'";
            }

            return string.Format("@{0} = {1}", paramName.TrimStart('@'), value);
        }

        public static string GetParameterDisplayText(string paramName, string value, bool includeParamName)
        {
            bool addQuotes = true;
            if (value == null)
            {
                return "@" + paramName?.TrimStart('@');
            }
            else if (value.Equals("System.DBNull", StringComparison.CurrentCultureIgnoreCase))
            {
                addQuotes = false;
                value = "NULL";
            }
            else if (value.StartsWith("DTT:"))
            {
                long binaryDate;
                if (Int64.TryParse(value.Substring(4), out binaryDate))
                {
                    value = DateTime.FromBinary(binaryDate).ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
                else
                {
                    log.Error(string.Format("Error converting {0} to a date", value));
                    value = "Error parsing date";
                }
            }
            else if (value.StartsWith("DTOT:"))
            {
                long binaryDate;
                if (Int64.TryParse(value.Substring(5), out binaryDate))
                {
                    value = new System.DateTimeOffset(binaryDate, TimeSpan.Zero).ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
                else
                {
                    log.Error(string.Format("Error converting {0} to a date", value));
                    value = "Error parsing date";
                }
            }
            else if (value.Equals("true", StringComparison.CurrentCultureIgnoreCase) || value.Equals("false", StringComparison.CurrentCultureIgnoreCase))
            {
                addQuotes = false;
            }
            else if (value.Equals("System.DBBooleanTrue", StringComparison.CurrentCultureIgnoreCase))
            {
                value = "true";
                addQuotes = false;
            }
            else if (value.Equals("System.DBBooleanFalse", StringComparison.CurrentCultureIgnoreCase))
            {
                value = "false";
                addQuotes = false;
            }
            else
            {
                double number;
                if (Double.TryParse(value, out number))
                {
                    addQuotes = false;
                }
            }

            if (addQuotes)
            {
                value = "'" + value + "'";
            }

            if (includeParamName)
            {
                return string.Format("{0} /* @{1} */", value, paramName.TrimStart('@'));
            }
            else
            {
                return value;
            }
        }


        /// <summary>
        /// Takes the text captured by the "from" group of _SelectRegex, or of _SelectRegex2 if the
        /// first fails, rebuilds it as "SELECT * FROM ..." and parses that with a throwaway generic
        /// parser disposed afterwards, leaving _Parsers untouched. Only a select result is passed
        /// on to EvalSelectStatement.
        /// </summary>
        public static void ProcessSelectWithRegex(string sql, SqlStatementWork workStatement)
        {
            string innerSql = null;

            Match match = _SelectRegex.Match(sql);

            //simple select with dont support subqueries
            if (match.Success && match.Groups["from"].Success)
            {
                innerSql = match.Groups["from"].Value;
            }
            else
            {
                Match match2 = _SelectRegex2.Match(sql);
                if (match2.Success && match2.Groups["from"].Success)
                {
                    innerSql = match2.Groups["from"].Value;
                }
            }

            if (!string.IsNullOrEmpty(innerSql))
            {
                string newSql = "SELECT * FROM " + innerSql;
                using (var sqlParser = new TGSqlParser(TDbVendor.DbVendorGeneric))
                {
                    sqlParser.SqlText.Text = newSql;
                    sqlParser.Parse();

                    if (sqlParser.SqlStatements.Count() > 0)
                    {
                        TCustomSqlStatement statement = sqlParser.SqlStatements.First();
                        if (statement.SqlStatementType == TSqlStatementType.sstselect && statement is TSelectSqlStatement)
                        {
                            EvalSelectStatement(statement as TSelectSqlStatement, workStatement);
                        }
                    }

                }
            }

        }


        /// <summary>
        /// Derives the display from the first FROM table. With no tables,
        /// FigureOutFunkySelectStatement is used. A derived table is handled by recursing into its
        /// select subquery, using FigureOutFunkySelectStatement on the outer select if the display
        /// is still null. Otherwise SetDisplayFromTables receives all the tables. For example,
        /// "select x from (select a from T) s" takes its display from T.
        /// </summary>
        static void EvalSelectStatement(TSelectSqlStatement select, SqlStatementWork workStatement)
        {
            SqlStatement statement = workStatement.Statement;

            //from clauses
            if (select.Tables.Count() == 0)
            {
                //select top 1 something into something

                //no need to check this cause idgaf
                //subqueries in select list
                //which doesn't have a from and starts with select
                FigureOutFunkySelectStatement(select, workStatement);
            }
            else
            {
                TLzTable table = select.Tables.First();

                if (table.TableType == TLzTableType.tlzttableExpr)
                {
                    //we could have a subquery in a select
                    //select foo from (select bar from something where baz=1)
                    //select se.RankName,ser.EvaluationPeriod  FROM (SELECT RankName FROM ScoreRanks) se INNER JOIN ScoreEvaluationPeriodLangs ser on 1 = 1
                    TCustomSqlStatement subquery = table.SubQuery;

                    if (subquery is TSelectSqlStatement)
                    {
                        EvalSelectStatement(subquery as TSelectSqlStatement, workStatement);

                        //still didn't get it, take more liberties
                        if (statement.display == null)
                        {
                            FigureOutFunkySelectStatement(select, workStatement);
                        }
                    }
                }
                else
                {
                    //no more subqueries, pass it along
                    SetDisplayFromTables(workStatement, select.Tables);
                }
            }
        }

        /// <summary>
        /// shared logic to grab the display from the tables and join tables
        /// </summary>
        static void SetDisplayFromTables(SqlStatementWork workStatement, TLzTableList tables)
        {
            // The display is the statement type followed by at most three table names. It ends
            // with ", ..." once three are present, or when adding the next name plus seven
            // characters would pass 100 characters. For example, SELECT over [Orders], B, C, D
            // gives "SELECT Orders, B, C, ...".
            SqlStatement statement = workStatement.Statement;
            int tableMaxCounter = 0;

            statement.display = statement.type;

            foreach (TLzTable table in tables)
            {
                string tableName = null;

                // For a derived table whose own first table is a plain table, that inner table's
                // name is shown in place of the outer name.
                if (table.SubQuery != null && table.SubQuery is TSelectSqlStatement)
                {
                    TSelectSqlStatement selectSubQuery = table.SubQuery as TSelectSqlStatement;

                    if (selectSubQuery.Tables.Count() > 0)
                    {
                        TLzTable subQueryTable = selectSubQuery.Tables.First();

                        //from (select foo from bar) x
                        //vs select x.x from (select foo from bar) x
                        if (subQueryTable.SubQuery == null)
                        {
                            tableName = subQueryTable.TableName;
                        }
                    }
                }

                if (tableName == null)
                {
                    tableName = table.TableName;
                }

                //we have join tables that we do not need, they usually include subqueries
                //and they spit out a lot of sql
                if (table.OwnerJoin?.StartToken != null)
                {
                    //we will remove everything after the where clause for each
                    TSourceToken startToken = table.OwnerJoin.StartToken;
                    // Every token from the join's start to the end of the whole token list is
                    // cleaned with MSSQL formatting. Cleaning the same range again for a later
                    // joined table is harmless, because replaced tokens start with "@" and are
                    // skipped.
                    TSourceTokenList tList = startToken.Container;
                    CleanTokens(TDbVendor.DbVendorMssql, workStatement, tList, startToken.posinlist, startToken.Container.Count() - 1);
                }

                // Square brackets are removed, so "[dbo].[Orders]" becomes "dbo.Orders"; the name
                // is then capped by Left(50) when appended.
                tableName = tableName.Replace("[", "").Replace("]", "");

                //clean the tokens start with the first 3 tables (there's no point really to sending all of em in an update etc)
                if (tableMaxCounter >= 3 || statement.display.Length + tableName.Length + 7 > 100)
                {
                    statement.display += ", ...";
                    break;
                }
                else if (tableMaxCounter > 0)
                {
                    statement.display += ", ";
                }
                else
                {
                    statement.display += " ";
                }

                statement.display += tableName.Left(50);
                tableMaxCounter++;
            }
        }

        /// <summary>
        /// must be sproc?
        /// </summary>
        static void CleanTokensMSSqlSproc(TDbVendor vendor, SqlStatementWork workStatement, TLz_List parameters)
        {
            // With a parameter list, every token from its start to the end of the whole token list
            // is cleaned; a null list changes nothing.
            if (parameters != null)
            {
                TSourceToken start = parameters.StartToken;
                TSourceTokenList tList = start.Container;

                CleanTokens(vendor, workStatement, tList, start.posinlist, start.Container.Count() - 1);
            }
        }

        static void CleanTokens(TDbVendor vendor, SqlStatementWork workStatement, TLzCustomExpression whereclause)
        {
            // A null clause changes nothing; otherwise the inclusive range between the
            // expression's start and end token positions is cleaned.
            if (whereclause == null)
            {
                return;
            }

            TSourceToken start = whereclause.StartToken;
            TSourceToken end = whereclause.EndToken;
            TSourceTokenList tList = start.Container;

            //in case they use brackets for the where or something
            //handle situations
            /*
             PRINT N'Update [dbo].[Setting]';
            WHERE [Name] = 'something'

            DECLARE @object_name SYSNAME
                , @object_id INT

            WHERE SCHEMA_NAME(o.[schema_id]) + '.' + o.[name] LIKE ISNULL(@SchemaName, '%') + '.'
            */
            CleanTokens(vendor, workStatement, tList, start.posinlist, end.posinlist);
        }

        /// <summary>
        /// replaces values with question marks from offset till the end of the list
        /// </summary>
        static void CleanTokens(TDbVendor vendor, SqlStatementWork workStatement, TSourceTokenList tokenList,
            int startTokenIndex, int endTokenIndex)
        {
            // Holds the previous non-blank token's original text, so "= NULL" is parameterized as
            // System.DBNull while "IS NULL" is kept. Each replaced literal is recorded with Order
            // int.MaxValue, so it sorts after incoming parameters.
            string lastToken = null;

            for (int i = startTokenIndex; i <= endTokenIndex; i++)
            {
                // A missing token or a blank one, such as whitespace, is skipped and does not
                // update lastToken.
                string tokenText = tokenList.get_SourceTokens(i)?.AsText;

                if (string.IsNullOrWhiteSpace(tokenText))
                {
                    continue;
                }

                if (tokenText.Equals("null", StringComparison.CurrentCultureIgnoreCase) && lastToken == "=")
                {
                    TSourceToken token = tokenList.get_SourceTokens(i);
                    token.AsText = GetVendorFormattedSqlParam(string.Format(AUTO_PARAM_FORMAT, workStatement.paramsIndex++), vendor);
                    workStatement.ParsedOutParams[tokenList.get_SourceTokens(i).AsText.TrimStart('@').ToLower()] = new SqlParam
                    {
                        Value = "System.DBNull",
                        Order = int.MaxValue,
                        Name = tokenList.get_SourceTokens(i).AsText.TrimStart('@')
                    };
                }
                else if (tokenText.Equals("true", StringComparison.CurrentCultureIgnoreCase) || tokenText.Equals("false", StringComparison.CurrentCultureIgnoreCase))
                {
                    TSourceToken token = tokenList.get_SourceTokens(i);
                    token.AsText = GetVendorFormattedSqlParam(string.Format(AUTO_PARAM_FORMAT, workStatement.paramsIndex++), vendor);
                    workStatement.ParsedOutParams[tokenList.get_SourceTokens(i).AsText.TrimStart('@').ToLower()] = new SqlParam
                    {
                        Value = tokenText,
                        Order = int.MaxValue,
                        Name = tokenList.get_SourceTokens(i).AsText.TrimStart('@')
                    };
                }
                else if (tokenList.get_SourceTokens(i).TokenType == TTokenType.ttasciinumber)
                {
                    //is the value part of a sql param already, then skip it
                    if (tokenText.StartsWith("@"))
                    {
                        // Tokens already holding a parameter name, including ones replaced by an
                        // earlier pass, are left as they are.
                        continue;
                    }

                    TSourceToken token = tokenList.get_SourceTokens(i);
                    token.AsText = GetVendorFormattedSqlParam(string.Format(AUTO_PARAM_FORMAT, workStatement.paramsIndex++), vendor);
                    workStatement.ParsedOutParams[tokenList.get_SourceTokens(i).AsText.TrimStart('@').ToLower()] = new SqlParam
                    {
                        Value = tokenText,
                        Order = int.MaxValue,
                        Name = tokenList.get_SourceTokens(i).AsText.TrimStart('@')
                    };
                }
                //dont replace the string because it mangles the quotes 'replacement'
                else if (tokenList.get_SourceTokens(i).TokenType == TTokenType.ttsqstring)
                {
                    //is the value part of a sql param already, then skip it
                    if (tokenText.StartsWith("@"))
                    {
                        continue;
                    }
                    TSourceToken token = tokenList.get_SourceTokens(i);
                    token.AsText = GetVendorFormattedSqlParam(string.Format(AUTO_PARAM_FORMAT, workStatement.paramsIndex++), vendor);

                    //stip the quotes off
                    //IN ('foo','bar') -- this can appear in the where clause, but just grab the string literals
                    if (tokenText.StartsWith("N'"))
                    {
                        // Only the N prefix and the outer quotes are removed from the stored
                        // value; for example, N'O''Brien' is stored as O''Brien, with the doubled
                        // quote kept.
                        tokenText = tokenText.Substring(2);
                    }
                    else if (tokenText.StartsWith("'"))
                    {
                        tokenText = tokenText.Substring(1);
                    }

                    if (tokenText.EndsWith("'"))
                    {
                        tokenText = tokenText.Substring(0, tokenText.Length - 1);
                    }

                    workStatement.ParsedOutParams[tokenList.get_SourceTokens(i).AsText.TrimStart('@').ToLower()] = new SqlParam
                    {
                        Value = tokenText,
                        Order = int.MaxValue,
                        Name = tokenList.get_SourceTokens(i).AsText.TrimStart('@')
                    };
                }
                else if (tokenList.get_SourceTokens(i).TokenType == TTokenType.tttempsqlvariablemarker)
                {
                    // Existing variable markers are only counted, not replaced.
                    workStatement.foundParams += 1;
                }

                //set all because we need it for the next iteration
                lastToken = tokenText;
            }
        }


        /// <summary>
        /// Replaces in parameters
        /// </summary>
        static void RemoveInStatement(TDbVendor vendor, SqlStatementWork workStatement, TSourceTokenList tokenList, int startTokenIndex, int endTokenIndex)
        {
            // After the IN keyword, the first literal (a number, true, false or a string) becomes
            // one "_in_list" auto parameter. Later literals are blanked, and once that first
            // replacement is made, comma and single-space tokens are blanked too. Parentheses, the
            // IN keyword, @parameters and tokens before IN are left unchanged, so "IN (1, 2, 3)"
            // collapses to "IN (" followed by one parameter and ")".
            bool inFound = false;
            bool inFirstParam = false;
            bool fixGrammer = false;

            int inParamCount = 0;

            for (int i = startTokenIndex; i <= endTokenIndex; i++)
            {

                string tokenText = tokenList.get_SourceTokens(i)?.AsText;

                if (string.IsNullOrEmpty(tokenText))
                {
                    continue;
                }

                if (tokenText == "(" || tokenText == ")")
                {
                    continue;
                }

                if (tokenText.Equals("IN", StringComparison.CurrentCultureIgnoreCase))
                {
                    inFound = true;
                    continue;
                }

                //we want an accurate count of in parameters for a potential logging domain
                if (tokenText.StartsWith("@"))
                {
                    continue;
                }

                if (inFound)
                {
                    // Blanking separators after the first value keeps the collapsed list
                    // grammatical, and the list text is the same whatever its length.
                    if (fixGrammer && tokenText == ",")
                    {
                        tokenList.get_SourceTokens(i).AsText = "";
                    }

                    if (fixGrammer && tokenText == " ")
                    {
                        tokenList.get_SourceTokens(i).AsText = "";
                    }

                    //follow the same logic as tokencleaner
                    //only numbers and strings go into the IN section
                    if (!tokenText.Equals("true", StringComparison.CurrentCultureIgnoreCase)
                        && !tokenText.Equals("false", StringComparison.CurrentCultureIgnoreCase)
                        && tokenList.get_SourceTokens(i).TokenType != TTokenType.ttasciinumber)
                    {
                        //piggy back off the standard logic
                        if (tokenList.get_SourceTokens(i).TokenType != TTokenType.ttsqstring)
                        {
                            // Non-literal tokens such as column names or function calls are left
                            // unchanged and are not counted as IN values.
                            continue;
                        }

                        if (tokenText.StartsWith("N'"))
                        {
                            tokenText = tokenText.Substring(2);
                        }
                        else if (tokenText.StartsWith("'"))
                        {
                            tokenText = tokenText.Substring(1);
                        }

                        if (tokenText.EndsWith("'"))
                        {
                            tokenText = tokenText.Substring(0, tokenText.Length - 1);
                        }
                    }

                    //put an automatic parameter in, once its inserted the params are massively simplified
                    if (!inFirstParam)
                    {
                        // Only the first value is stored in ParsedOutParams, so a later
                        // ApplySqlParams writes that single value in place of the whole list.
                        tokenList.get_SourceTokens(i).AsText = GetVendorFormattedSqlParam(string.Format(AUTO_PARAM_FORMAT + "_in_list", workStatement.paramsIndex++), vendor);

                        //In params are collected outside of the standard logic, so we need to add them here too
                        workStatement.ParsedOutParams[tokenList.get_SourceTokens(i).AsText.TrimStart('@').ToLower()]
                            = new SqlParam
                            {
                                Value = tokenText,
                                Order = int.MaxValue,
                                Name = tokenList.get_SourceTokens(i).AsText.TrimStart('@')
                            };

                        //massively simplifies the statement
                        inFirstParam = true;
                        fixGrammer = true;
                    }
                    else
                    {
                        tokenList.get_SourceTokens(i).AsText = "";
                        fixGrammer = true;
                    }

                    inParamCount++;
                }
            }

            // A single list with six or more literal values flips the static flag for the rest of
            // the process, turning on the regex pre-collapse in ParseCore for every later
            // statement.
            if (!_PreparseOutINStatements && inParamCount > 5)
            {
                _PreparseOutINStatements = true;
            }
        }

        public static string GetVendorFormattedSqlParam(string paramName, TDbVendor vendor)
        {
            //default to @

            const string prefix = "@";

            //for the auto format it already comes through with @
            if (paramName.StartsWith(prefix))
            {
                return paramName;
            }

            //otherwise its user formatted e.g. 0 instead of foo
            return prefix + paramName;
        }
    }
}
