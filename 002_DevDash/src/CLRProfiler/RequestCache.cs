using System.Collections.Concurrent;
using System.Collections.Generic;
using CLRProfiler.Models;
using CLRProfiler.Models.ProfileDataSource;

namespace CLRProfiler
{
	/// <summary>
	/// Requests begun in the logs and not yet finished, by request id.
	/// </summary>
	public static class RequestCache
	{
		public static ConcurrentDictionary<string, RequestContextCache> Items { get; set; } = new ConcurrentDictionary<string, RequestContextCache>();
	}

	/// <summary>
	/// The profiled processes whose log folders the background loop saw on its last pass.
	/// </summary>
	public static class DataSourceManager
	{
		public static List<ProfileDataSource> Sources { get; set; } = new List<ProfileDataSource>();
	}
}
