/*
 * Entity row holding a hash string alongside a display form of a SQL statement, its stripped text,
 * a stored-procedure flag, an output-parameter count and the time it was last updated.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Sql;
using Knock.Tools;
using Monitors.DAL.Models;
using log4net;
using AgentDataContracts;

namespace Monitors.DAL
{
using System;

    public class SqlQueryCache
    {
        public string Hash { get; set; }
        public string Display { get; set; }
        public bool IsMsSqlSproc { get; set; }
        public short ParsedOutParams { get; set; }
        public string StrippedSql { get; set; }
        public Nullable<System.DateTime> LastUpdated { get; set; }
    }
}
