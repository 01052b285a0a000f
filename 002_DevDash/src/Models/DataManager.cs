using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CLRProfiler;
using Microsoft.AspNet.SignalR;
using Profiler.Models;
using PrileRix.Core;

namespace DevDash.Models
{
    /// <summary>
    /// The dashboard's data: its folders and the messages it sends to the browsers.
    /// </summary>
    public static class DataManager
    {
        /// <summary>
        /// Sends the toast to the client with that connection id, or to every client when it is
        /// empty; the browser gets toast(message, level).
        /// </summary>
        public static void SendToastMessage(string message, ToastLevel level, string connId = null)
        {
            var hub = GlobalHost.ConnectionManager.GetHubContext<SignalHub>();
            dynamic clients = string.IsNullOrEmpty(connId) ? hub.Clients.All : hub.Clients.Client(connId);
            clients.toast(message, level);
        }

        /// <summary>
        /// The install folder (the current directory), ending with a separator.
        /// </summary>
        public static string GetBaseDirectory()
        {
            return Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The Data folder in the install folder, ending with a separator.
        /// </summary>
        public static string GetLocalDataFolder()
        {
            return $"{GetBaseDirectory()}Data{Path.DirectorySeparatorChar}";
        }

        /// <summary>
        /// The user's folder under the Data folder, ending with a separator.
        /// </summary>
        public static string GetUserDataFolder(string userId)
        {
            return $"{GetLocalDataFolder()}{userId}{Path.DirectorySeparatorChar}";
        }

        public static DateTime EPOCH_START => Profiler.Models.ExtensionMethods.EPOCH_START;

        /// <summary>
        /// The requests of each 10-second period, by the period's start (UTC).
        /// </summary>
        public static ConcurrentDictionary<DateTime, AppSummary> Summaries = new ConcurrentDictionary<DateTime, AppSummary>();

        public static List<Message> Messages { get; set; }

        /// <summary>
        /// The trace list: the captured requests, newest first.
        /// </summary>
        public static List<RequestSummary> List()
        {
            return ProfileCache.List();
        }

        public static RequestSummary GetSummary(SavedProfileTrace trace)
        {
            return trace.GetSummary();
        }

        /// <summary>
        /// Empties the queue of finished requests: keeps each with its trace-list row, adds it to
        /// the current 10-second summary and sends the new rows to the browsers. Returns how many
        /// were kept.
        /// </summary>
        public static int UploadProfileRequests(ConcurrentQueue<IProfileRequest> queue)
        {
            var summaries = new List<RequestSummary>();
            while (queue.TryDequeue(out var request))
            {
                try
                {
                    var summary = request.GetSummary();
                    if (summary == null)
                    {
                        continue;
                    }
                    request.urlKey = summary.UrlKey;
                    ProfileCache.Add(request, summary);
                    AddToSummary(request, summary);
                    summaries.Add(summary);
                }
                catch (Exception ex)
                {
                    Log.Error("Error keeping request " + request.requestUniqueId, ex);
                }
            }
            try
            {
                if (summaries.Count > 0)
                {
                    MarketingManager.SendToTraceList(summaries);
                }
            }
            catch (Exception ex)
            {
                // the requests are kept; the browsers get them from the list instead
                Log.Error("Error sending requests to the browsers", ex);
            }
            return summaries.Count;
        }

        private static void AddToSummary(IProfileRequest request, RequestSummary summary)
        {
            var period = DateTime.UtcNow.Truncate(TimeSpan.FromSeconds(10));
            var periodSummary = Summaries.GetOrAdd(period, p => new AppSummary { Items = new List<AppSummary.Item>(), TimePeriod = p, EpochMs = (long)p.Subtract(EPOCH_START).TotalMilliseconds });
            lock (periodSummary)
            {
                periodSummary.RequestCount++;
                periodSummary.TotalTime += summary.TookMs;
                foreach (var calls in (request.DetailItems ?? new List<Item>()).GroupBy(x => x.type))
                {
                    var item = periodSummary.Items.FirstOrDefault(x => x.ItemType == calls.Key);
                    if (item == null)
                    {
                        periodSummary.Items.Add(item = new AppSummary.Item { ItemType = calls.Key });
                    }
                    item.Count += calls.Sum(x => x.cnt);
                    item.TotalTime += calls.Sum(x => x.time) * 1000;
                    item.AvgItemTime = item.TotalTime / item.Count;
                }
                periodSummary.Items.ForEach(x => x.AvgOverallTime = x.TotalTime / periodSummary.RequestCount);
                periodSummary.Changed = true;
            }
        }

        /// <summary>
        /// Drops the requests left half-read and the hand-off links older than the cache age.
        /// </summary>
        public static void CleanupRequestCache()
        {
            var cutoff = DateTime.UtcNow.AddMinutes(-SettingsManager.DashSettings.MaxCacheAgeMins);
            foreach (var stale in RequestCache.Items.Where(x => x.Value.LastActivityUtc < cutoff).ToList())
            {
                RequestCache.Items.TryRemove(stale.Key, out _);
            }
            AsyncLinks.Cleanup((long)cutoff.Subtract(EPOCH_START).TotalMilliseconds);
        }
    }
}
