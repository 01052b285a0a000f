/*
 * Data contract for one file change, with the kind of change, the path and name, and a nullable
 * modified time.
 */
using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
    [Serializable]
    [DataContract]
    public class ClientDeviceApplicationFileChange
    {
        [DataMember]
        public FileChangeType ChangeType { get; set; }

        [DataMember]
        public string FilePath { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public DateTime? ModifiedTime { get; set; }
    }
}
