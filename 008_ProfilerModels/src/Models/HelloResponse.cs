/*
 * Response to a hello call, carrying a device id as a string.
 */
using System;

namespace Profiler.Models.Models
{
	public class HelloResponse
	{
		public String DeviceId { get; set; }
	}
}
