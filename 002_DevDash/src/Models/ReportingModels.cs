using System;
using System.Collections.Generic;
using System.Linq;
using Encryption = Knock.Tools.Encryption;
using Profiler.UIConverters;
using Newtonsoft.Json;
using Profiler.Models;

namespace DevDash.Models
{
	#region - Map

	/// <summary>
	/// store credentials for the user so we can share and view traces online
	/// </summary>
	public class Password
	{
		/// <summary>
		/// Holds the password in plain text as it is given.
		/// </summary>
		public string pw { get; set; }
	}

	/// <summary>
	/// Summary of an assembly
	/// </summary>
	public class AssemblySummary
	{
		public string path { get; set; }
		public string fullname { get; set; }
		public string name { get; set; }
		public string version { get; set; }
		/// <summary>
		/// exceptions lists several load messages and exception holds a single one; both may be
		/// set.
		/// </summary>
		public string[] exceptions { get; set; }
		public string exception { get; set; }
		/// <summary>
		/// This is a count of types, unlike AssemblyMap.types, which holds the type details.
		/// </summary>
		public int types { get; set; }
	}
	/// <summary>
	/// detailed info about an assembly
	/// </summary>
	public class AssemblyMap
	{
		public string path { get; set; }
		public string fullname { get; set; }
		public string name { get; set; }
		public string version { get; set; }
		public string[] dependencies { get; set; }
		public TypeMap[] types { get; set; }
	}
	public class TypeMap
	{
		public string name { get; set; }
		public string[] inheritance { get; set; }
		public string[] interfaces { get; set; }
		public string[] methods { get; set; }
	}

	public class ConfigMap
	{
		public string Class { get; set; }
		public string Method { get; set; }
		public string Comment { get; set; }
		public List<string> AppIds { get; set; }
	}

    public class UiProfileTraceViewModel
    {
        /// <summary>
        /// Explicit names keep the JSON keys fixed even if the properties are renamed.
        /// </summary>
        [JsonProperty(PropertyName = "Trace")]
        public UIProfileTrace Trace { get; set; }
        [JsonProperty(PropertyName = "LicenseType")]
        public LicenseType LicenseType { get; set; }
    }

    /// <summary>
    /// a rolling summary with all events from the past n seconds
    /// </summary>
    public class AppSummary
    {
	    /// <summary>
	    /// EpochMs and TimePeriod both mark the summary's time; nothing here keeps them in step.
	    /// </summary>
	    public long EpochMs { get; set; }
        public DateTime TimePeriod { get; set; }
        public List<Item> Items { get; set; }
        public long RequestCount { get; set; }
        public double TotalTime { get; set; }
        /// <summary>
        /// Marks whether the summary differs from the last one reported.
        /// </summary>
        public bool Changed { get; set; }

        /// <summary>
        /// record to represent a DB or REST call
        /// </summary>
        public class Item
        {
            public long Count { get; set; }
            /// <summary>
            /// such as "sql" or "rest"
            /// </summary>
            public string ItemType { get; set; }
            public double TotalTime { get; set; }
            /// <summary>
            /// AvgItemTime is TotalTime divided by Count for this item type, for example 300 ms
            /// over 3 calls is 100 ms.
            /// </summary>
            public double AvgItemTime { get; set; }
            public double AvgOverallTime { get; set; }
        }
    }
	#endregion

	#region - Settings
	/// <summary>
	/// Holds only the editable settings, without the encrypted identifiers or account data of
	/// DashSettings.
	/// </summary>
	public class DashSettingsModel
	{
		public int Port { get; set; }
		public int CacheSize { get; set; }
		public int MaxCacheAgeMins { get; set; }
		public bool DebugLogs { get; set; }
		public bool TraceLogs { get; set; }
		public bool RawUrls { get; set; }
		public bool ShowSuggestions { get; set; }
	}

	/// <summary>
	/// the settings model used by the UI
	/// </summary>
	public class DashSettings
	{
		public string WebServerHostName { get; set; }    

		public int Port { get; set; }

		public int CacheSize { get; set; }


		public int MaxCacheAgeMins { get; set; }


		public bool DebugLogs { get; set; }


		public bool TraceLogs { get; set; }
		public bool RawUrls { get; set; }
		public bool ShowSuggestions { get; set; }
		public bool ProfileDotnet { get; set; }
		public bool ProfileJava { get; set; }

		/// <summary>
		/// encrypted new user id. Not to be persisted to settings ui
		/// </summary>
		public string EncryptedUserID { get; set; }

		/// <summary>
		/// main device id. not to be persisted to settings ui
		/// </summary>
		public string EncryptedDeviceID { get; set; }

		/// <summary>
		/// Stored encrypted; the matching plain values are read through the properties below.
		/// </summary>
		public string EncryptedEmail { get; set; }
		public string EncryptedAuthToken { get; set; }
		public string AnonymousID { get; set; }

		/// <summary>
		/// Each get decrypts and each set encrypts with the shared key and IV, so only the
		/// encrypted form is stored.
		/// </summary>
		public string DeviceID
		{
			get
			{
				return Encryption.Decrypt(EncryptedDeviceID, SettingsManager.EncKey, SettingsManager.EncIV);
			}
			set
			{
				EncryptedDeviceID = Encryption.Encrypt(value, SettingsManager.EncKey, SettingsManager.EncIV);
			}
		}

		/// <summary>
		/// Read-only; it can only change through EncryptedUserID.
		/// </summary>
		public string RegisteredUserID
		{
			get
			{
				return Encryption.Decrypt(this.EncryptedUserID, SettingsManager.EncKey, SettingsManager.EncIV);
			}
		}

		public string AuthToken
		{
			get
			{
				return Encryption.Decrypt(this.EncryptedAuthToken, SettingsManager.EncKey, SettingsManager.EncIV);
			}
		}

		public string Email
		{
			get
			{
				return Encryption.Decrypt(this.EncryptedEmail, SettingsManager.EncKey, SettingsManager.EncIV);
			}
		}

		public AccountData AccountData { get; set; }
	}
	#endregion

}
