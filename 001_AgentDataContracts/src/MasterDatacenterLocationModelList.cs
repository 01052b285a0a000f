/*
 * Wraps a list of DatacenterLocationModel entries in one property and has no serialization
 * attributes.
 */
using System.Collections.Generic;

namespace AgentDataContracts
{
	public class MasterDatacenterLocationModelList
	{
		public List<DatacenterLocationModel> DatacenterLocationList { get; set; }
	}

}
