/*
 * Data contract describing an agent, the device it runs on and its optional client, plus relay
 * host and exception-collection settings. DataContractSerializer includes only members marked
 * DataMember, and it uses the exact property names as shown.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Data.Sql;
using Knock.Tools;
using log4net;
using AgentDataContracts;

namespace Monitors.DAL.Models
{
    [DataContract]
    public class AgentInfo
    {
        [DataMember]
        public int agentId { get; set; }

        [DataMember]
        public int deviceId { get; set; }

        /// <summary>
        /// Nullable, so an agent can be described without any client; clientInfo is a separate
        /// reference and may be null independently.
        /// </summary>
        [DataMember]
        public int? clientId { get; set; }

        [DataMember]
        public ClientInfoModel clientInfo { get; set; }
        
        [DataMember]
        public short? enableRelayHostService { get; set; }

        [DataMember]
        public string relayHostServiceUrl { get; set; }

        [DataMember]
        public string targetRelayHostServiceUrl { get; set; }

        [DataMember]
        public string targetRelaySecondaryHostServiceUrl { get; set; }

        [DataMember]
        public short? APMExceptionCollection { get; set; }

        [DataMember]
        public bool? HideExceptionsInTraces { get; set; }
    }
}
