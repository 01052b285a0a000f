using System.Collections.Concurrent;
using System.Collections.Generic;
using Profiler.Models;
using PrileRix.Core.Models;

namespace PrileRix.Core
{
	/// <summary>
	/// Process-wide profiler settings and the caches the agent and the dashboard share.
	/// </summary>
	public static class ProfilerSettings
	{
		/// <summary>
		/// The profiler's CLSID (COR_PROFILER) and the one it replaced.
		/// </summary>
		public const string PROFILER_GUID = "{DE70E25C-02B5-4556-A837-8AA6FE502668}";
		public const string PROFILER_GUID_PREVIOUS = "{68130646-C19E-459E-8BF4-5137ED7B3FD7}";

		/// <summary>
		/// True when running inside the local dashboard rather than the agent.
		/// </summary>
		public static bool PrefixMode { get; set; }
		public static bool SkipUploads { get; set; }

		/// <summary>
		/// Parsed SQL statements waiting to be uploaded, in the order they were added.
		/// </summary>
		public static BlockingCollection<SqlStatement> SqlUploadQueue = new BlockingCollection<SqlStatement>();

		/// <summary>
		/// Known web apps keyed by "appId-siteId", known services by lower-cased physical path.
		/// </summary>
		public static ConcurrentDictionary<string, DeviceAppInfo> CachedWebApps = new ConcurrentDictionary<string, DeviceAppInfo>();
		public static ConcurrentDictionary<string, DeviceAppInfo> CachedServiceApps = new ConcurrentDictionary<string, DeviceAppInfo>();

		public static List<TransactionSetting> TransactionSettings = new List<TransactionSetting>();
	}
}
