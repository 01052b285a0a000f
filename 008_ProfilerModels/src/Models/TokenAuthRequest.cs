/*
 * Request to authenticate a device with an email address and a token.
 */
using System;

namespace Profiler.Models.Models
{
	public class TokenAuthRequest
	{
		public Guid DeviceId { get; set; }
		public string EmailAddress { get; set; }
		public string Token { get; set; }
	}
}
