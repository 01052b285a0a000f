/*
 * Data contract pairing an agent version string with the URL of its package.
 */
using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
    [DataContract]
    public class AgentVersionInfo
    {
        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string VersionPackageUrl { get; set; }
    }
}
