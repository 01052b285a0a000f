/*
 * Polls the machine for iisexpress, w3wp and devenv processes and keeps one status record per
 * process in a shared static dictionary keyed by process ID. ScanProcesses is the entry point. For
 * each process it has not seen before, it creates a WebserverInfo and fills in the
 * environment-variable status through EvalEnvironmentVariables. For web server processes started
 * within the last minute, it also runs an event viewer scan and may raise a banner toast, using
 * LookupProfilerName to put a display name on a conflicting profiler's CLSID. Each record stored
 * during a pass gets LastSeen refreshed, and the end of the pass evicts records not seen for over
 * a minute. ModuleExistsInSolutionConfigViaReadFile is a standalone helper that searches a config
 * file's text.
 */
using CLRProfiler;
using DevDash.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Profiler.Models;
using PrileRix.Core;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using static DevDash.ConfigDiagnostics;

namespace DevDash
{
    public class ConfigDiagnostics
    {
        #region Static Webserver Tracking

        /*
        We don't know information about any given IIS process since it is never spun up with the profiler environment variables
        so there is not automatic logging that happens.
        */

        public static DateTime? LastTimeProfilerEnabled = null;
        /// <summary>
        /// Keyed by OS process ID and shared across calls. A record is reused on later scans until
        /// eviction, so environment variables are evaluated only once per tracked process ID.
        /// </summary>
        public static ConcurrentDictionary<int, WebserverInfo> TrackedProcesses = new ConcurrentDictionary<int, WebserverInfo>();


        /// <summary>
        /// Mutable per-process status record. ScanProcesses creates it on first sighting and
        /// updates it in place, and it is serialized with Json.NET into the discovery log messages.
        /// </summary>
        public class WebserverInfo
        {
            /// <summary>
            /// EvalEnvironmentVariables decides which value is stored. Unknown is the default until
            /// that method runs.
            /// </summary>
            public enum EnvVarStatus { Unknown, NoVariablesFound, Correct, Incorrect, ErrorChecking }

            public enum ProcessTypeEnum { Unknown, IIS, IIS_Express, VSDevEnv, Other };


            public DateTime Discovered { get; set; }
            /// <summary>
            /// StringEnumConverter makes the serialized record show enum names rather than
            /// integers.
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            public EventViewerScanResult EventViewerScanResult { get; set; }
            public string EventViewerFoundProfilerCLSID { get; set; }
            /// <summary>
            /// Refreshed on every pass that sees the process. ScanProcesses evicts the record once
            /// this is more than one minute older than the start of a pass.
            /// </summary>
            public DateTime? LastSeen { get; set; }
            public DateTime? Updated { get; set; }

            public int ProcessID { get; set; }

            [JsonConverter(typeof(StringEnumConverter))]
            public ProcessTypeEnum ProcessType { get; set; }

            public bool? ModuleInConfig { get; set; }

            public bool? ModuleInProfilerOutput { get; set; }

            [JsonConverter(typeof(StringEnumConverter))]
            public EnvVarStatus EnvironmentVariables { get; set; }

            /// <summary>
            /// null if we haven't looked at it yet
            /// </summary>
            public bool? ProfilerLoaded { get; set; }

            public string ConfigPath { get; set; }

            /// <summary>
            /// Will be set to true if the profiler DLLs have been seen in ProfileData based on the pid
            /// </summary>
            public bool? HasProfilerFolder { get; set; }

            public bool VisualStudioWarningSent { get; set; }

        }
        #endregion

        /// <summary>
        /// Once a w3wp inspection throws Win32Exception, this stays true, and every later
        /// ScanProcesses call skips w3wp processes entirely.
        /// </summary>
        static bool _w3wpAccessDenied = false;
        public static void ScanProcesses()
        {
            // Captured before any work, so eviction measures staleness against the start of this
            // pass, not against the time spent scanning.
            var checkStarted = DateTime.UtcNow;


            // Read once per pass, so every toast decision in this pass uses the same setting.
            bool dotnotProfilerEnabled = SettingsManager.IsDotNetProfilerConfigured();


            //get list of IIS Express processes
            var iisExpressProcesses = Process.GetProcessesByName("iisexpress");
            // Processes younger than five seconds are skipped and picked up on a later pass.
            // StartTime is local time, so it is compared with DateTime.Now, not UtcNow.
            foreach (var process in iisExpressProcesses.Where(x => x.StartTime < DateTime.Now.AddSeconds(-5)))
            {
                WebserverInfo info;
                bool isNewProcess = false;
                // Only processes not already tracked go through this branch. A tracked process
                // only has LastSeen refreshed below.
                if (!TrackedProcesses.TryGetValue(process.Id, out info))
                {
                    info = new WebserverInfo()
                    {
                        Discovered = DateTime.UtcNow,
                        ProcessID = process.Id,
                        ProcessType = WebserverInfo.ProcessTypeEnum.IIS_Express
                    };

                    // A process is treated as new only if it started within the last minute. For
                    // example, an iisexpress started ten minutes before it is first seen is
                    // tracked, but it never gets an event viewer scan, a toast or a discovery log
                    // entry.
                    if (process.StartTime > DateTime.Now.AddMinutes(-1))
                        isNewProcess = true;

                    // Runs once per process ID, because later passes find the existing record.
                    EvalEnvironmentVariables(info, process);
                }
                // A data source named after the process ID counts as proof that the profiler
                // loaded. For iisexpress this is checked only on the pass that discovers the
                // process.
                if (isNewProcess && DataSourceManager.Sources.Any(x => x.SourceName == process.Id.ToString()))
                {
                    info.HasProfilerFolder = true;
                    info.ProfilerLoaded = true;
                }

                if (isNewProcess)
                {
                    var scanResult = PrefixEventManager.ScanEventViewerForProfiler(process.Id, process.StartTime);
                    info.EventViewerScanResult = scanResult.Status;
                    info.EventViewerFoundProfilerCLSID = scanResult.ProfilerCLSID;


                    // Keeps a true value already set from the data source check, and otherwise
                    // takes true only when the scan status is Success.
                    info.ProfilerLoaded = info.ProfilerLoaded == true || info.EventViewerScanResult == EventViewerScanResult.Success;

                    // Toasts are raised only when the profiler is configured on the machine and
                    // the profiler has not been confirmed as loaded.
                    if (dotnotProfilerEnabled)
                    {
                        if (info.ProfilerLoaded != true)
                        {
                            // An environment-variable status other than Correct, including
                            // ErrorChecking and NoVariablesFound, produces the restart banner
                            // before the event viewer result is considered.
                            if (info.EnvironmentVariables != WebserverInfo.EnvVarStatus.Correct)
                            {
                                DataManager.SendToastMessage(
                                    "New IIS Express process found, but Visual Studio needs to be restarted before Prefix will work",
                                    ToastLevel.Banner
                                );
                            }
                            else if (info.EventViewerScanResult != Profiler.Models.EventViewerScanResult.NotFound)
                            {
                                // Among scan results other than NotFound, only a multiple-profiler
                                // or wrong-profiler status produces a banner naming the other
                                // profiler. Any other status is silent.
                                if (scanResult.Status == Profiler.Models.EventViewerScanResult.MultipleProfilerFound ||
                                    scanResult.Status == Profiler.Models.EventViewerScanResult.WrongProfiler)
                                {
                                    DataManager.SendToastMessage(
                                        $"New IIS Express process found (pid {info.ProcessID}), but a different profiler ({LookupProfilerName(info.EventViewerFoundProfilerCLSID)}) is active. Conflicting profiler found.",
                                        ToastLevel.Banner
                                    );
                                }
                            }

                        }
                    }
                }

                if (isNewProcess)
                {
                    PrileRix.Core.Log.Info($"New IISExpress instance found: pid {info.ProcessID}, IsDotNotProfilerEnabled: {dotnotProfilerEnabled}, Info: {JsonConvert.SerializeObject(info)}");
                }



                // Set after all checks, so a process that reaches this point is protected from
                // eviction in this same pass.
                info.LastSeen = DateTime.UtcNow;

                //add to our tracking
                TrackedProcesses[process.Id] = info;
            }
            // Each Process holds native handles once StartTime is read; they are released here.
            foreach (var process in iisExpressProcesses)
                process.Dispose();


            // w3wp processes often belong to another account, so reading them can fail. This
            // branch is skipped for good after the first access failure.
            if (!_w3wpAccessDenied)
            {
                //get list of IIS processes (if we can)
                var w3wpProcesses = Process.GetProcessesByName("w3wp");
                foreach (var process in w3wpProcesses)
                {
                    try
                    {
                        // Unlike the iisexpress loop, this check reads StartTime inside the try,
                        // so an access failure here is caught per process.
                        if (process.StartTime > DateTime.Now.AddSeconds(-5))
                            continue;

                        WebserverInfo info;
                        bool isNewProcess = false;
                        if (!TrackedProcesses.TryGetValue(process.Id, out info))
                        {
                            info = new WebserverInfo()
                            {
                                Discovered = DateTime.UtcNow,
                                ProcessID = process.Id,
                                ProcessType = WebserverInfo.ProcessTypeEnum.IIS
                            };

                            if (process.StartTime > DateTime.Now.AddMinutes(-1))
                                isNewProcess = true;

                            EvalEnvironmentVariables(info, process);
                        }

                        if (isNewProcess)
                        {
                            var scanResult = PrefixEventManager.ScanEventViewerForProfiler(process.Id, process.StartTime);

                            info.EventViewerScanResult = scanResult.Status;
                            info.EventViewerFoundProfilerCLSID = scanResult.ProfilerCLSID;

                            // Overwrites any earlier value with the scan outcome. The data source
                            // check just below can still raise it to true.
                            info.ProfilerLoaded = info.EventViewerScanResult == EventViewerScanResult.Success;
                        }

                        // Unlike the iisexpress branch, this is checked on every pass, so a record
                        // already tracked can become confirmed later.
                        if (DataSourceManager.Sources.Any(x => x.SourceName == process.Id.ToString()))
                        {
                            info.HasProfilerFolder = true;
                            info.ProfilerLoaded = true;
                        }

                        if (isNewProcess)
                        {
                            PrileRix.Core.Log.Info($"New w3wp instance found: pid {info.ProcessID}, IsDotNotProfilerEnabled: {dotnotProfilerEnabled}, Info: {JsonConvert.SerializeObject(info)}");
                        }

                        info.LastSeen = DateTime.UtcNow;

                        //add to our tracking
                        TrackedProcesses[process.Id] = info;
                    }
                    catch (Win32Exception ex)
                    {
                        // Sets the flag but lets the current loop continue. Later processes in
                        // this list are still attempted, and the flag takes effect on the next
                        // call.
                        _w3wpAccessDenied = true;
                        PrileRix.Core.Log.Warn("Error checking w3wp processes", ex);
                    }
                    catch (Exception ex)
                    {
                        PrileRix.Core.Log.Error("Error checking w3wp processes", ex);
                    }
                }
                foreach (var process in w3wpProcesses)
                    process.Dispose();
            }

            //get list of Visual studio processes
            var devenvProcesses = Process.GetProcessesByName("devenv");
            // devenv processes have no five-second age filter and no event viewer scan. Only the
            // environment status is checked.
            foreach (var process in devenvProcesses)
            {
                WebserverInfo info;
                bool isNewProcess = false;
                if (!TrackedProcesses.TryGetValue(process.Id, out info))
                {
                    info = new WebserverInfo()
                    {
                        Discovered = DateTime.UtcNow,
                        ProcessID = process.Id,
                        ProcessType = WebserverInfo.ProcessTypeEnum.VSDevEnv
                    };

                    if (process.StartTime > DateTime.Now.AddMinutes(-1))
                        isNewProcess = true;

                    EvalEnvironmentVariables(info, process);
                }


                if (isNewProcess)
                {
                    PrileRix.Core.Log.Info($"New Visual Studio (devenv.exe) instance found pid {info.ProcessID}, IsDotNotProfilerEnabled: {dotnotProfilerEnabled}, EnvVars: {info.EnvironmentVariables.ToString()}");

                    // A banner is raised only when the variables are present but wrong. A devenv
                    // with NoVariablesFound or ErrorChecking produces only the log line.
                    if (dotnotProfilerEnabled && info.EnvironmentVariables == WebserverInfo.EnvVarStatus.Incorrect)
                    {
                        DataManager.SendToastMessage("Visual Studio needs to be restarted before Prefix will work properly", ToastLevel.Banner);
                    }
                }



                info.LastSeen = DateTime.UtcNow;

                //add to our tracking
                TrackedProcesses[process.Id] = info;
            }
            foreach (var process in devenvProcesses)
                process.Dispose();


            //remove processes not seen for last 1 minute. 
            foreach (var removeInfo in TrackedProcesses.Values.Where(x => x.LastSeen < checkStarted.AddMinutes(-1)))
            {
                // TryRemove guards against another thread removing the same entry first. The log
                // line is written only by the caller that actually removed it.
                WebserverInfo info;
                if (TrackedProcesses.TryRemove(removeInfo.ProcessID, out info))
                {
                    PrileRix.Core.Log.Info($"Tracked process exited: {removeInfo.ProcessID} type {removeInfo.ProcessType.ToString()} last seen {removeInfo.LastSeen}");
                }
            }

            // LastScan is invoked as a delegate. When the time it returns is less than 15 seconds
            // ago, a scan runs with process ID 0 and the current UTC time.
            if (PrefixEventManager.LastScan != null)
            {
                if (PrefixEventManager.LastScan().AddSeconds(15) > DateTime.UtcNow)
                {
                    PrefixEventManager.ScanEventViewerForProfiler(0, DateTime.UtcNow);
                }
            }
        }



        /// <summary>
        /// Sets info.EnvironmentVariables to exactly one status and never throws, because any
        /// exception becomes ErrorChecking. The info argument must be non-null, since the catch
        /// block also writes to it.
        /// </summary>
        public static void EvalEnvironmentVariables(WebserverInfo info, Process process)
        {

            try
            {
                // The null-conditional chain yields null rather than throwing when the process or
                // its StartInfo is null. That case then falls through to NoVariablesFound.
                var envVars = process?.StartInfo?.GetEnvironmentVariables();

                if (envVars != null && envVars.Count > 0)
                {

                    // Both variables must be present. If only one of them exists, the result is
                    // NoVariablesFound, the same as when neither exists.
                    if (envVars.ContainsKey("COR_PROFILER") && envVars.ContainsKey("COR_ENABLE_PROFILING"))
                    {
                        var corProfiler = envVars["COR_PROFILER"];
                        var corEnableProfiing = envVars["COR_ENABLE_PROFILING"];

                        // A present but empty value is reported as ErrorChecking, not Incorrect.
                        if (String.IsNullOrEmpty(corProfiler) || String.IsNullOrEmpty(corEnableProfiing))
                        {
                            PrileRix.Core.Log.Warn($"Environment variables found for {process.Id}{String.Format(" were NULL COR_PROFILER={0} COR_ENABLE_PROFILING={1}", corProfiler, corEnableProfiing)}");
                            info.EnvironmentVariables = WebserverInfo.EnvVarStatus.ErrorChecking;
                        }
                        else if (corEnableProfiing != "1" || !corProfiler.Equals(ProfilerSettings.PROFILER_GUID, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // For example, COR_ENABLE_PROFILING="0", or a COR_PROFILER GUID other
                            // than ProfilerSettings.PROFILER_GUID, lands here as Incorrect. GUID
                            // letter case is ignored, but the enable flag must be exactly "1".
                            PrileRix.Core.Log.Info($"Environment variables found for {process.Id}{String.Format(" COR_PROFILER={0} COR_ENABLE_PROFILING={1}", corProfiler, corEnableProfiing)}");
                            info.EnvironmentVariables = WebserverInfo.EnvVarStatus.Incorrect;
                        }
                        else
                        {
                            info.EnvironmentVariables = WebserverInfo.EnvVarStatus.Correct;
                        }
                    }
                    else
                    {
                        PrileRix.Core.Log.Info($"No profiler environment variables found for {process.Id}");
                        info.EnvironmentVariables = WebserverInfo.EnvVarStatus.NoVariablesFound;
                    }
                }
                else
                {
                    PrileRix.Core.Log.Info($"No environment variables found at all for {process.Id}");
                    info.EnvironmentVariables = WebserverInfo.EnvVarStatus.NoVariablesFound;
                }


            }
            catch (Exception ex)
            {
                PrileRix.Core.Log.Error("Error checking env variables", ex);
                info.EnvironmentVariables = WebserverInfo.EnvVarStatus.ErrorChecking;
            }
        }



        public static string LookupProfilerName(string clsid)
        {
            // Returned unchanged when no case matches.
            var name = "Unknown";

            // Upper-casing makes lowercase CLSIDs match the upper-case case labels, while the
            // braces must still be present. The clsid argument must be non-null.
            switch (clsid.ToUpper())
            {
                case "{68130646-C19E-459E-8BF4-5137ED7B3FD7}":
                    name = "Stackify v1";
                    break;
                case "{DE70E25C-02B5-4556-A837-8AA6FE502668}":
                    name = "Stackify v2";
                    break;
                case "{71DA0A04-7777-4EC6-9643-7D28B46A8A41}":
                case "{FF68FEB9-E58A-4B75-A2B8-90CE7D915A26}":
                    name = "New Relic";
                    break;
                case "{AD5651A8-B5C8-46CA-A11B-E82AEC2B8E78}":
                    name = "Microsoft SCOM";
                    break;
                case "{324F817A-7420-4E6D-B3C1-143FBED6D855}":
                    name = "App Insights";
                    break;
                case "{9999995D-2CBB-4893-BE09-FCE80ABC7564}":
                    name = "Just Mock";
                    break;
                case "{2AA1AA98-2CAA-4FCF-86CE-EFA007737E83}":
                    name = "Intellitrace";
                    break;
                case "{B7038F67-52FC-4DA2-AB02-969B3C1EDA03}":
                    name = "Ruxit";
                    break;
                case "{DA7CFC47-3E35-4C4E-B495-534F93B28683}":
                    name = "Dynatrace";
                    break;
            }

            return name;
        }



        /// <summary>
        /// Scans the solution config for the StackifyHttpModule in the managed section
        /// </summary>
        /// <param name="configPath"></param>
        /// <returns>null = failed to check error,  true = module is in config</returns>
        public static bool? ModuleExistsInSolutionConfigViaReadFile(string configPath)
        {
            try
            {
                var found = false;

                // FileShare.ReadWrite lets the file be read while another process holds it open
                // for writing.
                using (var fs = new FileStream(configPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs))
                {
                    string currentLine = reader.ReadLine();

                    while (currentLine != null)
                    {
                        // A plain case-sensitive substring test on each line. A match anywhere,
                        // even inside a comment, counts, and reading stops at the first hit.
                        if (currentLine.Contains("StackifyHttpModule"))
                        {
                            found = true;
                            break;
                        }

                        currentLine = reader.ReadLine();
                    }
                }

                return found;
            }
            catch (Exception ex)
            {
                Log.Error("Error reading file " + configPath, ex);
            }

            // Reached only through the catch block, for example on a missing file or a null path,
            // so callers can tell a failed check from a false result.
            return null;

        }

    }
}
