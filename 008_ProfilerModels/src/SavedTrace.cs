/*
 * Saved trace documents. The JSON Order values put the Author, Machine and Summary fields (1–3)
 * first, then Trace (999) and JS (1000).
 */
using System;
using Newtonsoft.Json;
namespace Profiler.Models
{
	public class SavedTrace : SavedTraceBase
	{
		[JsonProperty(Order = 999)]
		public SavedProfileTrace Trace { get; set; }

		[JsonProperty(Order = 1000)]
		public JSPerformanceTrace JS { get; set; }
	}

	/// <summary>
	/// List entry that adds a file name and a creation time to the shared base fields.
	/// </summary>
	public class SavedTraceSummary : SavedTraceBase
	{
		public string File { get; set; }
		public DateTime Created { get; set; }
	}

	public abstract class SavedTraceBase
	{
		[JsonProperty(Order = 1)]
		public string Author { get; set; }

		[JsonProperty(Order = 2)]
		public string Machine { get; set; }

		[JsonProperty(Order = 3)]
		public RequestSummary Summary { get; set; }
	}
}
