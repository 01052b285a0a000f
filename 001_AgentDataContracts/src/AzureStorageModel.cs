/*
 * Storage account record whose ID, name and both access keys are data members.
 * DataContractSerializer writes only those four.
 */
using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
	[DataContract]
	[Serializable]
	public class AzureStorageModel
	{
		[DataMember]
		public int AzureStorageID { get; set; }

		[DataMember]
		public string StorageName { get; set; }

		[DataMember]
		public string PrimaryAccessKey { get; set; }

		[DataMember]
		public string SecondaryAccessKey { get; set; }

        /// <summary>
        /// These three lack DataMember, so data-contract output drops them, while [Serializable]
        /// formatters still carry them.
        /// </summary>
        public int ClientCount { get; set; }
		public int DataCenterLocationID { get; set; }
		public int RecordStatus { get; set; }
	}
}
