/*
 * A lazily created singleton runs two self-rescheduling timers. The update timer pushes the
 * current ten-second performance summary over SignalR, then scans processes and cleans the request
 * cache. The cleanup timer prunes summaries older than five minutes, refreshes machine environment
 * variables, rediscovers web apps and runs an hourly job once its last run is over an hour old.
 * Each callback stops its own timer first and re-arms it at the end, so a slow pass does not
 * overlap the next. Named one-shot timers kept in _jobs fire delayed account pings, and Dispose
 * stops them along with both main timers.
 */
using Newtonsoft.Json;
using DevDash.Models;
using PrileRix.Core;
using StackifyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Profiler.Models;
using System.Threading;
using System.Reflection;
using DevDash.PelleVik;

namespace DevDash
{
    public class SystemResourceTracker : IDisposable
    {
        private static SystemResourceTracker _instance = null;
        public static SystemResourceTracker Instance
        {
            // The constructor starts both timers, so the first read of Instance begins background
            // work.
            get { return _instance ?? (_instance = new SystemResourceTracker()); }
        }

        private Timer _UpdateTimer;
        private Timer _CleanupTimer;

        /// <summary>
        /// Keyed by event name; each value is a one-shot ping timer that stays in the map after
        /// firing so it can be re-armed.
        /// </summary>
        private Dictionary<string, Timer> _jobs;

        /// <summary>
        /// Null until a summary is first pushed; the value is passed along with every account ping.
        /// </summary>
        private DateTime? _LastSummaryPushed = null;
        /// <summary>
        /// Starting at MinValue makes the first cleanup pass run HourlyJob.
        /// </summary>
        private DateTime _LastHourlyJob = DateTime.MinValue;
        public DateTime AppStarted = DateTime.UtcNow;


        private SystemResourceTracker()
        {
            _UpdateTimer = new Timer(DoUpdate, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            _CleanupTimer = new Timer(CleanupHistory, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
            _jobs = new Dictionary<string, Timer>();
        }
        
        ~SystemResourceTracker()
        {
            Dispose(false);
        }

        private void HourlyJob()
        {
            // Stamped before the work runs, so a failing job is not retried on every five-minute
            // cleanup pass.
            _LastHourlyJob = DateTime.UtcNow;

            ProfileTracer.CreateAsOperation("HourlyJob")
                .Exec(() =>
                {
                    try
                    {
                        var acct = AccountManager.GetAccountInfo();
                        if (acct == null)
                        {
                            //not registered.  // only track this if not a new install (more than an hour ago)
                            if (AppStarted < DateTime.UtcNow.AddHours(-1))
                            {
                                EventTracker.TrackEvent("Installed, not activated", false);
                            }

                        }

                        if (!SettingsManager.IsDotNetProfilerConfigured())
                        {
                            EventTracker.TrackEvent("Profiler disabled", false);
                        }
                        else
                        {
                            EventTracker.TrackEvent("Profiler enabled", false);
                        }


                    }
                    catch { }

                    // sync the server messages every hour

                    try
                    {
                        // The ping is sent only when the message sync reports true; errors from
                        // either call are logged and do not stop the flush below.
                        var result = AccountApi.SyncMessages().GetAwaiter().GetResult();
                        if (result)
                        {
                            AccountApi.Ping(_LastSummaryPushed).Wait();
                        }
                    }
                    catch (Exception ex)
                    {
                        PrileRix.Core.Log.Error("Error checking for new version", ex);
                    }

                    // Runs after both try blocks, so events tracked above are flushed even when
                    // the sync failed.
                    EventTracker.FlushTracker();

                });
        }

        private void CleanupHistory(object nodataneeded)
        {
            // stoppping the timer to prevent issues that may come from the following actions taking longer than the timer
            _CleanupTimer.Change(-1, -1);

            try
            {
                DateTime cutoff = DateTime.UtcNow.AddMinutes(-5);
                // Keys are copied with ToList before removal, so the dictionary is not altered
                // while the query walks it.
                foreach (var key in DataManager.Summaries.Where(x => x.Key < cutoff).Select(x => x.Key).ToList())
                {
                    AppSummary removed;
                    DataManager.Summaries.TryRemove(key, out removed);
                }
                ProfileCache.CleanupCache();
            }
            catch (Exception ex)
            {
                PrileRix.Core.Log.Error("Error removing summaries", ex);
            }

            SetPrefixEnvironmentVariable();

            try
            {
                //look for new web root apps. force discover every 5 minutes
                AppDiscovery.DiscoverWebApps(true);
            }
            catch (Exception)
            {

            }

            // With a five-minute cleanup period, the job runs on the first pass after the hour has
            // elapsed.
            if (_LastHourlyJob < DateTime.UtcNow.AddHours(-1))
            {
                HourlyJob();
            }

            // Re-arms at five minutes, replacing the five-second start used by the constructor.
            _CleanupTimer.Change(TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        }

        public static void SetPrefixEnvironmentVariable()
        {
            try
            {
                // The value is the dash port and the entry assembly version, each followed by a
                // pipe; writing machine-level variables can fail without rights, and any failure
                // is ignored.
                Environment.SetEnvironmentVariable("STACKIFY_PREFIX_ENV", $"{SettingsManager.DashSettings.Port}|{Assembly.GetEntryAssembly().GetName().Version}|", EnvironmentVariableTarget.Machine);
                Environment.SetEnvironmentVariable("StackSquatchUpdated", DateTime.UtcNow.ToString("O"), EnvironmentVariableTarget.Machine);
            }
            catch { }
        }


        public void DoUpdate(object nodataneeded)
        {
            if (_UpdateTimer != null)
            {
                _UpdateTimer.Change(-1, -1);
            }

            var desiredNextUpdate = DateTime.UtcNow.AddMinutes(1);

            try
            {

                var sendAfterSeconds = 20;
                // Takes the ten-second bucket containing the moment one second ago: at 12:00:17.4
                // this gives 12:00:10, and the next update is aimed at 12:00:30, about 12.6
                // seconds away.
                var sendTimePeriod = DateTime.UtcNow.AddSeconds(-1).Truncate(TimeSpan.FromSeconds(10));
                desiredNextUpdate = sendTimePeriod.Add(TimeSpan.FromSeconds(sendAfterSeconds));

                if (PrefixEventManager.IsSignalRConnected())
                {
                    AppSummary summary;
                    if (!DataManager.Summaries.TryGetValue(sendTimePeriod, out summary))
                    {
                        // An empty bucket is created with Changed set, so clients still receive
                        // one summary for a period without requests.
                        summary = new AppSummary {Items = new List<AppSummary.Item>(), RequestCount = 0, TimePeriod = sendTimePeriod, EpochMs = (long)sendTimePeriod.Subtract(DataManager.EPOCH_START).TotalMilliseconds, TotalTime = 0, Changed = true};
                        DataManager.Summaries[sendTimePeriod] = summary;
                    }

                    if (summary.Changed)
                    {
                        // The flag is cleared before sending, so a bucket is pushed again only
                        // after something marks it changed.
                        summary.Changed = false;
                        PrefixEventManager.SignalR_SendPerformanceBreakdown(summary);
                        _LastSummaryPushed = DateTime.UtcNow;

                    }
                }
            }
            catch (Exception ex)
            {
                PrileRix.Core.Log.Error("Error sending to signalr", ex);
            }

            try
            {
                ProfileTracer.CreateAsOperation("Scan Processes")
                    .Exec(ConfigDiagnostics.ScanProcesses);
            }
            catch (Exception ex)
            {
                PrileRix.Core.Log.Error("Error scanning processes", ex);
            }

            try
            {
                ProfileTracer.CreateAsOperation("Clean Cache")
                    .Exec(() => { DataManager.CleanupRequestCache(); });
            }
            catch (Exception ex)
            {
                PrileRix.Core.Log.Error("error cleaning up request cache", ex);
            }



            if (_UpdateTimer != null)
            {
                // Falls back to five seconds when the target time has already passed, and never
                // waits less than one second; both due time and period are set, but the next pass
                // stops the timer again.
                double fromnow = 5;
                if (desiredNextUpdate > DateTime.UtcNow)
                {
                    fromnow = desiredNextUpdate.Subtract(DateTime.UtcNow).TotalSeconds;
                }
                if (fromnow < 1)
                {
                    fromnow = 1;
                }
                _UpdateTimer.Change(TimeSpan.FromSeconds(fromnow), TimeSpan.FromSeconds(fromnow));
            }
        }


        public void ScheduleDevicePing(DateTimeOffset pingOn, string eventName)
        {
            // Times already in the past are ignored and schedule nothing.
            if (pingOn <= DateTimeOffset.UtcNow)
            {
                return;
            }

            // The ping fires 45 seconds after the requested time.
            var timeTillTrigger = pingOn.AddSeconds(45) - DateTimeOffset.UtcNow;


            //reschedule the job with the same name
            if (_jobs.ContainsKey(eventName))
            {
                // An existing name re-arms its timer for the new time instead of adding a second
                // timer.
                _jobs[eventName].Change(timeTillTrigger, TimeSpan.FromMilliseconds(-1));
                return;
            }
            
            // A period of -1 ms makes the timer fire once; the callback blocks its pool thread
            // until the ping completes.
            Timer timer = new Timer(new TimerCallback(obj =>
            {
                var pingTask = DevDash.PelleVik.AccountApi.Ping(_LastSummaryPushed);
                pingTask.ConfigureAwait(false);
                pingTask.Wait();
            }), null, timeTillTrigger, TimeSpan.FromMilliseconds(-1));
            _jobs.Add(eventName, timer);

        }

        #region IDispose
        public void Dispose()
        {
            Dispose(true);
        }//IDisposable

        /// <summary>
        /// When called from the finalizer nothing is disposed; timers are released only on an
        /// explicit Dispose.
        /// </summary>
        private void Dispose(Boolean isDisposing)
        {
            if (isDisposing)
            {
                _CleanupTimer.Dispose();
                _UpdateTimer.Dispose();

                if (_jobs != null && _jobs.Any())
                {
                    _jobs.ForEach(x => x.Value.Dispose());
                }
            }

            // After an explicit Dispose the finalizer has nothing left to do, so it is skipped.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
