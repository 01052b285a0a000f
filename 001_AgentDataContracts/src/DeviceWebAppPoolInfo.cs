/*
 * Describes an application pool on a device for both DataContractSerializer and Json.NET. Members
 * at Order 0 to 8 have fixed _x003C_…_k__BackingField contract names and plain JsonProperty names,
 * so the two formats name the same value differently, and Order fixes the element sequence. X86
 * has neither a Name nor a JsonProperty, so both serializers use its property name.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
	[Serializable]
	[DataContract]
	public class DeviceWebAppPoolInfo
	{
		[DataMember(Order = 0, Name = "_x003C_AppPoolName_x003E_k__BackingField")]
		[JsonProperty(PropertyName = "AppPoolName")]
		public string AppPoolName { get; set; }

		[DataMember(Order = 1, Name = "_x003C_ClientDeviceID_x003E_k__BackingField")]
		[JsonProperty(PropertyName = "ClientDeviceID")]
		public int ClientDeviceID { get; set; }

		[DataMember(Order = 2, Name = "_x003C_ClientDeviceWebAppPoolID_x003E_k__BackingField")]
		[JsonProperty(PropertyName = "ClientDeviceWebAppPoolID")]
		public int ClientDeviceWebAppPoolID { get; set; }

		[DataMember(Order = 3, Name = "_x003C_ClientID_x003E_k__BackingField")]
		[JsonProperty(PropertyName = "ClientID")]
		public int ClientID { get; set; }

		[DataMember(Order = 4, Name = "_x003C_FrameworkVersion_x003E_k__BackingField")]
		[JsonProperty(PropertyName = "FrameworkVersion")]
		public string FrameworkVersion { get; set; }

		[DataMember(Order = 5, Name = "_x003C_IdentityAccount_x003E_k__BackingField")]
		[JsonProperty(PropertyName = "IdentityAccount")]
		public string IdentityAccount { get; set; }

		[DataMember(Order = 6, Name = "_x003C_Status_x003E_k__BackingField")]
		[JsonProperty(PropertyName = "Status")]
		public string Status { get; set; }

		/// <summary>
		/// Unsigned and nullable, so the value is either absent or between 0 and 4294967295.
		/// </summary>
		[DataMember(Order = 7, Name = "_x003C_WebAppCount_x003E_k__BackingField")]
		[JsonProperty(PropertyName = "WebAppCount")]
		public uint? WebAppCount { get; set; }

		[DataMember(Order = 8, Name = "_x003C_WorkerProcesses_x003E_k__BackingField")]
		[JsonProperty(PropertyName = "WorkerProcesses")]
		public uint? WorkerProcesses { get; set; }

		[DataMember(Order = 9)]
		public bool? X86 { get; set; }
	}
}
