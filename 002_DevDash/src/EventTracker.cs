using System;
using PrileRix.Core;
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace DevDash
{
    public class EventTracker
    {
        #region Fields

        private static ConcurrentQueue<ITelemetry> TelemetryQueue = new ConcurrentQueue<ITelemetry>();
        private static Guid? SessionID = null;

        #endregion Fields

        #region Methods

        /// <summary>
        /// Sends the telemetry to the application insights
        /// </summary>
        public static void FlushTracker()
        {
            try
            {
                if (Assembly.GetEntryAssembly().GetName().Version.ToString() != "1.0.0.0"
                    && AccountManager.GetAccountInfo()?.DemoMode == false)
                {
                    if (!TelemetryQueue.IsEmpty)
                    {
                        // This sets the process-wide active configuration on every flush.
                        TelemetryConfiguration.Active.InstrumentationKey = "YOUR_INSTRUMENTATION_KEY";
                        var client = new TelemetryClient();
                        client.Context.Device.OperatingSystem = Environment.OSVersion.ToString();
                        client.Context.Component.Version = Assembly.GetEntryAssembly().GetName().Version.ToString();
                        client.Context.User.Id = SettingsManager.DashSettings.AnonymousID;
                        client.Context.Device.Id = SettingsManager.DashSettings.AnonymousID;
                        // With no active session, an empty session id is sent.
                        client.Context.Session.Id = SessionID.HasValue ? SessionID.ToString() : "";
                        while (TelemetryQueue.TryDequeue(out var telemetry))
                        {
                            client.Track(telemetry);
                        }
                        client.Flush();
                        client = null;
                    }
                }
                else
                {
                    // The queue is emptied so it cannot grow without limit while telemetry is
                    // disabled.
                    while (TelemetryQueue.TryDequeue(out var item)){} // clean the queue without event sharing the info.
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }


        /// <summary>
        /// Start a new tracking session
        /// </summary>
        public static void StartNewTrackingSession()
        {
            SessionID = Guid.NewGuid();
        }


        /// <summary>
        /// Ends the current tracking session.
        /// </summary>
        public static void EndTrackingSession()
        {
            if (SessionID != null)
            {
                SessionID = null;
            }
        }

        /// <summary>
        /// Logs events in the application
        /// </summary>
        /// <param name="name">Meaning full description of the event</param>
        /// <param name="flushNow">Flush the item we could increase request, if the flag is not set we will send if event count is over 50</param>
        public static void TrackEvent(string name, bool flushNow)
        {
            TelemetryQueue.Enqueue(new EventTelemetry(name));
            // ConcurrentQueue.Count is a snapshot, so concurrent callers may each trigger a flush;
            // TryDequeue makes sure each item is sent only once.
            if (flushNow || TelemetryQueue.Count > 50)
            {
                FlushTracker();
            }
        }


        /// <summary>
        /// Track the page is viewed so we can see the admin pages and settings page usage.
        /// </summary>
        /// <param name="name"></param>
        public static void TrackPageView(string name)
        {
            TelemetryQueue.Enqueue(new PageViewTelemetry() { Name = name, Timestamp = DateTimeOffset.UtcNow });
            if (TelemetryQueue.Count > 50)
            {
                FlushTracker();
            }
        }

        #endregion Methods
    }
}
