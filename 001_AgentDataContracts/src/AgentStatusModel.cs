/*
 * Serializable status row for one client agent, with client and server names, defined and current
 * intervals, last check time and an alert flag.
 */
using System;

namespace AgentDataContracts
{
	[Serializable]
	public class AgentStatusModel
	{
		public int ClientAgentID { get; set; }
		public System.Int32 ClientID { get; set; }
		public String ClientName { get; set; }
		public String ServerName { get; set; }
		public System.Int32 DefinedInterval { get; set; }
		public System.Int32 CurrentInterval { get; set; }
		public System.DateTime LastCheck { get; set; }
		public System.Boolean Alert { get; set; }
	}
}
