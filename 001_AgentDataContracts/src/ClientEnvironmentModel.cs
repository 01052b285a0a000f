/*
 * Serializable record naming one client environment, with a description and record status.
 */
using System;

namespace AgentDataContracts
{
	[Serializable]
	public class ClientEnvironmentModel
	{
		public Int32 ClientEnvironmentID { get; set; }
		public Int32 ClientID { get; set; }
		public String Description { get; set; }
		public Int32 RecordStatus { get; set; }
	}
}
