/*
 * Holds Pusher application credentials and a second set of webhook credentials. The Obsolete
 * attribute is set as a warning, not an error, so code that uses the class still compiles.
 */
using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
    [Obsolete("Pusher is no longer used", false)]
    [DataContract]
    [Serializable]
    public class PusherConfigModel
    {
        [DataMember]
        public int PusherConfigID { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string ApplicationId { get; set; }
        [DataMember]
        public string ApplicationKey { get; set; }
        [DataMember]
        public string ApplicationSecret { get; set; }
        /// <summary>
        /// This and the next three properties lack DataMember, so data-contract serialization
        /// leaves them out, while Serializable binary serialization still keeps them.
        /// </summary>
        public int ClientCount { get; set; }
        public int DatacenterLocationID { get; set; }
        public short RecordStatus { get; set; }
        public string AuthenticationUrl { get; set; }
        [DataMember]
        public string Webhook_ApplicationId { get; set; }
        [DataMember]
        public string Webhook_ApplicationKey { get; set; }
        [DataMember]
        public string Webhook_ApplicationSecret { get; set; }
    }
}
