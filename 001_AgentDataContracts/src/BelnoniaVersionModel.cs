/*
 * Reports the monitor service, config tool, database and health service versions for one client
 * agent and device, and builds an HTML snippet that lists the client.
 */
using System;

namespace AgentDataContracts
{
  [Serializable]
  public class BelnoniaVersionModel
  {
    public int ClientID { get; set; }
    public int ClientAgentID { get; set; }
    public int ClientDeviceID { get; set; }
    public string DeviceTypeDesc { get; set; }
    public string AgentDesc { get; set; }
    public string AgentServerName { get; set; }
    public string ClientName { get; set; }
    public string ClientLocation { get; set; }
    public string MonitorSvcVersion { get; set; }
    public string ConfigToolVersion { get; set; }
    public string DBVersion { get; set; }
    public string HealthSvcVersion { get; set; }
    /// <summary>
    /// With ClientName "A", ClientLocation "B" and ClientID 7 this yields "  A:  B &lt;br/&gt;",
    /// then a link that calls updateClientVersions(7) and an empty red span with id gHead7, so each
    /// client row gets its own element id.
    /// </summary>
    public string Client { get { return String.Format("  {0}:  {1} <br/>" +
      "<a onclick='updateClientVersions({2}); return false;'" +
      "  href='javascript:void(0)'  >Update Agent Info</a>  <span style='color:Red;' id='gHead{2}'></span>",
      ClientName, ClientLocation, ClientID); } }
  }
}
