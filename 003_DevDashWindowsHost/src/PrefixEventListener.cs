/*
 * Connects host-side operations to PrefixEventManager by assigning delegates in the constructor,
 * so the shared code can reach IIS discovery, profiler setup, event log scanning and SignalR
 * through them. Nothing is hooked up until an instance is constructed, and constructing another
 * one reassigns the same delegates. Enabling or disabling the profiler changes machine environment
 * variables, starts or stops the profiler, writes ProfileDotnet to stackify.ini and then refreshes
 * settings.
 */
using DevDash;
using log4net;
using Microsoft.AspNet.SignalR;
using Profiler.Models;
using PrileRix.Core;
using PrileRix.Core.Models;
using PrileRix.Windows;
using System;
using System.Collections.Generic;
using DevDash.Models;

namespace DevDashWindowsHost
{
    public class PrefixEventListener
    {
        static ILog log = LogManager.GetLogger(typeof(PrefixEventListener));
       
        public PrefixEventListener()
        {
            PrefixEventManager.RemoveOldProfilerGuid = new Func<bool>(RemoveOldProfilerGuid);
            PrefixEventManager.EnableDotNetProfiler = new Func<bool>(EnableDotNetProfiler);
            PrefixEventManager.DisableDotNetProfiler = new Func<bool, bool>(DisableDotNetProfiler);
            PrefixEventManager.DiscoverApps = new Func<bool, List<DeviceAppInfo>>(DiscoverApps);
            PrefixEventManager.RestartIIS = new Func<bool>(RestartIIS);
            PrefixEventManager.IsSignalRConnected = new Func<bool>(IsSignalRConnected);
            PrefixEventManager.SignalR_SendPerformanceBreakdown = new Func<AppSummary, bool>(SignalRSendPerformanceBreakdown);
            PrefixEventManager.SignalR_Client = new Func<string, dynamic>(SignalRClient);
            PrefixEventManager.ScanEventViewerForProfiler = new Func<int, DateTime, ScanEventViewerResult>(ScanEventViewerForProfiler);
            // The lambda reads IISConfig.EventViewer_LastScan each time it is called, so callers
            // see the current value rather than a copy taken at construction.
            PrefixEventManager.LastScan = new Func<DateTime>(() => { return IISConfig.EventViewer_LastScan; });
        }

        private ScanEventViewerResult ScanEventViewerForProfiler(int processID, DateTime time)
        {
            return IISConfig.ScanEventViewerForProfiler(processID, time);
        }

        /// <summary>
        /// A non-empty connection id targets that single SignalR client, and a null or empty id
        /// addresses all connected clients.
        /// </summary>
        private dynamic SignalRClient(string connectionID)
        {
            IHubContext hub = GlobalHost.ConnectionManager.GetHubContext<SignalHub>();

            if (!String.IsNullOrEmpty(connectionID))
            {
                return hub.Clients.Client(connectionID);
            }
            return hub.Clients.All;
        }

        /// <summary>
        /// Broadcasts to every client and always returns true; the value of the dynamic call is not
        /// used.
        /// </summary>
        private bool SignalRSendPerformanceBreakdown(AppSummary appSummary)
        {
            IHubContext hub = GlobalHost.ConnectionManager.GetHubContext<SignalHub>();

            hub.Clients.All.performanceBreakdown(appSummary);

            return true;
        }

        private bool IsSignalRConnected()
        {
            return SignalHub.IsConnected;
        }

        /// <summary>
        /// In demo mode this is refused and returns false. Otherwise it returns true whether or not
        /// the stop succeeded, and the outcome is reported only through toast messages. The result
        /// of StartIIS is not used.
        /// </summary>
        private bool RestartIIS()
        {
            if (AccountManager.GetAccountInfo()?.DemoMode ?? false)
            {
                DataManager.SendToastMessage("Demo mode does not allow restarting IIS", ToastLevel.Warning, null);
                return false;
            }

            DataManager.SendToastMessage("Stopping IIS...", ToastLevel.Info, null);
            if (ConfigureProfilerEnvironment.StopIIS())
            {
                DataManager.SendToastMessage("Starting IIS...", ToastLevel.Info, null);
                ConfigureProfilerEnvironment.StartIIS();
                DataManager.SendToastMessage("IIS has been restarted", ToastLevel.Success, null);
            }
            else
            {
                DataManager.SendToastMessage("IIS restart not completed.", ToastLevel.Error, null);
            }

            return true;
        }

        /// <summary>
        /// A null result means there is nothing to refresh. Discovery runs only when forced, when
        /// the cache is empty, or when applicationHost.config changed. Because of short-circuiting,
        /// the first two cases skip HasApplicationHostChanged, so its stored baseline is not
        /// updated on those calls.
        /// </summary>
        private List<DeviceAppInfo> DiscoverApps(bool force)
        {
            if (force
                || ProfilerSettings.CachedWebApps.IsEmpty
                || IISAppDiscovery.HasApplicationHostChanged()
             )
            {
                if (IISConfig.IsIIS7() == false)
                {
                    return null;
                }
                return IISAppDiscovery.GetApplicationsByAPI();
            }

            return null;
        }

        /// <summary>
        /// Only reports whether any W3SVC service value contains the previous profiler GUID,
        /// matched case-insensitively, and logs a warning for each match. It removes nothing
        /// itself.
        /// </summary>
        private bool RemoveOldProfilerGuid()
        {
            bool result = false;
            string[] results = ConfigureProfilerEnvironment.GetServiceKeyValue(@"W3SVC");
            if (results != null)
            {
                foreach (string value in results)
                {
                    if (value.IndexOf(ProfilerSettings.PROFILER_GUID_PREVIOUS, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {

                        result = true;

                        log.Warn("W3SVC config found of old profiler guid. We need to remove it");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Machine-wide profiler variables are set unless prefix mode is on and the host is not
        /// IIS7.
        /// </summary>
        private bool EnableDotNetProfiler()
        {
            if (!ProfilerSettings.PrefixMode
                || IISConfig.IsIIS7())
            {
                ConfigureProfilerEnvironment.SetEnvironmentVariables(EnvironmentVariableTarget.Machine);
            }

            if (IISConfig.IsIIS7())
            {
                try
                {
                                                  
                    // On IIS7 the per-service variables for IISADMIN, W3SVC, WAS and the ASP.NET
                    // account SID are deleted. A failure here is logged, and the profiler is still
                    // started.
                    ConfigureProfilerEnvironment.DeleteEnvironmentVariables("IISADMIN");
                    ConfigureProfilerEnvironment.DeleteEnvironmentVariables("W3SVC");
                    ConfigureProfilerEnvironment.DeleteEnvironmentVariables("WAS");

                    // get ASP.NET worker thread account name
                    string aspNetAccount = ConfigureProfilerEnvironment.GetASP_NETaccountName();
                    string sid = null;
                    if (aspNetAccount != null)
                    {
                        sid = ConfigureProfilerEnvironment.LookupAccountSid(aspNetAccount); // ASP.NET account
                        if (sid != null)
                        {
                            ConfigureProfilerEnvironment.DeleteEnvironmentVariables(sid);
                        }
                    }
                }
                catch (Exception ex) 
                {
                    log.Error("Error deleting environment variables", ex);
                }
            }

            // StartProfiler receives true outside prefix mode. The ini file is set to true
            // whatever it returns, and then settings are refreshed.
            bool result = ConfigureProfiler.StartProfiler(!ProfilerSettings.PrefixMode);

            IniParser parser = new IniParser("stackify.ini");
            parser.AddSetting("Settings", "ProfileDotnet", "true");
            parser.SaveSettings();
            //refresh
            SettingsManager.RefreshSettings();

            return result;
        }

        /// <summary>
        /// Mirrors EnableDotNetProfiler. ProfileDotnet is cleared in memory before StopProfiler
        /// runs, and stackify.ini is set to false regardless of the stop result, which is returned.
        /// </summary>
        private bool DisableDotNetProfiler(bool forceRestart)
        {          
            ConfigureProfilerEnvironment.RemoveEnvironmentVariables(EnvironmentVariableTarget.Machine);

            SettingsManager.DashSettings.ProfileDotnet = false;
            bool result = ConfigureProfiler.StopProfiler(forceRestart);

            IniParser parser = new IniParser("stackify.ini");
            parser.AddSetting("Settings", "ProfileDotnet", "false");
            parser.SaveSettings();

            SettingsManager.RefreshSettings();

            return result;
        }
    }
}
