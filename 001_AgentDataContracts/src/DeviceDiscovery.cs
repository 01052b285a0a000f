/*
 * Carries a monitored device's identity, address, location, agent and alert assignments, MAC
 * address and login details in two shapes. DeviceDiscovery is a plain [Serializable] class.
 * DeviceInfo repeats its fields, adds HasMonitors and client environment values, and gives every
 * property a fixed XML data member name and, for most, a separate JSON name. The two types share
 * no base class, so a field added to one does not appear in the other.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace AgentDataContracts
{
  /// <summary>
  /// Marked [Serializable] only, with no data contract or JSON attributes, so each serializer names
  /// these members by its own default rules.
  /// </summary>
  [Serializable]
  public class DeviceDiscovery
  {
    public int ClientDeviceID { get; set; }
    public int ClientID { get; set; }
    public string Description { get; set; }
    public string DeviceAddress { get; set; }
    public int? ClientLocationID { get; set; }
    public int? DeviceTypeID { get; set; }
    public int? AssignedClientAgentID { get; set; }
    public int? AssignedClientAgentModeID { get; set; }
    public string DeviceName { get; set; }
    public int? AssignedClientAlertTemplateID { get; set; }
    public int? ClientDeviceAuthID { get; set; }
    public string MACAddress { get; set; }
    public int? PrimaryMonitorID { get; set; }
    public string RawUserID { get; set; }
    public string Domain { get; set; }
    public string UserID { get; set; }
    public string Password { get; set; }
    /// <summary>
    /// The lowercase first letter is part of the serialized name, and DeviceInfo pins the same
    /// spelling as its JSON name.
    /// </summary>
    public bool isOnDomain { get; set; }
  }

  /// <summary>
  /// With [DataContract], only members marked [DataMember] belong to the contract, and Json.NET
  /// honors the same opt-in.
  /// </summary>
  [DataContract]
  [Serializable]
  public class DeviceInfo
  {
    /// <summary>
    /// Every Order 0 member shares one order value, so the data contract serializer sorts them by
    /// ordinal order of their Name strings rather than by declaration order. The Name string is the
    /// XML element name and must match peers exactly, while JsonProperty keeps the plain property
    /// name in JSON.
    /// </summary>
    [DataMember(Order = 0, Name = "_x003C_ClientDeviceID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "ClientDeviceID")]
    public int ClientDeviceID { get; set; }
    [DataMember(Order = 0, Name = "_x003C_ClientID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "ClientID")]
    public int ClientID { get; set; }
    [DataMember(Order = 0, Name = "_x003C_Description_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "Description")]
    public string Description { get; set; }
    [DataMember(Order = 0, Name = "_x003C_DeviceAddress_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "DeviceAddress")]
    public string DeviceAddress { get; set; }
    [DataMember(Order = 0, Name = "_x003C_ClientLocationID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "ClientLocationID")]
    public int? ClientLocationID { get; set; }
    [DataMember(Order = 0, Name = "_x003C_DeviceTypeID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "DeviceTypeID")]
    public int? DeviceTypeID { get; set; }
    [DataMember(Order = 0, Name = "_x003C_AssignedClientAgentID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "AssignedClientAgentID")]
    public int? AssignedClientAgentID { get; set; }
    [DataMember(Order = 0, Name = "_x003C_AssignedClientAgentModeID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "AssignedClientAgentModeID")]
    public int? AssignedClientAgentModeID { get; set; }
    [DataMember(Order = 0, Name = "_x003C_DeviceName_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "DeviceName")]
    public string DeviceName { get; set; }
    [DataMember(Order = 0, Name = "_x003C_AssignedClientAlertTemplateID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "AssignedClientAlertTemplateID")]
    public int? AssignedClientAlertTemplateID { get; set; }
    [DataMember(Order = 0, Name = "_x003C_ClientDeviceAuthID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "ClientDeviceAuthID")]
    public int? ClientDeviceAuthID { get; set; }
    [DataMember(Order = 0, Name = "_x003C_MACAddress_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "MACAddress")]
    public string MACAddress { get; set; }
    [DataMember(Order = 0, Name = "_x003C_PrimaryMonitorID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "PrimaryMonitorID")]
    public int? PrimaryMonitorID { get; set; }
    [DataMember(Order = 0, Name = "_x003C_RawUserID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "RawUserID")]
    public string RawUserID { get; set; }
    [DataMember(Order = 0, Name = "_x003C_Domain_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "Domain")]
    public string Domain { get; set; }
    [DataMember(Order = 0, Name = "_x003C_UserID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "UserID")]
    public string UserID { get; set; }
    [DataMember(Order = 0, Name = "_x003C_Password_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "Password")]
    public string Password { get; set; }
    [DataMember(Order = 0, Name = "_x003C_isOnDomain_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "isOnDomain")]
    public bool isOnDomain { get; set; }
    /// <summary>
    /// DeviceDiscovery has no such member. As a non-nullable bool it reads false when a payload
    /// leaves it out.
    /// </summary>
    [DataMember(Order = 0, Name = "_x003C_HasMonitors_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "HasMonitors")]
    public bool HasMonitors { get; set; }
    /// <summary>
    /// Order 1 writes both environment members after every Order 0 member. With no Name and no
    /// JsonProperty, both XML and JSON use the property names.
    /// </summary>
    [DataMember(Order = 1)]
    public string ClientEnvironment { get; set; }
    [DataMember(Order = 1)]
    public int? ClientEnvironmentID { get; set; }
  }
}
