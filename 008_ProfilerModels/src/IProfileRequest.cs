/*
 * Contract for a recorded profiled request: identity and environment strings, a props dictionary,
 * timing, a nested frame tree in stacks, SQL statements, item lists and call counters.
 */
using System.Collections.Generic;

namespace Profiler.Models
{
	public interface IProfileRequest
	{
		string lang { get; set; }
		string host { get; set; }
		string urlKey { get; set; }
		string appName { get; set; }
		string env { get; set; }
		string id { get; set; }
		string requestUniqueId { get; set; }
		Dictionary<string, string> props { get; set; }
		/// <summary>
		/// GetTimeTakenSecs divides reqEnd minus reqBegin by 1000 and reports the result as
		/// seconds, and returns null unless both are set.
		/// </summary>
		decimal? reqBegin { get; set; }
		decimal? reqEnd { get; set; }
		List<Frame> stacks { get; set; }
		int? threadId { get; set; }
		string requestType { get; set; }
		bool async { get; set; }
		int? cdid { get; set; }
		int? cdappid { get; set; }
		int? cdwebappid { get; set; }
		int? cdserviceid { get; set; }
		decimal? apdexTarget { get; set; }
		bool? isbackground { get; set; }
		List<SqlStatement> SqlStatements { get; set; }
		List<Item> MainItems { get; set; }
		List<Item> DetailItems { get; set; }
		int WSCalls { get; set; }
		int CacheCalls { get; set; }
		int DBCalls { get; set; }
		int Errors { get; set; }
		int SuggestionCount { get; set; }
	}
}
