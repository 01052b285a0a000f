/*
 * Describes one scheduled task or process on a client device: CPU and memory use, process IDs,
 * last and next run times, last result, path, state and identity, plus app type, monitor profile
 * and environment fields. Explicit orders 0 to 19 fix the element sequence of the data contract.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace AgentDataContracts
{
  [DataContract]
  [Serializable]
  public class DeviceTaskInfo
  {
    /// <summary>
    /// Orders 0 to 14 match the ordinal sort of the names, so the fixed sequence equals an
    /// alphabetical one. Uppercase P in CPU sorts before lowercase l in ClientDeviceID, and PID
    /// sorts before Path. The Name strings are the XML element names and must stay as they are,
    /// while JsonProperty keeps plain names in JSON.
    /// </summary>
    [DataMember(Order = 0, Name = "_x003C_CPU_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "CPU")]
    public decimal? CPU { get; set; }
    [DataMember(Order = 1, Name = "_x003C_ClientDeviceID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "ClientDeviceID")]
    public int ClientDeviceID { get; set; }
    [DataMember(Order = 2, Name = "_x003C_ClientDeviceTaskID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "ClientDeviceTaskID")]
    public int ClientDeviceTaskID { get; set; }
    [DataMember(Order = 3, Name = "_x003C_ClientID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "ClientID")]
    public int ClientID { get; set; }
    [DataMember(Order = 4, Name = "_x003C_CreatorProcessID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "CreatorProcessID")]
    public uint? CreatorProcessID { get; set; }
    /// <summary>
    /// DateTime is not nullable, so a task with no recorded run reads DateTime.MinValue unless the
    /// sender sets a value. NextRun behaves the same.
    /// </summary>
    [DataMember(Order = 5, Name = "_x003C_LastRun_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "LastRun")]
    public DateTime LastRun { get; set; }
    [DataMember(Order = 6, Name = "_x003C_LastTaskResult_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "LastTaskResult")]
    public int? LastTaskResult { get; set; }
    [DataMember(Order = 7, Name = "_x003C_MemMB_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "MemMB")]
    public decimal? MemMB { get; set; }
    [DataMember(Order = 8, Name = "_x003C_Name_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "Name")]
    public string Name { get; set; }
    [DataMember(Order = 9, Name = "_x003C_NextRun_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "NextRun")]
    public DateTime NextRun { get; set; }
    /// <summary>
    /// Like CreatorProcessID this is uint?, so null means no process ID and values can never be
    /// negative.
    /// </summary>
    [DataMember(Order = 10, Name = "_x003C_PID_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "PID")]
    public uint? PID { get; set; }
    [DataMember(Order = 11, Name = "_x003C_Path_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "Path")]
    public string Path { get; set; }
    [DataMember(Order = 12, Name = "_x003C_State_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "State")]
    public string State { get; set; }
    [DataMember(Order = 13, Name = "_x003C_TaskIdentity_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "TaskIdentity")]
    public string TaskIdentity { get; set; }
    [DataMember(Order = 14, Name = "_x003C_Z_Author_x003E_k__BackingField")]
    [JsonProperty(PropertyName = "Z_Author")]
    public string Z_Author { get; set; }
    /// <summary>
    /// From here on no Name is given, so the XML element is the property name. A member added with
    /// a higher Order is written after these.
    /// </summary>
    [DataMember(Order = 15)]
    [JsonProperty(PropertyName = "AppTypeID")]
    public short? AppTypeID { get; set; }
    [DataMember(Order = 16)]
    [JsonProperty(PropertyName = "AppMonitorProfiles")]
    public string AppMonitorProfiles { get; set; }
    /// <summary>
    /// No JsonProperty here or below, yet Json.NET still uses the property name, so JSON naming
    /// stays uniform.
    /// </summary>
    [DataMember(Order = 17)]
    public string EnvironmentSetting { get; set; }
    [DataMember(Order = 18)]
    public string OverrideDisplayName { get; set; }
    [DataMember(Order = 19)]
    public short? ClientEnvironmentID { get; set; }
  }
}
