// Stand-in for the Enterprise Library transient fault handling block
// (Microsoft.Practices.TransientFaultHandling, not served here): the members TransientFaults uses.
// A policy runs an action, and while the detection strategy calls the failure transient and the
// retry strategy still gives a delay, raises Retrying, waits that delay and runs it again.
using System;
using System.Threading;

namespace Microsoft.Practices.TransientFaultHandling
{
    public interface ITransientErrorDetectionStrategy
    {
        bool IsTransient(Exception ex);
    }

    public class RetryingEventArgs : EventArgs
    {
        public RetryingEventArgs(int currentRetryCount, TimeSpan delay, Exception lastException)
        {
            CurrentRetryCount = currentRetryCount;
            Delay = delay;
            LastException = lastException;
        }

        public int CurrentRetryCount { get; }
        public TimeSpan Delay { get; }
        public Exception LastException { get; }
    }

    public abstract class RetryStrategy
    {
        /// <summary>When set, the first retry starts at once, without its delay.</summary>
        public bool FastFirstRetry { get; set; }

        /// <summary>The wait before retry number retryCount (from 1), or null when no retry is left.</summary>
        public abstract TimeSpan? GetDelay(int retryCount);
    }

    public class FixedInterval : RetryStrategy
    {
        private readonly int retryCount;
        private readonly TimeSpan retryInterval;

        public FixedInterval(int retryCount, TimeSpan retryInterval)
        {
            this.retryCount = retryCount;
            this.retryInterval = retryInterval;
        }

        public override TimeSpan? GetDelay(int retry)
        {
            return retry <= retryCount ? retryInterval : (TimeSpan?)null;
        }
    }

    /// <summary>Waits minBackoff + (2^(n-1) - 1) * deltaBackoff before retry n, capped at maxBackoff.</summary>
    public class ExponentialBackoff : RetryStrategy
    {
        private readonly int retryCount;
        private readonly TimeSpan minBackoff, maxBackoff, deltaBackoff;

        public ExponentialBackoff(int retryCount, TimeSpan minBackoff, TimeSpan maxBackoff, TimeSpan deltaBackoff)
        {
            this.retryCount = retryCount;
            this.minBackoff = minBackoff;
            this.maxBackoff = maxBackoff;
            this.deltaBackoff = deltaBackoff;
        }

        public override TimeSpan? GetDelay(int retry)
        {
            if (retry > retryCount)
                return null;
            var delay = minBackoff + TimeSpan.FromTicks(deltaBackoff.Ticks * ((1L << (retry - 1)) - 1));
            return delay < maxBackoff ? delay : maxBackoff;
        }
    }

    public class RetryPolicy
    {
        /// <summary>Runs the action once and lets every failure through.</summary>
        public static readonly RetryPolicy NoRetry = new RetryPolicy(null, null);

        private readonly ITransientErrorDetectionStrategy detection;
        private readonly RetryStrategy strategy;

        public RetryPolicy(ITransientErrorDetectionStrategy errorDetectionStrategy, RetryStrategy retryStrategy)
        {
            detection = errorDetectionStrategy;
            strategy = retryStrategy;
        }

        public event EventHandler<RetryingEventArgs> Retrying;

        public void ExecuteAction(Action action)
        {
            for (int retry = 1; ; retry++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex)
                {
                    TimeSpan? delay = strategy == null || !detection.IsTransient(ex) ? null : strategy.GetDelay(retry);
                    if (delay == null)
                        throw;
                    if (retry == 1 && strategy.FastFirstRetry)
                        delay = TimeSpan.Zero;
                    Retrying?.Invoke(this, new RetryingEventArgs(retry, delay.Value, ex));
                    Thread.Sleep(delay.Value);
                }
            }
        }
    }

    public class RetryPolicy<T> : RetryPolicy where T : ITransientErrorDetectionStrategy, new()
    {
        public RetryPolicy(RetryStrategy retryStrategy) : base(new T(), retryStrategy)
        {
        }
    }
}
