/*
 * Carries one device's details as a data contract: client and device IDs, OS, CPU and memory
 * descriptions, CPU counts and speed, model, maker, serial number, domain name and a settings map.
 * The nullable fields can be left unset instead of being sent as zero or false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
	[DataContract]
	public class DeviceDetails
	{
		[DataMember]
		public int ClientId { get; set; }

		[DataMember]
		public int ClientDeviceId { get; set; }

		[DataMember]
		public string OsDescription { get; set; }

		[DataMember]
		public string CpuDescription { get; set; }

		[DataMember]
		public string MemoryDescription { get; set; }

		[DataMember]
		public bool? DisableRemoteAccess { get; set; }

		[DataMember]
		public string Environment { get; set; }

		[DataMember]
		public string DeviceAlias { get; set; }

		[DataMember]
		public short? CPUClockSpeed { get; set; }

		[DataMember]
		public short? CPUCoresPerCPU { get; set; }

		[DataMember]
		public short? CPUCount { get; set; }

		[DataMember]
		public string Model { get; set; }

		[DataMember]
		public short? DeviceTypeId { get; set; }

		[DataMember]
		public string SID { get; set; }

		[DataMember]
		public string Manufacturer { get; set; }

		[DataMember]
		public string SerialNumber { get; set; }

		[DataMember]
		public string MachineDomainName { get; set; }

		/// <summary>
		/// DataContractSerializer writes this dictionary as a sequence of key/value pairs; a null
		/// dictionary is sent as null, not as an empty sequence.
		/// </summary>
		[DataMember]
		public Dictionary<string, string> DeviceSettings { get; set; }
	}
}
