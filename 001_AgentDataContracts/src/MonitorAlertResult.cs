using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
	/// <summary>
	/// Alert raised by a monitor over a time range.
	/// </summary>
	[Serializable]
	[DataContract]
	public class MonitorAlertResult
	{
		[DataMember]
		public Int32 MonitorId { get; set; }

		[DataMember]
		public Int32 AlertSeverityId { get; set; }

		[DataMember]
		public Int32 ClientId { get; set; }

		[DataMember]
		public String AlertDetailData { get; set; }

		/// <summary>
		/// Plain text version of the alert summary.
		/// </summary>
		[DataMember]
		public String PlainTextMessage { get; set; }

		[DataMember]
		public DateTimeOffset StartTime { get; set; }

		[DataMember]
		public DateTimeOffset EndTime { get; set; }

		[DataMember]
		public Int32 AlertLifeSpanId { get; set; }
	}
}
