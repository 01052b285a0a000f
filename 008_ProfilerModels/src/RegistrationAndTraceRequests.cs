/*
 * Request and response shapes for device registration and for fetching or finding stored traces.
 */
using System;

namespace Profiler.Models
{
	public class RegisterRequest
	{
		public string hkey { get; set; }
		public string email { get; set; }
		public Guid deviceID { get; set; }
		public string version { get; set; }
		public int prefixport { get; set; }
	}
	public class RegisterResponse : ResponseBase
	{
		public PingResponse UserInfo { get; set; }
	}

	public class GetTableTraceRequest
	{
		/// <summary>
		/// A new request asks for the Processed format unless format is set later.
		/// </summary>
		public GetTableTraceRequest()
		{
			format = TraceFormat.Processed;
		}
		public string requestID { get; set; }

		public string key { get; set; }

		public string header { get; set; }

		public DateTime? requestDateUtc { get; set; }

		public TraceFormat format { get; set; }

		/// <summary>
		/// Kept alongside format, which is the property to use.
		/// </summary>
		[Obsolete("use format property")]
		public bool? converted { get; set; }
	}

	public class FindTraceRequest
	{
		public DateTime? requestDateUtc { get; set; }

		public string TraceKey { get; set; }
	}

}
