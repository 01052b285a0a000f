using System;
using System.Collections.Generic;
using DevDash.Models;

namespace DevDash
{
    /// <summary>
    /// Callback methods that can be set up to call to the .NET Core framework to 
    /// do work and return work.
    /// </summary>
    public class PrefixEventManager
    {
        /// <summary>
        /// Removes the old profiler GUID.
        /// </summary>
        public static Func<bool> RemoveOldProfilerGuid = null;

        /// <summary>
        /// Enables the profiling for a .NET application being run under IIS
        /// </summary>
        public static Func<bool> EnableDotNetProfiler = null;

        /// <summary>
        /// Disables the profiling for a .NET application being run under IIS
        /// </summary>
        public static Func<bool, bool> DisableDotNetProfiler = null;

        /// <summary>
        /// Use the logic in .NET Core to pul applications out of the Windows
        /// registry and collect the settings for the applications running under
        /// IIS
        /// </summary>
        public static Func<bool, List<PrileRix.Core.Models.DeviceAppInfo>> DiscoverApps = null;

        /// <summary>
        /// Restarts IIS
        /// </summary>
        public static Func<bool> RestartIIS = null;

        /// <summary>
        /// Determines whether the SignalR connection is active.
        /// </summary>
        public static Func<bool> IsSignalRConnected = null;

        /// <summary>
        /// Ask the .NET Core framework to send us the osbervance summary for the client
        /// </summary>
        public static Func<AppSummary, bool> SignalR_SendPerformanceBreakdown = null;

        /// <summary>
        /// Used to access client side (JavaScript) to call dynamic commands on the
        /// client.
        /// </summary>
        public static Func<string, dynamic> SignalR_Client = null;

        /// <summary>
        /// Connect to the Windows event viewer log and get back a list of events
        /// </summary>
        public static Func<int, DateTime, Profiler.Models.ScanEventViewerResult> ScanEventViewerForProfiler = null;

        /// <summary>
        /// The last time the client asked to scan for any events in the Windows 
        /// event log
        /// </summary>
        public static Func<DateTime> LastScan = null;

        /// <summary>
        /// The platform of the host operating system, set by the .NET Core 
        /// framework
        /// </summary>
        public static string Platform = null;

        /// <summary>
        /// Get the version and return it formatted for the UI.
        /// 
        /// Demo users get DEMO appended to the version.
        /// </summary>
        public static Func<string> GetDisplayVersion = () =>
        {
            // This uses three version components, for example 2.1.4; GetEntryAssembly can be null
            // when code runs under an unmanaged host.
            var version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(3);
            if (!string.IsNullOrWhiteSpace(Platform))
            {
                // Platform is appended with no separator.
                version += $"{Platform}";
            }

            // GetAccountInfo may return null, and GetLicenseType then reports Free, so no DEMO
            // suffix is added.
            if (AccountManager.GetAccountInfo().GetLicenseType() == Profiler.Models.LicenseType.Demo)
            {
                version += " DEMO";
            }

            return version;
        };
    }

}
