/*
 * Describes a service namespace: its name, issuer name and key, datacenter, record status,
 * connection type, and counts of clients and client agents. Every property is a DataMember, so all
 * of them cross a data contract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
    [DataContract]
    [Serializable]
    public class ServiceNamespaceModel
    {
        [DataMember]
        public int ServicenamespaceID { get; set; }
        [DataMember]
        public string Namespace { get; set; }
        [DataMember]
        public int ClientCount { get; set; }
        [DataMember]
        public int ClientAgentTotalCount { get; set; }
        [DataMember]
        public string IssuerKey { get; set; }
        [DataMember]
        public string IssuerName { get; set; }
        [DataMember]
        public int DatacenterLocationID { get; set; }
        [DataMember]
        public short RecordStatus { get; set; }
        [DataMember]
        public short ConnectionTypeID { get; set; }
    }

    /// <summary>
    /// Has no DataContract attribute, so serializers handle it as a plain type with public
    /// properties.
    /// </summary>
    public class ServiceNamespaceListModel
    {
        public List<ServiceNamespaceModel> ServiceNamespaces { get; set; }
    }
}
