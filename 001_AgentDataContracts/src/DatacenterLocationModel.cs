/*
 * Holds one datacenter location: its ID, description, status code, client count and a list of
 * RecordStatusModel entries.
 */
using System;
using System.Collections.Generic;

namespace AgentDataContracts
{
	[Serializable]
	public class DatacenterLocationModel
	{
		public int DatacenterLocationID { get; set; }

		public string Description { get; set; }

		public int RecordStatus { get; set; }

		public int ClientCount { get; set; }

		public List<RecordStatusModel> RecordStatuses { get; set; }
	}
}
