/*
 * Holds one agent configuration record as plain auto-properties with no logic, so any checks on
 * these values lie with the code that reads or writes them.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Monitors.DAL
{
    public class AgentConfig
    {
        public int AgentConfigID { get; set; }
        public int? ClientID { get; set; }
        public int? ClientAgentID { get; set; }
        public int? ClientDeviceID { get; set; }
        public string ClientPassword { get; set; }
        public string VaultIv { get; set; }
        public string VaultKey { get; set; }
        /// <summary>
        /// Like APMExceptionCollection, this is a nullable short rather than a bool, so readers
        /// must treat null apart from any stored number.
        /// </summary>
        public short? EnableRelayHostService { get; set; }
        public string RelayHostServiceUrl { get; set; }
        public string TargetRelayHostServiceUrl { get; set; }
        public string TargetSecondaryRelayHostServiceUrl { get; set; }
        public short? APMExceptionCollection { get; set; }
        public bool? HideExceptionsInTraces { get; set; }
    }
}
