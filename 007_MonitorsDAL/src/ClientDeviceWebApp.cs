/*
 * Describes one web application on a device: its site, app pool, paths, URL, logging and
 * monitoring settings, an Apdex target and two optional resource group GUIDs.
 */
using System;

namespace Monitors.DAL
{
    public class ClientDeviceWebApp
    {
        public int ClientDeviceWebAppID { get; set; }
        public string SiteName { get; set; }
        public string AppPoolName { get; set; }
        public string ApplicationPath { get; set; }
        public string PhysicalPath { get; set; }
        public string ApplicationUrl { get; set; }
        /// <summary>
        /// SiteID and AppID are strings, not numbers, so they are compared as text.
        /// </summary>
        public string SiteID { get; set; }
        public string AppID { get; set; }
        public short? LogLevel { get; set; }
        public string LogSettings { get; set; }
        public string OtherSettingsJson { get; set; }
        public short? AppTypeID { get; set; }
        public string AppMonitorProfiles { get; set; }
        public string EnvironmentSetting { get; set; }
        public string DisplayName { get; set; }
        public int? DiscoveryStateID { get; set; }
        public decimal? ApdexTarget { get; set; }
        public Guid? AppEnv_ResourceGroupID { get; set; }
        public Guid? AppName_ResourceGroupID { get; set; }
        /// <summary>
        /// This and ReportSqlQueryOption are nullable ints rather than bools, so they can hold more
        /// than two values.
        /// </summary>
        public int? CollectFullSQLQuery { get; set; }
        public int? ReportSqlQueryOption { get; set; }
    }
}
