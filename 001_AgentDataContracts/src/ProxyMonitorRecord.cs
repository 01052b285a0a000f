/*
 * Defines MonitorRecord, a data contract holding a monitor's type, target device, schedule,
 * config, credentials and severity thresholds. It also defines AlertSeverityRecord, one threshold
 * row in the SeverityThresholds list. The copy constructor copies each property, including
 * ApplicationName and QueuedTime, which the contract does not carry. DeviceIdentifier is computed
 * from the device name or address.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace AgentDataContracts
{
	#region WCF Data Classes

	[Serializable]
	[DataContract]
	public class MonitorRecord
	{
		public MonitorRecord()
		{
		}
		/// <summary>
		/// The list in SeverityThresholds is assigned by reference, so both records share one list
		/// and a change through either is seen by both. A null copy throws on the first assignment.
		/// </summary>
		public MonitorRecord(MonitorRecord copy)
		{
			ApplicationIdentity = copy.ApplicationIdentity;
			ApplicationName = copy.ApplicationName;
			AuthenticationVaultId = copy.AuthenticationVaultId;
			ClientDeviceApplicationID = copy.ClientDeviceApplicationID;
			ClientDeviceID = copy.ClientDeviceID;
			ClientID = copy.ClientID;
			ClientScheduleID = copy.ClientScheduleID;
			DeviceAddress = copy.DeviceAddress;
			DeviceName = copy.DeviceName;
			DeviceTypeID = copy.DeviceTypeID;
			MonitorBatchTypeID = copy.MonitorBatchTypeID;
			MonitorConfig = copy.MonitorConfig;
			MonitorDescription = copy.MonitorDescription;
			MonitorID = copy.MonitorID;
			MonitorTypeID = copy.MonitorTypeID;
			NextCheck = copy.NextCheck;
			Password = copy.Password;
			QueuedTime = copy.QueuedTime;
			SeverityThresholds = copy.SeverityThresholds;
			SimpleScheduleSeconds = copy.SimpleScheduleSeconds;
			ThresholdsAreDescending = copy.ThresholdsAreDescending;
			Username = copy.Username;
			Z01_GroupMonitorID = copy.Z01_GroupMonitorID;
			GroupConfigItem = copy.GroupConfigItem;
		}

		[DataMember]
		public int MonitorID { get; set; }

		[DataMember]
		public int ClientID { get; set; }

		[DataMember]
		public Int16 MonitorTypeID { get; set; }

		[DataMember]
		public Int16? MonitorBatchTypeID { get; set; }

		[DataMember]
		public Int16? DeviceTypeID { get; set; }

		[DataMember]
		public string MonitorDescription { get; set; }

		[DataMember]
		public int? SimpleScheduleSeconds { get; set; }

		[DataMember]
		public int ClientDeviceID { get; set; }

		[DataMember]
		public int? ClientDeviceApplicationID { get; set; }

		[DataMember]
		public int? ClientScheduleID { get; set; }

		[DataMember]
		public string DeviceAddress { get; set; }

		[DataMember]
		public string DeviceName { get; set; }

		/// <summary>
		/// Falls back to DeviceAddress when DeviceName is null or empty; e.g. name "" and address
		/// "host-a" give "host-a". It is not serialized and is recomputed from the two fields.
		/// </summary>
		public string DeviceIdentifier { get { return !String.IsNullOrEmpty(DeviceName)?DeviceName:DeviceAddress; } }
		/// <summary>
		/// Has no DataMember, so it is not sent; only the copy constructor carries it over.
		/// </summary>
		public string ApplicationName { get; set; }

		[DataMember]
		public string ApplicationIdentity { get; set; }

		[DataMember]
		public DateTimeOffset? NextCheck { get; set; }

		[DataMember]
		public string MonitorConfig { get; set; }

		[DataMember]
		public string Username { get; set; }

		[DataMember]
		public string Password { get; set; }

		[DataMember]
		public List<AlertSeverityRecord> SeverityThresholds { get; set; }

		[DataMember]
		public bool ThresholdsAreDescending { get; set; }

		/// <summary>
		/// Has no DataMember either, so it is local only and is lost in contract serialization.
		/// </summary>
		public DateTime? QueuedTime { get; set; }

		[DataMember]
		public int? AuthenticationVaultId { get; set; }

		[DataMember]
		public int? Z01_GroupMonitorID { get; set; }

		/// <summary>
		/// Members without Order are written first, in alphabetical order; Order 21 places this
		/// member after all of them.
		/// </summary>
		[DataMember(Order = 21)]
		public string GroupConfigItem { get; set; }
	}
	#endregion WCF Data

	[Serializable]
	[DataContract]
	public class AlertSeverityRecord
	{
		[DataMember]
		public int MonitorAlertSeverityID { get; set; }
		[DataMember]
		public int AlertSeverityLevel { get; set; }

		/// <summary>
		/// Obsolete as an error, so any code that reads or writes it fails to compile. It remains a
		/// DataMember, and the serializer still handles it through reflection.
		/// </summary>
		[Obsolete("Do not use", true)]
		[DataMember]
		public string Threshold { get; set; }

		[DataMember]
		public decimal? ThresholdNumeric { get; set; }

		[DataMember]
		public bool IsResultOrderDescending { get; set; }

		[DataMember]
		public string ThresholdStatus { get; set; }

		[DataMember]
		public bool? NegateThresholdStatus { get; set; }

		[DataMember]
		public int? Precedence { get; set; }

		[DataMember]
		public short? ComparisonOperatorID { get; set; }

		[DataMember]
		public decimal? AltThreshold { get; set; }
	}
}
