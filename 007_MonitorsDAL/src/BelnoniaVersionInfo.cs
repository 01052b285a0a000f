/*
 * Entity row recording version strings for the database and for the monitoring service, health
 * service and configuration tool components.
 */
using System.ComponentModel.DataAnnotations;
using System.Data.Sql;
using Knock.Tools;
using Monitors.DAL.Models;
using log4net;
using AgentDataContracts;

namespace Monitors.DAL
{
    public class BelnoniaVersionInfo
    {
        public int BelnoniaVersionInfoID { get; set; }
        public string DBVersion { get; set; }
        public string MonSvcVersion { get; set; }
        public string HealthSvcVersion { get; set; }
        public string ConfigToolVersion { get; set; }
    }
}
