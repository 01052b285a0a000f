/*
 * Form in which a trace is requested: raw, processed or saved.
 */
namespace Profiler.Models
{
	public enum TraceFormat
	{
		Raw = 0,
		Processed = 1,
		SavedTrace = 2
	}
}
