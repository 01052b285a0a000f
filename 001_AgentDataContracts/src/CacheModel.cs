/*
 * Cache endpoint record whose ID, connection limit, AcsKey, host name and port are data members.
 */
using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
	[DataContract]
	[Serializable]
	public class CacheModel
	{
		[DataMember]
		public int CacheID { get; set; }

		[DataMember]
		public int MaxConnections { get; set; }

		[DataMember]
		public string AcsKey { get; set; }

		[DataMember]
		public string HostName { get; set; }

		[DataMember]
		public int HostPort { get; set; }

		/// <summary>
		/// These three lack DataMember, so only [Serializable] formatters carry them.
		/// </summary>
		public int DatacenterLocationId { get; set; }
		public int ClientCount { get; set; }
		public short RecordStatus { get; set; }
	}
}
