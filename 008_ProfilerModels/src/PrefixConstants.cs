/*
 * Shared header names for the token, prefix id and demo exchange, plus a default client port
 * number.
 */
namespace Profiler.Models
{
	public static class PrefixConstants
	{
		public const string NextTokenHeaderName = "x-belnonia-next-authtoken";
		public const string PrefixIdHeaderName = "x-belnonia-prefix-id";
		public const string AuthTokenHeaderName = "x-belnonia-prefix-auth";
		public const string DemoTokenHeaderName = "x-belnonia-prefix-demo";
		public const int DefaultClientPort = 2012;

	}
}
