using System;



namespace DevDash
{
	/// <summary>
	/// Turns a built URI into the final address string.
	/// </summary>
	public interface IUrlResolver
	{
		string Resolve(UriBuilder uri);
	}
	/// <summary>
	/// "bucket" of resources that can be resolved
	/// </summary>
	public enum ResourceType
	{
		/// <summary>
		/// Numbers start at 1, so 0 means no bucket was set.
		/// </summary>
		Suggestions = 1,
		TraceListBanners = 2,
		MarketingTraceOpenedPopup = 3
	}
	
}
