/*
 * Serializable record of an agent's ID, its client and local device IDs, and two configuration
 * strings held as given.
 */
using System;

namespace AgentDataContracts
{
    [Serializable]
    public class AgentInfo
    {
        public int AgentID { get; set; }
        public int ClientID { get; set; }
        public int LocalDeviceID { get; set; }
        public string PusherConfig { get; set; }
        public string ServiceBusNamespace { get; set; }
    }
}
