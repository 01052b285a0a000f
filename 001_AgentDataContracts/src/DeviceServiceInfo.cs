/*
 * Describes one operating-system service on a client device: names, state, description, executable
 * path, start mode and account, whether it is displayed, plus Z-prefixed classification, profile
 * and environment values.
 */
using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
  [DataContract]
  [Serializable]
  public class DeviceServiceInfo
  {
    [DataMember]
    public int ClientDeviceServiceID { get; set; }
    [DataMember]
    public int ClientDeviceID { get; set; }
    [DataMember]
    public int ClientID { get; set; }
    [DataMember]
    public string Name { get; set; }
    [DataMember]
    public string DisplayName { get; set; }
    [DataMember]
    public string State { get; set; }
    [DataMember]
    public string Description { get; set; }
    [DataMember]
    public string PathName { get; set; }
    [DataMember]
    public string StartMode { get; set; }
    [DataMember]
    public string StartName { get; set; }
    [DataMember]
    public Boolean? IsDisplayed { get; set; }
    /// <summary>
    /// No Order is set anywhere here, so the data contract serializer writes members in ordinal
    /// alphabetical order. The uppercase Z prefix sorts after every other name here, and the digits
    /// 01 to 06 keep these six in numbered order at the end.
    /// </summary>
    [DataMember]
    public short? Z01_AppTypeID { get; set; }
    [DataMember]
    public short? Z02_DiscoveryStateID { get; set; }
    [DataMember]
    public string Z03_AppMonitorProfiles { get; set; }
    [DataMember]
    public string Z04_EnvironmentSetting { get; set; }
    [DataMember]
    public string Z05_OverrideDisplayName { get; set; }
    [DataMember]
    public Int16? Z06_ClientEnvironmentID { get; set; }
  }
}
