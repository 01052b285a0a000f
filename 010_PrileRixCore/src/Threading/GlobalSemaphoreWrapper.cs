using System;
using System.Threading;

namespace PrileRix.Core.Threading
{
	/// <summary>
	/// Wraps a global Semaphore to provide a simple using based interface
	/// </summary>
	public sealed class GlobalSemaphoreWrapper : IDisposable
	{
		private bool _hasHandle;
		private Semaphore _semaphore;

		private readonly string _semaphoreTimeoutMessage;
		private const string SemaphoreTimeoutMessageDefault = "Timeout waiting for exclusive access on Semaphore";

		/// <param name="resourceName">name of the semaphore</param>
		/// <param name="timeout">how long to wait for the semaphore</param>
		/// <param name="timeoutMessage">optional override for the standard semaphore timeout message</param>
		/// <exception cref="SemaphoreTimeoutException">thrown when the timeout expires</exception>
		public GlobalSemaphoreWrapper(string resourceName, TimeSpan timeout, string timeoutMessage = null)
		{
			_semaphoreTimeoutMessage = timeoutMessage;
			Init(resourceName);
			try
			{
				AquireLock(timeout);
			}
			catch
			{
				// The caller never gets this instance to dispose, so the handle is closed here.
				Dispose();
				throw;
			}
		}

		public void Dispose()
		{
			if (_semaphore == null)
			{
				return;
			}

			// A failed wait throws from the constructor, so Dispose only sees a held handle after
			// a successful acquire.
			if (_hasHandle)
			{
				_semaphore.Release();
			}

			_semaphore.Dispose();
		}

		private void AquireLock(TimeSpan timeout)
		{
			// A negative span would be rejected by WaitOne, except minus one millisecond, which
			// means wait forever; this check forbids both.
			if (timeout.TotalMilliseconds < 0)
			{
				throw new ArgumentOutOfRangeException("timeout", "timeout must be zero or greater");
			}

			// Records whether the slot was taken, so Dispose releases only what this instance
			// holds.
			_hasHandle = _semaphore.WaitOne(timeout);

			if (_hasHandle == false)
			{
				throw new SemaphoreTimeoutException(
					!string.IsNullOrWhiteSpace(_semaphoreTimeoutMessage)
						? _semaphoreTimeoutMessage
						: SemaphoreTimeoutMessageDefault);
			}
		}

		private void Init(string resourceName)
		{
			// The Global prefix makes the semaphore visible to every session on the machine; the
			// doubled braces give "PrileRixCore_{name}".
			var semaphoreName = string.Format(@"Global\PrileRixCore_{{{0}}}", resourceName);

			// Opens the existing one when another process made it first, so all share one count of
			// one.
			if (!Semaphore.TryOpenExisting(semaphoreName, out _semaphore))
			{
				// (InitialCount, MaximumCount, Name)
				_semaphore = new Semaphore(1, 1, semaphoreName);
			}
		}
	}
}
