/*
 * Numbers the alert severities from Outage at 1 to Info at 4, with Errors at 6 and Unknown at 0 as
 * the default.
 */
using System;

namespace Knock.Enums.Monitor
{
    public enum MonitorAlertSeverities
    {

        Unknown = 0,
        Outage = 1,
        Critical = 2,
        Warning = 3,
        Info = 4,
        /// <summary>
        /// Marked obsolete with the error flag, so any reference to Cleared fails to compile. A
        /// stored or cast 5 still has ToString "Cleared".
        /// </summary>
        [Obsolete("Cleared is not a valid MonitorAlertSeverity, use Info instead (SF-2998)", true)]
        Cleared = 5,
        Errors = 6,
    }

}
