using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
	/// <summary>
	/// Alert raised by a monitor over a time range. No member is marked DataMember, so
	/// data-contract serialization writes none of them.
	/// </summary>
	[Serializable]
	[DataContract]
	public class MonitorAlertResult
	{
		public Int32 MonitorId { get; set; }

		public Int32 AlertSeverityId { get; set; }

		public Int32 ClientId { get; set; }

		public String AlertDetailData { get; set; }

		/// <summary>
		/// Plain text version of the alert summary.
		/// </summary>
		public String PlainTextMessage { get; set; }

		public DateTimeOffset StartTime { get; set; }

		public DateTimeOffset EndTime { get; set; }

		public Int32 AlertLifeSpanId { get; set; }
	}
}
