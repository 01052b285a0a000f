/*
 * Carries three string data members as a data contract: an account, an encrypted key and a
 * container name.
 */
using System.Runtime.Serialization;

namespace AgentDataContracts
{
	[DataContract]
	public class GetFileRequestJobResponse
	{

		[DataMember]
		public string AzureAccount { get; set; }

		[DataMember]
		public string EncryptedAzureKey { get; set; }

		[DataMember]
		public string ContainerName { get; set; }
	}
}
