/*
 * Describes a web application on a device so it can be written both as a data contract and as
 * Json.NET JSON. The first twelve members pin their contract element names to fixed
 * _x003C_…_k__BackingField strings, while JsonProperty keeps the plain property names, so the same
 * value has a different name in each format. Order values fix the XML element sequence. Members
 * marked both IgnoreDataMember and JsonIgnore appear in neither format.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
	[Serializable]
	[DataContract]
	public class DeviceWebAppInfo
	{
		/// <summary>
		/// Example: DataContractSerializer writes this value as the element
		/// _x003C_AppPoolName_x003E_k__BackingField, and Json.NET writes it as the key AppPoolName.
		/// Changing either attribute breaks readers that expect the old name.
		/// </summary>
		[JsonProperty(PropertyName = "AppPoolName")]
		[DataMember(Order = 0, Name = "_x003C_AppPoolName_x003E_k__BackingField")]
		public string AppPoolName { get; set; }

		[JsonProperty(PropertyName = "AppUrl")]
		[DataMember(Order = 1, Name = "_x003C_AppUrl_x003E_k__BackingField")]
		public string AppUrl { get; set; }

		[JsonProperty(PropertyName = "ApplicationPath")]
		[DataMember(Order = 2, Name = "_x003C_ApplicationPath_x003E_k__BackingField")]
		public string ApplicationPath { get; set; }

		[JsonProperty(PropertyName = "ClientDeviceID")]
		[DataMember(Order = 3, Name = "_x003C_ClientDeviceID_x003E_k__BackingField")]
		public int ClientDeviceID { get; set; }

		[JsonProperty(PropertyName = "ClientDeviceWebAppID")]
		[DataMember(Order = 4, Name = "_x003C_ClientDeviceWebAppID_x003E_k__BackingField")]
		public int ClientDeviceWebAppID { get; set; }

		[JsonProperty(PropertyName = "ClientID")]
		[DataMember(Order = 5, Name = "_x003C_ClientID_x003E_k__BackingField")]
		public int ClientID { get; set; }

		[JsonProperty(PropertyName = "PhysicalPath")]
		[DataMember(Order = 6, Name = "_x003C_PhysicalPath_x003E_k__BackingField")]
		public string PhysicalPath { get; set; }

		[JsonProperty(PropertyName = "SiteName")]
		[DataMember(Order = 7, Name = "_x003C_SiteName_x003E_k__BackingField")]
		public string SiteName { get; set; }

		[JsonProperty(PropertyName = "Z01_DisplayName")]
		[DataMember(Order = 8, Name = "_x003C_Z01_DisplayName_x003E_k__BackingField")]
		public string Z01_DisplayName { get; set; }

		[JsonProperty(PropertyName = "Z02_DiscoveryStateID")]
		[DataMember(Order = 9, Name = "_x003C_Z02_DiscoveryStateID_x003E_k__BackingField")]
		public short? Z02_DiscoveryStateID { get; set; }

		[JsonProperty(PropertyName = "Z03_SiteID")]
		[DataMember(Order = 10, Name = "_x003C_Z03_SiteID_x003E_k__BackingField")]
		public string Z03_SiteID { get; set; }

		[JsonProperty(PropertyName = "Z04_AppID")]
		[DataMember(Order = 11, Name = "_x003C_Z04_AppID_x003E_k__BackingField")]
		public string Z04_AppID { get; set; }

		/// <summary>
		/// From Order 12 on, no Name is given, so the contract element name is the property name
		/// itself, e.g. Z05_LogLevel.
		/// </summary>
		[JsonProperty(PropertyName = "Z05_LogLevel")]
		[DataMember(Order = 12)]
		public short? Z05_LogLevel { get; set; }

		[JsonProperty(PropertyName = "Z06_LogSettings")]
		[DataMember(Order = 13)]
		public string Z06_LogSettings { get; set; }

		[JsonProperty(PropertyName = "Z07_OtherSettingsJson")]
		[DataMember(Order = 14)]
		public string Z07_OtherSettingsJson { get; set; }

		[JsonProperty(PropertyName = "Z08_AppTypeID")]
		[DataMember(Order = 15)]
		public short? Z08_AppTypeID { get; set; }

		/// <summary>
		/// From Order 16 on there is no JsonProperty; Json.NET then uses the property name by
		/// default, which matches how the members above are named in JSON.
		/// </summary>
		[DataMember(Order = 16)]
		public int? ApplicationServerConnectionId { get; set; }

		[DataMember(Order = 17)]
		public string AppMonitorProfiles { get; set; }

		[DataMember(Order = 18)]
		public string EnvironmentSetting { get; set; }

		[DataMember(Order = 19)]
		public short? ClientEnvironmentID { get; set; }

		[DataMember(Order = 20)]
		public decimal? ApdexTarget { get; set; }

		[DataMember(Order = 21)]
		public Guid? AppEnv_ResourceGroupID { get; set; }

		[DataMember(Order = 22)]
		public Guid? AppName_ResourceGroupID { get; set; }

		[DataMember(Order = 23)]
		public int? CollectFullSQLQuery { get; set; }

		[DataMember(Order = 24)]
		public int? ReportSqlQueryOption { get; set; }

		/// <summary>
		/// These members skip both serializers, so after either kind of deserialization they are
		/// null and must be set again locally. Binary formatting under [Serializable] still
		/// includes their fields.
		/// </summary>
		[IgnoreDataMember]//internal use only
		[JsonIgnore]
		public List<int> CurrentPIDs { get; set; }

		[IgnoreDataMember]//internal use only
		[JsonIgnore]
		public int? ClientDeviceApplicationID { get; set; }

		[IgnoreDataMember]//internal use only
		[JsonIgnore]
		public string AppVersion { get; set; }

		[IgnoreDataMember]//internal use only
		[JsonIgnore]
		public string AppInsightsKey { get; set; }

		[IgnoreDataMember]//internal use only
		[JsonIgnore]
		public string EnvironmnentKey { get; set; }

		[IgnoreDataMember]//internal use only
		[JsonIgnore]
		public string MergeAppEnvironment { get; set; }

		[IgnoreDataMember]//internal use only
		[JsonIgnore]
		public string AltEnvironment { get; set; }

	}
}
