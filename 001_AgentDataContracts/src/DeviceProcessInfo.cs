/*
 * Describes one process on a client's device as a data contract: its name, its memory in megabytes
 * and a CPU figure, both as decimals.
 */
using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
	[Serializable]
	[DataContract]
	public class DeviceProcessInfo
	{
		[DataMember]
		public int ClientDeviceProcessID { get; set; }

		[DataMember]
		public int ClientDeviceID { get; set; }

		[DataMember]
		public int ClientID { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public decimal MemMB { get; set; }

		[DataMember]
		public decimal CPU { get; set; }
	}
}
