using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace AgentDataContracts
{
    /// <summary>
    /// One item in a collection delta and whether it was added, modified or deleted.
    /// </summary>
    [Serializable]
    [DataContract]
    public class CollectionItemChange<T>
    {
        [DataMember]
        public T Item { get; set; }

        [DataMember]
        public ItemDeltaType ChangeType { get; set; }
        /// <summary>
        /// Not data members, so these flags are lost when the change is serialized.
        /// </summary>
        public Boolean DBChange { get; set; }
        public Boolean ImportantDBChange { get; set; }
    }

    /// <summary>
    /// List of item changes for one device, with filtered views by change type. Json.NET writes it
    /// as an object holding the device ID and the changes; DataContractSerializer takes any list as
    /// a collection contract, which holds the changes alone.
    /// </summary>
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class CollectionItemChangeSet<T>:List<CollectionItemChange<T>>
    {
        [DataMember]
        [JsonProperty(PropertyName = "ClientDeviceID")]
        public Int32 ClientDeviceID { get; set; }

        [JsonProperty(PropertyName = "Changes")]
        private CollectionItemChange<T>[] Changes { get { return this.ToArray(); } set { this.AddRange(value); } }

        /// <summary>
        /// These views are lazy and re-evaluated on each enumeration, so they reflect later list
        /// edits.
        /// </summary>
        public IEnumerable<T> AllItems { get { return this.Select(i => i.Item); } }
        public IEnumerable<T> AddedItems { get { return this.Where(i => i.ChangeType == ItemDeltaType.Added).Select(i => i.Item); } }
        public IEnumerable<T> ModifiedItems { get { return this.Where(i => i.ChangeType == ItemDeltaType.Modified).Select(i => i.Item); } }
        public IEnumerable<T> DeletedItems { get { return this.Where(i => i.ChangeType == ItemDeltaType.Deleted).Select(i => i.Item); } }
        /// <summary>
        /// Added items first, then modified ones, keeping list order within each group.
        /// </summary>
        public IEnumerable<T> SavedItems { get { return this.Where(i => i.ChangeType == ItemDeltaType.Added).Select(i => i.Item).Concat(this.Where(i => i.ChangeType == ItemDeltaType.Modified).Select(i => i.Item)); } }

        public CollectionItemChangeSet()
            : base()
        {
        }

        public CollectionItemChangeSet(IEnumerable<CollectionItemChange<T>> changes)
            : base(changes)
        {
        }
    }
}
