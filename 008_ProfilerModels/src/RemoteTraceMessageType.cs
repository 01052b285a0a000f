namespace Profiler.Models
{
	/// <summary>
	/// Uknown is 0 and the default. The rest are numbered implicitly 1 to 10, so inserting a member
	/// shifts every later value.
	/// </summary>
	public enum RemoteTraceMessageType
	{
		Uknown = 0,
		Ready,
		Status,
		Done,
		TeaseTrial,
		Tease,
		Warning,
		Error,
		NoLongerCached,
		Hide,
		Unauthorized
	}
}
