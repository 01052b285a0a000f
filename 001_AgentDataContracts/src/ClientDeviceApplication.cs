/*
 * Data contract for one application found on a client device, keyed by its own ID and the device
 * ID. It holds type, name, install path, version, config file location, log location count, last
 * log file name and identity. Every property is a data member.
 */
using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
	[Serializable]
	[DataContract]
	public class ClientDeviceApplication
	{
		[DataMember]
		public Int32 ClientDeviceApplicationId { get; set; }

		[DataMember]
		public Int32 ClientDeviceId { get; set; }

        [DataMember]
        public Int16 ApplicationTypeId { get; set; }

		[DataMember]
		public String ApplicationName { get; set; }

        [DataMember]
		public String PhysicalLocationPath { get; set; }

        [DataMember]
        public String VersionInfo { get; set; }

        /// <summary>
        /// Nullable, so an unknown modified time stays null rather than becoming a default date.
        /// </summary>
        [DataMember]
        public DateTimeOffset? LastModifiedUtc { get; set; }

        [DataMember]
        public Int16 LogLocationCount { get; set; }

		[DataMember]
		public String PrimaryConfigFilePath { get; set; }

		[DataMember]
		public String PrimaryConfigFileName { get; set; }

		[DataMember]
		public String LastLogFileName { get; set; }

		[DataMember]
		public String ApplicationIdentity { get; set; }

		/// <summary>
		/// Nullable, so it can be left unset.
		/// </summary>
		[DataMember]
		public Int32? ApplicationPKID { get; set; }
	}
}
