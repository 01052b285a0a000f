/*
 * Holds a flat record of one device: client, agent, location and environment IDs with their names,
 * network address strings, hardware and OS descriptions, CPU counts, a flags value and open-port
 * text. It has [Serializable] but no data-contract attributes, so its serialized form is every
 * auto-property's field.
 */
using System;

namespace AgentDataContracts
{
	[Serializable]
	public class DeviceResult
	{
		public int ClientID { get; set; }

		/// <summary>
		/// Nullable, so a device can have no agent or agent mode set.
		/// </summary>
		public int? AssignedClientAgentID { get; set; }

		public short? AssignedClientAgentModeID { get; set; }

		public int ClientDeviceID { get; set; }

		public int ClientLocationID { get; set; }

		public string ClientLocation { get; set; }

		public int ClientEnvironmentID { get; set; }

		public string ClientEnvironment { get; set; }

		public string Description { get; set; }

		public string DeviceIpAddress { get; set; }

		public string DeviceMacAddress { get; set; }

		public string DeviceName { get; set; }

		public short? DeviceTypeID { get; set; }

		public int? ClientDeviceAuthID { get; set; }

		public string SID { get; set; }

		public string Vendor { get; set; }

		public string CPUDescription { get; set; }

		public string MemoryDescription { get; set; }

		public string DiskDescription { get; set; }

		public string OSDescription { get; set; }

		public string Manufacturer { get; set; }

		public string Model { get; set; }

		public string SerialNumber { get; set; }

		public short? CPUCount { get; set; }

		public short? CPUCoresPerCPU { get; set; }

		public short? CPUClockSpeed { get; set; }

		public long? Flags { get; set; }

		public string OpenPorts { get; set; }

		public string MachineDomainName { get; set; }
	}
}
