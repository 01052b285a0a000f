/*
 * Describes one network adapter on a client device: name, speed, product, adapter type, whether it
 * is physical, MAC and network address, connection IDs, and a Performance map of named values.
 */
using System;
using System.Collections.Generic;

namespace AgentDataContracts
{
  [Serializable]
  public class DeviceNICInfo
  {
    public int ClientDeviceNicID { get; set; }
    public int ClientDeviceID { get; set; }
    public int ClientID { get; set; }
    public int AssignedClientAgentID { get; set; }
    public string Name { get; set; }
    public long Speed { get; set; }
    public string ProductName { get; set; }
    public string OscOnnectionID { get; set; }
    public short NicaDapterTypeID { get; set; }
    public bool IsPhysical { get; set; }
    public string MACAddress { get; set; }
    public string DeviceNICAddress { get; set; }
    public string NetConnectionID { get; set; }
    /// <summary>
    /// Values are typed object, so readers must cast them. The map stays null until it is assigned.
    /// </summary>
    public Dictionary<string, object> Performance { get; set; }


  }
}
