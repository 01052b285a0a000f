/*
 * Describes one drive on a client device by location and size in whole gigabytes, which a short
 * caps at 32767, with a nullable IsOS flag for the OS drive. Every property is an opted-in data
 * member.
 */
using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
  [DataContract]
  [Serializable]
  public class DeviceDriveInfo
  {
    [DataMember]
    public int ClientDeviceDriveID { get; set; }
    [DataMember]
    public int ClientDeviceID { get; set; }
    [DataMember]
    public int ClientID { get; set; }
    [DataMember]
    public string DriveLocation { get; set; }
    [DataMember]
    public short SizeGb { get; set; }
    [DataMember]
    public bool? IsOS { get; set; }
  }
}
