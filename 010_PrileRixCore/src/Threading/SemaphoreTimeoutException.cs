using System;

namespace PrileRix.Core.Threading
{
	/// <summary>
	/// thrown when a Semaphore is not released within the given timeout
	/// </summary>
	public sealed class SemaphoreTimeoutException : TimeoutException
	{
		public SemaphoreTimeoutException(string message)
			: base(message)
		{
		}

		public SemaphoreTimeoutException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
