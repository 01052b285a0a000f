/*
 * Concrete, settable implementation of IProfileRequest that is used as the saved form of a
 * profiled request. It holds its frame tree in stacks, which the ProfileRequestExtensions searches
 * walk through each frame's own stacks. Its timing bounds feed GetTimeTakenSecs, and its SQL list
 * feeds TotalSqlTime.
 */
using System.Collections.Generic;

namespace Profiler.Models
{
	public class SavedProfileTrace : IProfileRequest
	{
		public string lang { get; set; }
		public string urlKey { get; set; }
		public string appName { get; set; }
		public string host { get; set; }
		public string env { get; set; }
		public string id { get; set; }
		public string requestUniqueId { get; set; }
		public Dictionary<string, string> props { get; set; }
		/// <summary>
		/// GetTimeTakenSecs needs both bounds set and reqEnd not before reqBegin.
		/// </summary>
		public decimal? reqBegin { get; set; }
		public decimal? reqEnd { get; set; }
		public List<Frame> stacks { get; set; }
		public int? threadId { get; set; }
		public string requestType { get; set; }
		public bool async { get; set; }
		public int? cdid { get; set; }
		public int? cdappid { get; set; }
		public int? cdwebappid { get; set; }
		public int? cdserviceid { get; set; }

		/// <summary>
		/// Apdex Target in ms
		/// </summary>
		public decimal? apdexTarget { get; set; }

		/// <summary>
		/// Indicates that this request is a background request.
		/// </summary>
		public bool? isbackground { get; set; }
		/// <summary>
		/// TotalSqlTime sums timeTaken over this list and treats null as 0.
		/// </summary>
		public List<SqlStatement> SqlStatements { get; set; }
		public List<Item> MainItems { get; set; }
		public List<Item> DetailItems { get; set; }
		public int WSCalls { get; set; }
		public int CacheCalls { get; set; }
		public int DBCalls { get; set; }
		public int Errors { get; set; }
		public int SuggestionCount { get; set; }
	}


}
