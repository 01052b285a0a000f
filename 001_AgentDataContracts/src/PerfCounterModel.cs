/*
 * Data contract for one performance counter category, holding its name, instance names and
 * counters. PerfCounterModel only serves as an outer class for the nesting.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
    public class PerfCounterModel
    {
		[DataContract]
		public class PerfCounterCat
		{
			[DataMember]
			public string CategoryName { get; set; }

			[DataMember]
			public List<string> InstanceList { get; set; }

			[DataMember]
			public List<PerfCounter> Counters { get; set; }

			[DataContract]
			public class PerfCounter
			{
				[DataMember]
				public string Name { get; set; }
			}
		}
    }
}
