/*
 * Holds the identifiers and settings of one application on a client device as plain settable
 * properties with no logic of its own. Strings, nullable members and the PID list read as null
 * until assigned, while the plain int IDs read as 0.
 */
using System;
using System.Collections.Generic;

namespace PrileRix.Core.Models
{
	public class DeviceAppInfo
	{
		public string AppPoolName { get; set; }
		public string AppUrl { get; set; }
		public string ApplicationPath { get; set; }
		/// <summary>
		/// Non-nullable, so an unset ID reads as 0 and can't be told apart from a real 0.
		/// </summary>
		public int ClientDeviceID { get; set; }
		public int ClientDeviceWebAppID { get; set; }
		public int ClientDeviceServiceID { get; set; }
		public int ClientID { get; set; }
		public string PhysicalPath { get; set; }
		public string SiteName { get; set; }

		public string Z01_DisplayName { get; set; }
		public short? Z02_DiscoveryStateID { get; set; }
		public string Z03_SiteID { get; set; }
		public string Z04_AppID { get; set; }
		public short? Z05_LogLevel { get; set; }
		public string Z06_LogSettings { get; set; }
		public string Z07_OtherSettingsJson { get; set; }
		public short? Z08_AppTypeID { get; set; }
		public int? ApplicationServerConnectionId { get; set; }
		public string AppMonitorProfiles { get; set; }
		public string EnvironmentSetting { get; set; }
		public short? ClientEnvironmentID { get; set; }
		public decimal? ApdexTarget { get; set; }
		public Guid? AppEnv_ResourceGroupID { get; set; }
		public Guid? AppName_ResourceGroupID { get; set; }
		/// <summary>
		/// No initializer creates this list, so it starts null rather than empty; check it before
		/// adding or enumerating.
		/// </summary>
		public List<int> CurrentPIDs { get; set; }
		public int? ClientDeviceApplicationID { get; set; }
		public string AppVersion { get; set; }
		public string AppInsightsKey { get; set; }
		public int? CollectFullSQLQuery { get; set; }
		public int? ReportSqlQueryOption { get; set; }
	}
}
