/*
 * Polls a boolean action until it returns true or a timeout passes, sleeping between attempts.
 */
using System;
using System.Threading;

namespace Knock.Tools.Utility
{
    public class Retry{
        public static bool UntilTrue(Func<bool> action, TimeSpan timeoutPeriod, TimeSpan waitPeriod)
        {
            DateTime endTime = DateTime.Now.Add(timeoutPeriod);
            bool result;
            // The action runs at least once, even with a zero timeout, and its last result is
            // returned. A false result therefore means the deadline passed. With a 10s timeout and
            // a 3s wait, the action fails at 0, 3, 6 and 9s, sleeps until 12s, fails again and
            // stops, so the run overshoots by up to one wait plus one action.
            while (!(result = action.Invoke()))
            {
                if (DateTime.Now >= endTime)
                    break;
                Thread.Sleep(waitPeriod);
            }
            return result;
    }
    }
}
