/*
 * Data contract summing up one log folder. It holds the file count, the newest file's name, the
 * newest and oldest timestamps and the kind of change. Both timestamps are nullable, so either can
 * be left unset.
 */
using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
    [Serializable]
    [DataContract]
    public class ClientDeviceApplicationLogChange
    {
        [DataMember]
        public String LogFolderPath { get; set; }

        [DataMember]
        public Int32 LogFileCount { get; set; }

        [DataMember]
        public String NewestFileName { get; set; }

        [DataMember]
        public DateTime? NewestFileTimestamp { get; set; }

        [DataMember]
        public DateTime? OldestFileTimestamp { get; set; }

        [DataMember]
        public FileChangeType ChangeType { get; set; }
    }
}
