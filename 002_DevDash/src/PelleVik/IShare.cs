/*
 * Contract to save a request and its JS trace by name, list saved traces and fetch one.
 */
using System.Collections.Generic;
using Profiler.Models;

namespace DevDash.PelleVik
{
	public interface IShare
	{
		string Save(IProfileRequest request, JSPerformanceTrace jsTrace, string name,
			IDictionary<string, string> form);
		IEnumerable<SavedTraceSummary> Traces(string filter = null);
		SavedTrace Get(string name);
	}
}
