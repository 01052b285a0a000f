using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using gudusoft.gsqlparser;
using PrileRix.Core;
using Profiler.Models;

namespace PrileRix.Windows
{
    public partial class GuduSqlParser
    {
        /// <summary>
        /// Fills the work item's statement from the parsed statements: each one's literals become
        /// parameters (strippedSql, which the hash is taken from) and its display goes to Displays,
        /// which ParseCore joins. With setCleanSql the values are then put back and the clean SQL is
        /// printed. False when the text held no statement.
        /// </summary>
        static bool ProcessStatements(string sql, List<TCustomSqlStatement> statements, int count, SqlStatementWork work,
            TDbVendor vendor, bool setCleanSql)
        {
            if (count == 0)
            {
                return false;
            }

            SqlStatement statement = work.Statement;
            statement.rawSql = sql;
            string firstType = null;

            // every statement is stripped before any values are put back: ApplySqlParams walks the
            // whole token list, later statements included
            for (int i = 0; i < count; i++)
            {
                TCustomSqlStatement st = statements[i];
                statement.display = null;
                statement.type = GetStatementType(st.SqlStatementType);
                firstType = firstType ?? statement.type;

                switch (st.SqlStatementType)
                {
                    case TSqlStatementType.sstselect:
                        if (st.WhereClause != null)
                        {
                            ProcessWhere(st.WhereClause, work, vendor);
                        }

                        EvalSelectStatement(st as TSelectSqlStatement, work);

                        if (statement.display == null)
                        {
                            ProcessSelectWithRegex(st.PreparedSqlText, work);
                        }
                        break;

                    case TSqlStatementType.sstMssqlExecute:
                        work.IsMsSqlSproc = true;
                        CleanTokensMSSqlSproc(vendor, work, (st as TMssqlExecute).Parameters);
                        statement.display = statement.type + " " + (st as TMssqlExecute).ModuleName;
                        break;

                    case TSqlStatementType.sstinsert:
                    case TSqlStatementType.sstupdate:
                    case TSqlStatementType.sstdelete:
                        if (st.WhereClause != null)
                        {
                            ProcessWhere(st.WhereClause, work, vendor);
                        }

                        //the values and the set list hold the literals
                        CleanTokens(vendor, work, st.FirstToken.Container, st.FirstToken.posinlist, st.LastToken.posinlist);
                        SetDisplayFromTables(work, st.Tables);
                        break;
                }

                if (!string.IsNullOrEmpty(statement.display))
                {
                    work.Displays.Add(statement.display);
                }

                string strippedSql = st.PreparedSqlText.Trim();
                statement.strippedSql = statement.strippedSql == null ? strippedSql : statement.strippedSql + "\r\n" + strippedSql;
            }

            if (setCleanSql)
            {
                for (int i = 0; i < count; i++)
                {
                    ApplySqlParams(statements[i], work);
                    SetCleanSql(sql, work, statements[i], vendor, statements[i].PreparedSqlText, false, work.IsMsSqlSproc);
                }
            }

            statement.display = null;
            statement.type = firstType;
            return true;
        }

        static string GetStatementType(TSqlStatementType type)
        {
            switch (type)
            {
                case TSqlStatementType.sstselect: return "SELECT";
                case TSqlStatementType.sstinsert: return "INSERT";
                case TSqlStatementType.sstupdate: return "UPDATE";
                case TSqlStatementType.sstdelete: return "DELETE";
                case TSqlStatementType.sstMssqlExecute: return "EXEC";
                default: return null;
            }
        }

        /// <summary>
        /// A SELECT whose FROM names no table: none at all (SELECT 1, SELECT @@IDENTITY), or a derived
        /// table that gave no display. The first sub-query that has a FROM gives the display, else the
        /// statement's own text with its literals made parameters.
        /// </summary>
        static void FigureOutFunkySelectStatement(TSelectSqlStatement select, SqlStatementWork workStatement)
        {
            foreach (TSelectSqlStatement subQuery in select.SubQueries.Where(x => x.Tables.Count > 0))
            {
                EvalSelectStatement(subQuery, workStatement);

                if (workStatement.Statement.display != null)
                {
                    return;
                }
            }

            TSourceToken first = select.FirstToken;
            CleanTokens(TDbVendor.DbVendorMssql, workStatement, first.Container, first.posinlist, select.LastToken.posinlist);
            workStatement.Statement.display = Regex.Replace(select.PreparedSqlText, @"\s+", " ").Trim().Left(50);
        }
    }
}
