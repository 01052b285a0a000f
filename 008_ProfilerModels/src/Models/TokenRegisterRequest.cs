/*
 * Request to register a device with an email address and a token.
 */
using System;

namespace Profiler.Models.Models
{
	public class TokenRegisterRequest
	{
		public Guid DeviceId { get; set; }
		public string EmailAddress { get; set; }
		public string Token { get; set; }

	}
}
