/*
 * Kinds of remote trace response, with explicit values 0 to 11, so reordering members keeps their
 * numbers.
 */
namespace Profiler.Models
{
	public enum RemoteTraceResponseType
	{
		Unknown = 0,
		Belnonia = 1,
		Agent = 2,
		Authorized = 3,
		Unauthorized = 4,
		Teaser = 5,
		TeaserTrial = 6,
		Error = 7,
		Unauthenticated = 8,
		Ping = 9,
		Pong = 10,
		OK = 11,
	}
}
