// Stand-in for gudusoft.gsqlparser, a commercial SQL parser that no package registry serves.
// It holds only the members PrileRix.Windows.GuduSqlParser calls, and it is no SQL grammar: a
// small tokenizer, statements split at ';', the type from a statement's first word, the FROM
// tables, WHERE range and IN lists of a statement, an EXEC's procedure and parameters, the
// prepared text from the tokens' current text and a plain pretty print (keyword case and a line
// break before each clause; the other gFmtOpt options are kept but not used).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace gudusoft.gsqlparser
{
    public enum TDbVendor { DbVendorGeneric, DbVendorMssql, DbVendorMysql, DbVendorOracle }
    public enum TSqlStatementType { sstUnknown, sstselect, sstinsert, sstupdate, sstdelete, sstMssqlExecute }
    public enum TTokenType { ttwhitespace, ttcomment, ttidentifier, ttsymbol, ttasciinumber, ttsqstring, tttempsqlvariablemarker, ttquestionmark }
    public enum TLzOpType { totUnknown, totIn }
    public enum TLzTableType { tlzttable, tlzttableExpr }
    public enum TCaseOption { cfoNoChange, cfoUpperCase }
    public enum TAlignStyle { asNewLine }
    public enum TLinefeedsCommaOption { lfAfterComma }

    public class TSourceToken
    {
        public TSourceTokenList Container;
        public int posinlist;
        public string AsText { get; set; }
        public TTokenType TokenType { get; set; }
        internal int Depth;

        internal bool Is(string word) => TokenType == TTokenType.ttidentifier && string.Equals(AsText, word, StringComparison.OrdinalIgnoreCase);
    }

    public class TSourceTokenList : List<TSourceToken>
    {
        public TSourceToken get_SourceTokens(int index) => index >= 0 && index < Count ? this[index] : null;
    }

    public class TLz_List
    {
        public TSourceToken StartToken;
    }

    public class TLzCustomExpression
    {
        public TLzOpType oper;
        public TSourceToken StartToken, EndToken;
        /// <summary>The IN (value list) predicates inside the expression, at any depth.</summary>
        public List<TLzCustomExpression> flatexprs = new List<TLzCustomExpression>();
    }

    public class TLzTable
    {
        public TLzTableType TableType;
        public TCustomSqlStatement SubQuery;
        public string TableName = "";
        /// <summary>The FROM item (a table and the tables joined to it) the table stands in.</summary>
        public TLz_List OwnerJoin;
    }

    public class TLzTableList : List<TLzTable> { }

    public class TCustomSqlStatement
    {
        public TSqlStatementType SqlStatementType { get; set; }
        public TSourceToken FirstToken, LastToken;
        /// <summary>SELECT: the FROM tables; INSERT, UPDATE, DELETE: the target.</summary>
        public TLzTableList Tables = new TLzTableList();
        public TLzCustomExpression WhereClause;

        public string PreparedSqlText => string.Concat(Range().Select(x => x.AsText));

        public string PrettySql
        {
            get
            {
                var sb = new StringBuilder();
                bool space = false;
                foreach (var token in Range())
                {
                    string text = token.AsText;
                    if (string.IsNullOrEmpty(text))
                    {
                        continue;
                    }
                    if (token.TokenType == TTokenType.ttwhitespace)
                    {
                        space = true;
                        continue;
                    }
                    bool keyword = token.TokenType == TTokenType.ttidentifier && TGSqlParser.Keywords.Contains(text);
                    if (keyword && Units.lzbasetype.gFmtOpt.case_keywords == TCaseOption.cfoUpperCase)
                    {
                        text = text.ToUpperInvariant();
                    }
                    if (sb.Length > 0 && keyword && token.Depth == FirstToken.Depth && TGSqlParser.ClauseStarts.Contains(text))
                    {
                        sb.Append("\r\n");
                    }
                    else if (space && sb.Length > 0)
                    {
                        sb.Append(' ');
                    }
                    sb.Append(text);
                    space = false;
                }
                return sb.ToString();
            }
        }

        IEnumerable<TSourceToken> Range() => FirstToken.Container.Skip(FirstToken.posinlist).Take(LastToken.posinlist - FirstToken.posinlist + 1);
    }

    public class TSelectSqlStatement : TCustomSqlStatement
    {
        /// <summary>The SELECTs in parentheses directly inside this one (select list, FROM, WHERE).</summary>
        public List<TSelectSqlStatement> SubQueries = new List<TSelectSqlStatement>();
    }

    public class TMssqlExecute : TCustomSqlStatement
    {
        public string ModuleName;
        /// <summary>From the first token after the procedure name; null when there is none.</summary>
        public TLz_List Parameters;
    }

    public class TSqlText
    {
        public string Text { get; set; } = "";
    }

    public class TGSqlParser : IDisposable
    {
        /// <summary>
        /// Only these words count as keywords for upper-casing and for refusing a word as an alias
        /// or procedure name; the real parser knows the vendor's full set of reserved words.
        /// </summary>
        internal static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "IS", "NULL", "AS", "ON", "JOIN", "INNER", "LEFT", "RIGHT",
            "FULL", "OUTER", "CROSS", "APPLY", "GROUP", "BY", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "ALL",
            "DISTINCT", "TOP", "LIMIT", "OFFSET", "FETCH", "FOR", "OPTION", "INSERT", "INTO", "VALUES", "UPDATE", "SET",
            "DELETE", "EXEC", "EXECUTE", "CREATE", "ALTER", "DROP", "TABLE", "DECLARE", "BEGIN", "END", "IF", "ELSE",
            "WHILE", "PRINT", "USE", "TRUNCATE", "MERGE", "WITH", "RETURN", "COMMIT", "ROLLBACK", "CASE", "WHEN", "THEN",
            "LIKE", "BETWEEN", "EXISTS", "ASC", "DESC"
        };

        /// <summary>Words that end the clause before them (at the statement's own depth).</summary>
        static readonly HashSet<string> Clauses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FROM", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "LIMIT", "OFFSET", "FETCH", "FOR",
            "OPTION", "INTO", "VALUES", "SET"
        };

        internal static readonly HashSet<string> ClauseStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FROM", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "LIMIT", "VALUES", "SET"
        };

        readonly TDbVendor vendor;
        TSourceTokenList tokens = new TSourceTokenList();
        List<string> errors = new List<string>();

        public TGSqlParser(TDbVendor vendor)
        {
            // The vendor is consulted only for EXEC; quoting, tokenizing and splitting are the
            // same for every vendor, whereas the real parser reads each vendor's own dialect.
            this.vendor = vendor;
        }

        public TSqlText SqlText { get; } = new TSqlText();
        public TSqlText FormattedSqlText { get; } = new TSqlText();
        public List<TCustomSqlStatement> SqlStatements { get; private set; } = new List<TCustomSqlStatement>();
        public int ErrorCount => errors.Count;
        public string ErrorMessages => string.Join("\r\n", errors);

        public int Parse()
        {
            errors = new List<string>();
            SqlStatements = new List<TCustomSqlStatement>();
            tokens = Tokenize(SqlText.Text ?? "");

            int start = -1;
            for (int i = 0; i <= tokens.Count; i++)
            {
                // Statements end only at a ';' outside parentheses, so two T-SQL statements with
                // no ';' between them come back as one statement, where the real parser would give
                // two.
                if (i == tokens.Count || (tokens[i].Depth == 0 && tokens[i].AsText == ";"))
                {
                    if (start >= 0)
                    {
                        int end = i - 1;
                        while (tokens[end].TokenType == TTokenType.ttwhitespace)
                        {
                            end--;
                        }
                        SqlStatements.Add(ParseStatement(start, end));
                    }
                    start = -1;
                }
                else if (start < 0 && Significant(i))
                {
                    start = i;
                }
            }
            // Errors come only from unterminated comments or quoted text, unbalanced parentheses
            // and an EXEC without a procedure name; other syntax errors go unreported, unlike the
            // real parser, which reports them.
            return ErrorCount;
        }

        public void PrettyPrint()
        {
            FormattedSqlText.Text = string.Join("\r\n", SqlStatements.Select(x => x.PrettySql));
        }

        public void Dispose()
        {
            tokens = new TSourceTokenList();
            SqlStatements = new List<TCustomSqlStatement>();
        }

        TSourceTokenList Tokenize(string s)
        {
            var list = new TSourceTokenList();
            int depth = 0;
            for (int i = 0; i < s.Length;)
            {
                char c = s[i];
                int j = i + 1;
                var type = TTokenType.ttsymbol;
                if (char.IsWhiteSpace(c))
                {
                    while (j < s.Length && char.IsWhiteSpace(s[j])) j++;
                    type = TTokenType.ttwhitespace;
                }
                else if (c == '-' && j < s.Length && s[j] == '-')
                {
                    j = s.IndexOf('\n', i);
                    j = j < 0 ? s.Length : j;
                    type = TTokenType.ttcomment;
                }
                else if (c == '/' && j < s.Length && s[j] == '*')
                {
                    j = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    j = j < 0 ? Error("unterminated comment", s.Length) : j + 2;
                    type = TTokenType.ttcomment;
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && j < s.Length && s[j] == '\''))
                {
                    j = Quoted(s, s.IndexOf('\'', i), '\'');
                    type = TTokenType.ttsqstring;
                }
                else if (c == '"' || c == '`' || c == '[')
                {
                    j = Quoted(s, i, c == '[' ? ']' : c);
                    type = TTokenType.ttidentifier;
                }
                else if (char.IsDigit(c) || (c == '.' && j < s.Length && char.IsDigit(s[j])))
                {
                    while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '.')) j++;
                    type = TTokenType.ttasciinumber;
                }
                else if (c == '@' || IsWordChar(c))
                {
                    while (j < s.Length && (IsWordChar(s[j]) || (c == '@' && s[j] == '@'))) j++;
                    type = c == '@' ? TTokenType.tttempsqlvariablemarker : TTokenType.ttidentifier;
                }
                else if (c == '?')
                {
                    type = TTokenType.ttquestionmark;
                }
                else if ((c == '<' || c == '>' || c == '!') && j < s.Length && (s[j] == '=' || s[j] == '>'))
                {
                    j++;
                }

                string text = s.Substring(i, j - i);
                if (text == ")")
                {
                    depth--;
                }
                list.Add(new TSourceToken { Container = list, posinlist = list.Count, AsText = text, TokenType = type, Depth = depth });
                if (text == "(")
                {
                    depth++;
                }
                i = j;
            }
            if (depth != 0)
            {
                errors.Add("unbalanced parentheses");
            }
            return list;
        }

        static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$';

        int Quoted(string s, int open, char close)
        {
            for (int j = open + 1; j < s.Length; j++)
            {
                if (s[j] == close)
                {
                    if (j + 1 < s.Length && s[j + 1] == close)
                    {
                        j++;
                    }
                    else
                    {
                        return j + 1;
                    }
                }
            }
            return Error("unterminated " + s[open], s.Length);
        }

        int Error(string message, int result)
        {
            errors.Add(message);
            return result;
        }

        bool Significant(int i) => tokens[i].TokenType != TTokenType.ttwhitespace && tokens[i].TokenType != TTokenType.ttcomment;

        /// <summary>The first significant token at or after i, or tokens.Count.</summary>
        int Sig(int i)
        {
            while (i < tokens.Count && !Significant(i)) i++;
            return i;
        }

        bool Is(int i, string word) => i < tokens.Count && tokens[i].Is(word);

        string Text(int i) => i < tokens.Count ? tokens[i].AsText : "";

        int Close(int open)
        {
            for (int i = open + 1; i < tokens.Count; i++)
            {
                if (tokens[i].AsText == ")" && tokens[i].Depth == tokens[open].Depth) return i;
            }
            return tokens.Count - 1;
        }

        string ReadName(int i, int end, out int last)
        {
            var name = new StringBuilder();
            last = i;
            for (; i <= end && (tokens[i].AsText == "." || tokens[i].TokenType == TTokenType.ttidentifier || tokens[i].TokenType == TTokenType.tttempsqlvariablemarker); i++)
            {
                name.Append(tokens[i].AsText);
                last = i;
            }
            return name.ToString();
        }

        TCustomSqlStatement ParseStatement(int start, int end)
        {
            if (Is(start, "SELECT"))
            {
                return ParseSelect(start, end);
            }
            if ((Is(start, "EXEC") || Is(start, "EXECUTE")) && vendor == TDbVendor.DbVendorMssql)
            {
                int n = Sig(start + 1);
                if (n <= end && tokens[n].TokenType == TTokenType.tttempsqlvariablemarker && Text(Sig(n + 1)) == "=")
                {
                    n = Sig(Sig(n + 1) + 1);
                }
                string module = n <= end && !Keywords.Contains(tokens[n].AsText) ? ReadName(n, end, out n) : "";
                if (module.Length > 0)
                {
                    var exec = new TMssqlExecute { SqlStatementType = TSqlStatementType.sstMssqlExecute, FirstToken = tokens[start], LastToken = tokens[end], ModuleName = module };
                    if (Sig(n + 1) <= end)
                    {
                        exec.Parameters = new TLz_List { StartToken = tokens[Sig(n + 1)] };
                    }
                    return exec;
                }
                errors.Add("EXEC without a procedure name");
            }

            var statement = new TCustomSqlStatement { FirstToken = tokens[start], LastToken = tokens[end] };
            string word = tokens[start].AsText.ToUpperInvariant();
            // The type comes only from the first word, so a statement that opens with WITH is
            // sstUnknown even when a SELECT follows the common table expression, which the real
            // parser types by that SELECT.
            statement.SqlStatementType = word == "INSERT" ? TSqlStatementType.sstinsert : word == "UPDATE" ? TSqlStatementType.sstupdate
                : word == "DELETE" ? TSqlStatementType.sstdelete : TSqlStatementType.sstUnknown;
            if (statement.SqlStatementType != TSqlStatementType.sstUnknown)
            {
                var clauses = FindClauses(start, end);
                int target = statement.SqlStatementType == TSqlStatementType.sstinsert && clauses.ContainsKey("INTO") ? clauses["INTO"]
                    : statement.SqlStatementType == TSqlStatementType.sstdelete && clauses.ContainsKey("FROM") ? clauses["FROM"] : start;
                statement.Tables.Add(new TLzTable { TableName = ReadName(Sig(target + 1), end, out _) });
                statement.WhereClause = Where(clauses, end);
            }
            return statement;
        }

        TSelectSqlStatement ParseSelect(int start, int end)
        {
            var select = new TSelectSqlStatement { SqlStatementType = TSqlStatementType.sstselect, FirstToken = tokens[start], LastToken = tokens[end] };
            int depth = tokens[start].Depth;
            for (int i = start; i <= end; i++)
            {
                if (tokens[i].Depth == depth && tokens[i].AsText == "(" && Is(Sig(i + 1), "SELECT"))
                {
                    int close = Close(i), last = close - 1;
                    while (!Significant(last)) last--;
                    select.SubQueries.Add(ParseSelect(Sig(i + 1), last));
                    i = close;
                }
            }

            var clauses = FindClauses(start, end);
            select.WhereClause = Where(clauses, end);
            if (!clauses.TryGetValue("FROM", out int from))
            {
                return select;
            }

            // FROM items are split at commas; each is one join of a table and the tables joined to it
            TLz_List join = null;
            bool expectTable = true;
            int fromEnd = NextClause(clauses, from, end);
            for (int i = Sig(from + 1); i < fromEnd; i = Sig(i + 1))
            {
                var token = tokens[i];
                if (token.Depth != depth)
                {
                    continue;
                }
                if (token.AsText == ",")
                {
                    join = null;
                    expectTable = true;
                }
                else if (token.Is("JOIN") || token.Is("APPLY"))
                {
                    expectTable = true;
                }
                else if (expectTable)
                {
                    join = join ?? new TLz_List { StartToken = token };
                    var table = new TLzTable { OwnerJoin = join };
                    if (token.AsText == "(")
                    {
                        table.TableType = TLzTableType.tlzttableExpr;
                        table.SubQuery = select.SubQueries.FirstOrDefault(x => x.FirstToken.posinlist == Sig(i + 1));
                        i = Close(i);
                        int alias = Sig(i + 1);
                        alias = Is(alias, "AS") ? Sig(alias + 1) : alias;
                        if (alias < fromEnd && tokens[alias].TokenType == TTokenType.ttidentifier && !Keywords.Contains(tokens[alias].AsText))
                        {
                            table.TableName = tokens[alias].AsText;
                        }
                    }
                    else
                    {
                        table.TableName = ReadName(i, end, out i);
                    }
                    select.Tables.Add(table);
                    expectTable = false;
                }
            }
            return select;
        }

        /// <summary>Where each clause word first stands at the statement's own depth.</summary>
        Dictionary<string, int> FindClauses(int start, int end)
        {
            var clauses = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = start + 1; i <= end; i++)
            {
                if (tokens[i].Depth == tokens[start].Depth && tokens[i].TokenType == TTokenType.ttidentifier && Clauses.Contains(tokens[i].AsText) && !clauses.ContainsKey(tokens[i].AsText))
                {
                    clauses[tokens[i].AsText] = i;
                }
            }
            return clauses;
        }

        static int NextClause(Dictionary<string, int> clauses, int after, int end) => clauses.Values.Where(x => x > after).DefaultIfEmpty(end + 1).Min();

        TLzCustomExpression Where(Dictionary<string, int> clauses, int end)
        {
            if (!clauses.TryGetValue("WHERE", out int where))
            {
                return null;
            }
            int first = Sig(where + 1), last = NextClause(clauses, where, end) - 1;
            while (last > where && !Significant(last)) last--;
            if (first > last)
            {
                return null;
            }

            var expression = new TLzCustomExpression { StartToken = tokens[first], EndToken = tokens[last] };
            for (int i = first; i < last; i++)
            {
                int open = Sig(i + 1);
                if (tokens[i].Is("IN") && open <= last && tokens[open].AsText == "(" && !Is(Sig(open + 1), "SELECT"))
                {
                    expression.flatexprs.Add(new TLzCustomExpression { oper = TLzOpType.totIn, StartToken = tokens[i], EndToken = tokens[Close(open)] });
                }
            }
            return expression;
        }
    }

    public class TFmtOpt
    {
        public TCaseOption case_keywords;
        public bool SelectItemInNewLine, WSAB_AfterCommaInExpr, AlignAliasInSelectList, TreatDistinctAsVirtualColumn;
        public TAlignStyle Select_Columnlist_Style, Select_Orderby_Style, Update_Columnlist_Style, Insert_Columnlist_Style,
            Delete_Columnlist_Style, Insert_Valuelist_Style;
        public TLinefeedsCommaOption Select_Columnlist_Comma;
        public int Select_FromclauseSpaceAfterComma, Select_ListitemSpaceAfterComma;
    }
}

namespace gudusoft.gsqlparser.Units
{
    public static class lzbasetype
    {
        public static TFmtOpt gFmtOpt = new TFmtOpt();
    }
}
