/*
 * Shared constant strings, grouped here under TypeNames.
 */
namespace Profiler.Models
{
	public static class ProfilerConstants
	{
		public static class TypeNames 
		{
			public const string TrackedFunction = "Tracked Function";
		}
	}
}
