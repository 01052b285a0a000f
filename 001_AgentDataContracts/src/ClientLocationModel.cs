/*
 * Serializable client location record marked obsolete with error set to false, so any use gives a
 * compiler warning rather than an error.
 */
using System;

namespace AgentDataContracts
{
	[Serializable]
	[Obsolete("Locations are no longer used", false)]
	public class ClientLocationModel
	{
		public Int32 ClientLocationID { get; set; }
		public Int32 ClientID { get; set; }
		public String Description { get; set; }
		public Int32 RecordStatus { get; set; }
	}
}
