/*
 * Carries the outcome of one monitor check as an ordered data contract: timings, client, agent and
 * device IDs, result values, config and diagnostics. MonitorTaskRecord adds a result GUID. Clone
 * gives a copy whose fields can change without touching the original. ExceptionCaught is held on
 * the agent side and is not part of the contract.
 */
using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
	[Serializable]
	[DataContract]
	public class MonitorTaskResult : ICloneable
	{
        [DataMember(Order = 0)]
		public string AlertDiagnosticXml { get; set; }

		[DataMember(Order = 1)]
		public DateTimeOffset CheckFinished { get; set; }

		[DataMember(Order = 2)]
		public DateTimeOffset CheckStarted { get; set; }

		[DataMember(Order = 3)]
		public int ClientAgentID { get; set; }

		[DataMember(Order = 4)]
		public int? ClientDeviceID { get; set; }

		[DataMember(Order = 5)]
		public int ClientID { get; set; }

		[DataMember(Order = 6)]
		public string DeviceName { get; set; }

		[DataMember(Order = 7)]
		public string ExceptionMessage { get; set; }

		[DataMember(Order = 8)]
		public bool IsFakeResult { get; set; }

		[DataMember(Order = 9)]
		public string MonitorConfig { get; set; }

		[DataMember(Order = 10)]
		public int MonitorID { get; set; }

		[DataMember(Order = 11)]
		public DateTimeOffset NextCheck { get; set; }

		[DataMember(Order = 12)]
		public DateTimeOffset? PreviousScheduledTime { get; set; }

		[DataMember(Order = 13)]
		public decimal? ResultNumeric { get; set; }

		[DataMember(Order = 14)]
		public string ResultStatus { get; set; }

		[DataMember(Order = 15)]
		public string ResultText { get; set; }

		[DataMember(Order = 16)]
		public string Sparkline { get; set; }

		/// <summary>
		/// Orders 100 and 101 place these after every member ordered 0 to 16.
		/// </summary>
		[DataMember(Order = 100)]
		public int? ResultSeverityId { get; set; }

		[DataMember(Order = 101)]
		public int? Count { get; set; }

		/// <summary>
		/// Copies each field as is: strings, numbers and dates become independent, but the clone
		/// shares the same ExceptionCaught object. Called on a MonitorTaskRecord, it returns a
		/// MonitorTaskRecord that includes MonitorResultId; callers must cast the returned object.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}

		#region Agent only fields - not part of serialization
		/// <summary>
		/// Not a DataMember, so it is null after contract deserialization.
		/// </summary>
		Exception _ExceptionCaught = null;

		public Exception ExceptionCaught { get { return _ExceptionCaught; } set { _ExceptionCaught = value; } }
		#endregion
	}

	[Serializable]
	[DataContract]
	public class MonitorTaskRecord : MonitorTaskResult
	{
		/// <summary>
		/// It has no Order, but DataContractSerializer writes base-class members first, so this
		/// member comes after all of them.
		/// </summary>
		[DataMember]
		public Guid MonitorResultId { get; set; }
	}//MonitorTaskRecord
}
