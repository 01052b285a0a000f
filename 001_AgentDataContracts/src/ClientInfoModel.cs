/*
 * Client account record. Only ClientID, ClientName, ClientAgentID, ClientDeviceID,
 * ClientServicePassword, VaultKey, VaultIV and MaxServers are data members, so
 * DataContractSerializer writes just those. Billing, trial, password history, account type and
 * feature flags stay out of that form.
 */
using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
	[Serializable]
	[DataContract]
	public class ClientInfoModel
	{
		/// <summary>
		/// Not data members, so they are left out of data-contract output.
		/// </summary>
		public bool loginValid { get; set; }
		public Int32 UserId { get; set; }

		[DataMember]
		public Int32 ClientID { get; set; }

		[DataMember]
		public String ClientName { get; set; }

		[DataMember]
		public Int32 ClientAgentID { get; set; }

		[DataMember]
		public Int32 ClientDeviceID { get; set; }

		[DataMember]
		public String ClientServicePassword { get; set; }

		public Int32? ClientLocationID { get; set; }

		[DataMember]
		public String VaultKey { get; set; }

		[DataMember]
		public String VaultIV { get; set; }

		[DataMember]
		public Int32? MaxServers { get; set; }

		public string ChargifyProductHandle { get; set; }
		public DateTime? BetaExpirationDate { get; set; }
		public DateTimeOffset? TrialExpiration { get; set; }
		public Int16 RecordStatus { get; set; }
		public Int32 ChargifyID { get; set; }
		public Boolean IsTempPassword { get; set; }
		public DateTime? LastPasswordChangedDate { get; set; }
		public AccountType AccountType { get; set; }
		public DateTime? DeprovisionDate { get; set; }
		public Boolean Ready { get; set; }
		public Boolean HasAgentBeenInstalled { get; set; }
		/// <summary>
		/// Nullable, so null stands for unset and stays distinct from false or zero.
		/// </summary>
		public Boolean? HideExceptionsInTraces { get; set; }
		public Int16? APMExceptionCollection { get; set; }
	}
}
