/*
 * Holds cached data about one application: its numeric and Guid ids, path, environment, server,
 * version, Apdex target, webserver kind and SQL reporting options. Each instance gets a sequence
 * number from a static counter when it is constructed.
 */
using System;

namespace Profiler.Models
{
    public class AppMatchCache
    {
        /// <summary>
        /// Shared by all instances; the first instance built gets 0, the next 1, and so on.
        /// </summary>
        static int UniqueID_Seed;

        public enum WebserverType
        {
            Unknown = 0,
            IIS = 1,
            IIS_Express = 2,
        }

        public AppMatchCache()
        {
            UniqueID = UniqueID_Seed++;
        }

        public int UniqueID;
        public DateTime? LastTry;

        public string AppName;

        public int? cdappid;
        public int? cdwebappid;
        public int? cdserviceid;

        public string AppPath;
        public string appid;
        public string siteid;
        public string Env;
        public short? EnvId;

        public Guid? AppNameID;
        public Guid? AppEnvID;

        public string ServerName;
        public string AppVersion;
        public string AppInsightsKey;

        public int cdid;
        public decimal? ApdexTarget;
        public DateTime? LastMissingModuleFound;

        public WebserverType Webserver;

        public int? CollectFullSQLQuery;

        public int? ReportSqlQueryOption;

    }
}
