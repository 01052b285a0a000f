/*
 * Holds one monitor result as an ordered data contract, along with a computed size estimate and
 * three static lookups keyed by monitor type ID. Size adds a fixed 360 to the lengths of the five
 * string members. IsResultDescending and IsMonitorConfigNeededForResult check a type ID against
 * fixed lists. GetMonitorConfigIfNeededForResult either passes the config through or returns null,
 * based on a list of its own.
 */
using System;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
	[Serializable]
	[DataContract]
	public class MonitorResult2
	{
		[DataMember(Order = 0)]
		public int MonitorID { get; set; }

		[DataMember(Order = 1)]
		public int ClientID { get; set; }

		[DataMember(Order = 2)]
		public int? ClientDeviceId { get; set; }


		[DataMember(Order = 3)]
		public string ResultText { get; set; }

		[DataMember(Order = 4)]
		public double? ResultNumeric { get; set; }

		[DataMember(Order = 5)]
		public string ResultStatus { get; set; }

		[DataMember(Order = 6)]
		public string MonitorConfig { get; set; }

		[DataMember(Order = 7)]
		public string ExceptionMessage { get; set; }

		[DataMember(Order = 8)]
		public DateTimeOffset NextCheck { get; set; }

		[DataMember(Order = 9)]
		public DateTimeOffset CheckStarted { get; set; }

		[DataMember(Order = 10)]
		public int? ResultSeverityId { get; set; }

		[DataMember(Order = 11)]
		public string SparkLineData { get; set; }

		[DataMember(Order = 12)]
		public int? MonitorTypeId { get; set; }

		[DataMember(Order = 13)]
		public int? Count { get; set; }

		[DataMember(Order = 14)]
		public int GroupMonitorID { get; set; }

		[DataMember(Order = 15)]
		public int? IntervalSeconds { get; set; }
		/// <summary>
		/// A null string counts as zero length. Example: ResultText "CPU 42%" (7), ResultStatus
		/// "OK" (2) and the other three null give 360 + 9 = 369. The property is ignored, so it is
		/// never serialized.
		/// </summary>
		[IgnoreDataMember]
		public long Size { get { return 360 + (ResultText ?? string.Empty).Length + (ResultStatus ?? string.Empty).Length + (MonitorConfig ?? string.Empty).Length + (ExceptionMessage ?? string.Empty).Length + (SparkLineData ?? string.Empty).Length; } }



		/// <summary>
		/// Returns true only for type IDs 6, 35, 143 and 146; for example, 35 gives true and 36
		/// gives false.
		/// </summary>
		public static bool IsResultDescending(int monitorTypeID)
		{
			switch (monitorTypeID)
			{
				case 6:
				case 35:
				case 143:
				case 146:
					return true;
				default:
					return false;
			}
		}

		public static bool IsMonitorConfigNeededForResult(int monitorTypeID)
		{
			switch (monitorTypeID)
			{
				case 8:
				case 26:
				case 39:
				case 52:
				case 58:
				case 59:
				case 60:
				case 61:
				case 62:
				case 100:
				case 103:
				case 105:
				case 107:
				case 108:
				case 112:
				case 125:
					return true;

				default:
					return false;
			}
		}

		/// <summary>
		/// This list differs from IsMonitorConfigNeededForResult: it also passes 0 and every ID
		/// above 147, and it returns null for 39, 52 and 61. Example: (cfg, 150) returns cfg, and
		/// (cfg, 39) returns null.
		/// </summary>
		public static string GetMonitorConfigIfNeededForResult(string monitorConfig, int monitorTypeID)
		{
			switch (monitorTypeID)
			{
				case 0:
				case 8:
				case 26:
				case 58:
				case 59:
				case 60:
				case 62:
				case 100:
				case 103:
				case 105:
				case 107:
				case 108:
				case 112:
				case 125:
					return monitorConfig;
				default:
					return monitorTypeID > 147 ? monitorConfig : null;
			}
		}
	}
}
