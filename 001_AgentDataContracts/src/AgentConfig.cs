/*
 * Data contract carrying the list of monitor records that make up an agent's configuration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
	[Serializable]
	[DataContract]
	public class AgentConfig
	{
		[DataMember]
		public List<MonitorRecord> MonitorRecords { get; set; }
	}
}
