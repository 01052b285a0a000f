/*
 * Results of a Windows event viewer scan: a status with a profiler CLSID, plus short-backed module
 * and scan states.
 */
namespace Profiler.Models
{
	public struct ScanEventViewerResult
	{
		public EventViewerScanResult Status;
		public string ProfilerCLSID;
	}

	/// <summary>
	/// Implicitly numbered 0, 1 and 2.
	/// </summary>
	public enum ModuleFound : short
	{
		NotFound = 0,
		Found,
		NotApplicable
	}
	public enum EventViewerScanResult : short
	{
		NotSet = 0,
		Unknown = 1,
		Success = 2,
		Failed = 3,
		WrongProfilerFailed = 4,
		WrongProfiler = 5,
		NotFound = 6,
		MultipleProfilerFound = 7
	}
}
