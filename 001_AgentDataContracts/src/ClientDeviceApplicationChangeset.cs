/*
 * Gathers the changes found for one device application: log folder changes, config file changes,
 * and the executable's new time and version. The three Has flags are computed properties, not data
 * members, so after deserialization they are worked out again from the other members.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
    [Serializable]
    [DataContract]
    public class ClientDeviceApplicationChangeset
    {
        [DataMember]
        public Int32 ClientDeviceApplicationId { get; set; }

        [DataMember]
        public List<ClientDeviceApplicationLogChange> LogFileChanges { get; set; }

        [DataMember]
        public List<ClientDeviceApplicationFileChange> ConfigFileChanges { get; set; }

        [DataMember]
        public DateTime? ExeModifiedTime { get; set; }

        [DataMember]
        public String ExeVersion { get; set; }

        /// <summary>
        /// True if any of four signals is set. For example, null lists and a null time with
        /// ExeVersion "2.0" give true, while an empty ExeVersion counts as no change.
        /// </summary>
        public bool HasChanges { get { return (!String.IsNullOrEmpty(ExeVersion)) || ExeModifiedTime != null || HasConfigFileChanges || HasLogFileChanges; } }
        public bool HasConfigFileChanges { get { return ConfigFileChanges != null && ConfigFileChanges.Count > 0; } }
        public bool HasLogFileChanges { get { return LogFileChanges != null && LogFileChanges.Count > 0; } }

    }
}
