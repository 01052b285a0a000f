using System;
using System.Collections.Generic;
using DevDash.Models;
using System.Linq;
using System.Threading;
using Profiler.Models;
using System.Configuration;

namespace DevDash
{
    /// <summary>
    /// Section on the dashboard that is only displayed to some users.
    /// </summary>
    public static class MarketingManager
    {
        #region Fields

        /// <summary>
        /// The number of request being broadcast to the client since the last popup
        /// has been brodcast.
        /// </summary>
        private static int _traceSentCount = 0;

        #endregion Fields

        /// <summary>
        /// Reads the banner throttle settings from the application settings and sets
        /// the initial send times.
        /// </summary>
        static MarketingManager()
        {
            // Keys are read with the "MarketingManger" spelling, so the web.config entries must
            // use that exact spelling or the defaults stay in force.
            var minutes = ConfigurationManager.AppSettings.Get("MarketingManger.BannerThrottleMinutes");
            var minRange = ConfigurationManager.AppSettings.Get("MarketingManger.BannerThrottleMinRange");
            var maxRange = ConfigurationManager.AppSettings.Get("MarketingManger.BannerThrottleMaxRange");

            // A missing, blank or non-numeric value leaves the field initializer's default;
            // negative values are clamped to 0.
            if (!string.IsNullOrWhiteSpace(minutes) && int.TryParse(minutes, out var parsedMinutes))
            {
                BannerThrottleMinutes = Math.Max(parsedMinutes, 0);
            }

            if (!string.IsNullOrWhiteSpace(minRange) && int.TryParse(minRange, out var parsedMinRange))
            {
                BannerThrottleMinRange = Math.Max(parsedMinRange, 0);
            }

            if (!string.IsNullOrWhiteSpace(maxRange) && int.TryParse(maxRange, out var parsedMaxRange))
            {
                BannerThrottleMaxRange = Math.Max(parsedMaxRange, 0);
            }

            // Random.Next throws when the lower bound exceeds the upper, so the pair is swapped
            // here. For example, MinRange 60 and MaxRange 30 become 30 and 60.
            if (BannerThrottleMinRange > BannerThrottleMaxRange)
            {
                var swap = BannerThrottleMaxRange;
                BannerThrottleMaxRange = BannerThrottleMinRange;
                BannerThrottleMinRange = swap;
            }

            // Backdating by the throttle window makes the very first batch eligible for a banner
            // right away.
            _lastBannerSent = DateTime.UtcNow.AddMinutes(-BannerThrottleMinutes).ToBinary();
            // Yesterday's date means the first authorized call to SendPopup on any day can send
            // one.
            _lastPopupSent = DateTime.Today.AddDays(-1).ToBinary();
        }

        #region TraceBanners

        #region Fields

        /// <summary>
        /// How many minutes before another banner should be sent to the client. Value is set in the web.config
        /// under <code>MarketingManger.BannerThrottleMinutes</code>. Default value of 10.
        /// </summary>
        private static readonly int BannerThrottleMinutes = 10;

        /// <summary>
        /// The minimum number for a use to be assigned to see the next banner.
        /// </summary>
        private static readonly int BannerThrottleMinRange = 25;

        /// <summary>
        /// The maximum number for a use to be assigned to see the next banner.
        /// </summary>
        private static readonly int BannerThrottleMaxRange = 50;

        /// <summary>
        /// The number of traces coming from the database that have been scanned since
        /// a banner has been send to the client.
        /// </summary>
        private static int _traceCount = 0;

        /// <summary>
        /// The number of remaining trace to scan before a banner is sent.
        /// </summary>
        private static int _nextBanner = 15;

        /// <summary>
        /// Kept as a DateTime binary in a long so Interlocked.Exchange can replace it atomically.
        /// </summary>
        private static long _lastBannerSent;

        /// <summary>
        /// Default list of banners from the server.
        /// </summary>
        public static readonly IReadOnlyList<string> DefaultBanners = new List<string>()
        {
            "/file/marketing/tracelist/banner1.html",
            "/file/marketing/tracelist/banner2.html",
            "/file/marketing/tracelist/banner3.html",
            "/file/marketing/tracelist/banner4.html",
            "/file/marketing/tracelist/banner5.html",
            "/file/marketing/tracelist/banner6.html",
            "/file/marketing/tracelist/banner7.html",
            "/file/marketing/tracelist/banner8.html",
        };

        /// <summary>
        /// The unique URI of the trace banners that are possible to show on the client.
        /// </summary>
        private static List<string> BannerUris { get; } = DefaultBanners.ToList();

        /// <summary>
        /// The available set to of trace banner URIs.
        /// </summary>
        private static List<string> UseBanners { get; } = DefaultBanners.ToList();

        #endregion Fields

        #region Methods

        /// <summary>
        /// Takes the summaries and blends in marketing banners into the trace list.
        /// </summary>
        /// <param name="summaries">
        /// The list of summaries to broad to the client.
        /// </param>
        /// <param name="connectionId">
        /// Single client to send the request to.
        /// </param>
        /// <remarks>
        /// Banners can only be displayed when the user is logged in and they have state
        /// under their account that has been enabled for banners.
        /// </remarks>
        public static void SendToTraceList(IEnumerable<RequestSummary> summaries, string connectionId = null)
        {
            // Batches of 50 items are sent per SignalR call, and a banner counts toward the 50.
            // The sequence is lazy, so banner state changes happen while the batches are being
            // sent.
            foreach (var items in InterleaveBanners(summaries).InSetsOf(50))
            {
                // Each batch sent counts as trace activity, and CanSendPopup requires this to be
                // above zero.
                Interlocked.Increment(ref _traceSentCount);
                PrefixEventManager.SignalR_Client(connectionId).requestCompleted(items);
            }
        }

        /// <summary>
        /// Join the summaries and the banners into a single sequene of interleaved data.
        /// </summary>
        /// <param name="summaries">
        /// List of summaries to wrap into TraceResult objects.
        /// </param>
        /// <returns>
        /// Sequences of trace list items with the summary data and interleaved marketing banners.
        /// </returns>
        /// <remarks>
        /// Banner are only interleaved when various condition are true. Check the method 
        /// CanAddBanners for what the various constraints are.
        /// </remarks>
        private static IEnumerable<TraceListItem> InterleaveBanners(IEnumerable<RequestSummary> summaries)
        {
            // The throttle window is checked once per call. After a banner is placed this flag
            // turns true, so each call adds at most one banner.
            bool notEligible = DateTime.FromBinary(_lastBannerSent).AddMinutes(BannerThrottleMinutes) > DateTime.UtcNow;

            foreach (var summary in summaries)
            {
                yield return new TraceListItem<RequestSummary>(summary, TraceListItemType.RequestSummary);

                TraceListItem<TraceListBanner> banner = null;
                try
                {
                    if (CanAddBanners())
                    {
                        // Every summary while ineligible still increments the count, so the first
                        // eligible call may insert a banner after its first summary.
                        if (_traceCount < _nextBanner || notEligible)
                        {
                            Interlocked.Increment(ref _traceCount);
                        }
                        else
                        {
                            notEligible = true;
                            Interlocked.Exchange(ref _traceCount, 0);
                            // The upper bound of Random.Next is exclusive. With the defaults, the
                            // next gap is 25 to 49 summaries.
                            lock (RandomNumberGenerator)
                            {
                                Interlocked.Exchange(ref _nextBanner, RandomNumberGenerator.Next(BannerThrottleMinRange, BannerThrottleMaxRange));
                            }
                            Interlocked.Exchange(ref _lastBannerSent, DateTime.UtcNow.ToBinary());

                            // The pick, the read and the removal hold the pool's lock, so another
                            // call or a reset cannot shrink the pool in between.
                            lock (UseBanners)
                            {
                                var index = 0;
                                // With three or fewer banners left, index 0 is always used.
                                if (UseBanners.Count > 3)
                                {
                                    lock (RandomNumberGenerator)
                                    {
                                        index = RandomNumberGenerator.Next(UseBanners.Count);
                                    }
                                }

                                banner = new TraceListItem<TraceListBanner>(new TraceListBanner()
                                {
                                    Started = summary.Started,
                                    Src = UseBanners[index]
                                }, TraceListItemType.Banner);

                                // Removing the shown banner rotates through the set, and the set
                                // refills once it is empty.
                                MarkBannerUsed(index);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A banner failure is logged and swallowed so the summary stream to the client
                    // keeps going.
                    PrileRix.Core.Log.Error(ex);
                }

                if (banner != null)
                {
                    yield return banner;
                }
            }
        }

        /// <summary>
        /// Removed the banner from the collection of available banners.
        /// </summary>
        /// <param name="index">
        /// The index of the banner to use.
        /// </param>
        /// <remarks>
        /// Once the last banner as been used all the banners are added back to the banners
        /// list.
        /// </remarks>
        private static void MarkBannerUsed(int index)
        {
            lock (UseBanners)
            {
                if (UseBanners.Count > index && index >= 0)
                {
                    UseBanners.RemoveAt(index);
                }
            }

            // An empty pool is refilled from BannerUris; if BannerUris is also empty, it stays
            // empty.
            if (UseBanners.Count == 0)
            {
                ResetUseBanners();
            }
        }

        /// <summary>
        /// User are allow to show use banner in the trace list when they are logged in and
        /// they have banner turned on in their account profile.
        /// </summary>
        /// <returns></returns>
        private static bool CanAddBanners()
        {
            // With no banner URIs configured, banners are off even for authorized users.
            return AuthorizationProvider.IsAuthorized(ResourceType.TraceListBanners) && BannerUris.Count > 0;
        }

        /// <summary>
        /// Update the banners that are set up to be shown in the trace list.
        /// </summary>
        /// <param name="uris">
        /// The new list of eligible banners URIs.
        /// </param>
        public static void SetBanners(List<string> uris)
        {
            // A null list throws at uris.Count after BannerUris has already been cleared.
            lock (BannerUris)
            {
                BannerUris.Clear();
                if (uris.Count > 0)
                {
                    BannerUris.AddRange(uris);
                }
            }

            // The available pool is rebuilt so that URIs removed from the set can no longer be
            // picked.
            ResetUseBanners();
        }

        /// <summary>
        /// Resets the available banners to the current banner set.
        /// </summary>
        private static void ResetUseBanners()
        {
            lock (UseBanners)
            {
                UseBanners.Clear();
                lock (BannerUris)
                {
                    if (BannerUris.Count > 0)
                    {
                        UseBanners.AddRange(BannerUris);
                    }
                }
            }
        }
        #endregion Methods

        #endregion TraceBanners

        #region TraceListPopup
        #region Fields

        /// <summary>
        /// Even with one default popup, a popup can be sent.
        /// </summary>
        public static readonly IReadOnlyList<string> DefualtPopups = new List<string>()
        {
            "/file/marketing/popups/popup1.html",
        };
        private static List<string> PopupUris { get; } = DefualtPopups.ToList();
        private static List<string> UsePupups { get; } = DefualtPopups.ToList();
        /// <summary>
        /// Compared by calendar date in local time, which allows at most one popup per day across
        /// all connections.
        /// </summary>
        private static long _lastPopupSent;

        /// <summary>
        /// Random source used to pick the banners and popups.
        /// </summary>
        private static readonly Random RandomNumberGenerator = new Random();

        #endregion Fields

        #region Methods

        /// <summary>
        /// Called by each user after authentication to notify the client that they can 
        /// send a popup to the user.
        /// </summary>
        /// <param name="connectionId">
        /// The user SignalR connection id.
        /// </param>
        public static void SendPopup(string connectionId)
        {
            try
            {
                // The connection id is checked after authorization, so a blank id costs an account
                // lookup.
                if (!CanSendPopup() || string.IsNullOrWhiteSpace(connectionId))
                {
                    return;
                }

                var last = Interlocked.Read(ref _lastPopupSent);
                var date = DateTime.FromBinary(last);
                if (date.Date >= DateTime.Now.Date)
                {
                    return;
                }

                // Only the caller that swaps today's date in sends the popup. Resetting the trace
                // count means another popup needs fresh trace traffic first, in addition to
                // waiting for the next day.
                if (Interlocked.CompareExchange(ref _lastPopupSent, DateTime.Now.ToBinary(), last) != last)
                {
                    return;
                }
                Interlocked.Exchange(ref _traceSentCount, 0);

                var index = 0;
                if (UsePupups.Count > 3)
                {
                    lock (RandomNumberGenerator)
                    {
                        index = RandomNumberGenerator.Next(UsePupups.Count);
                    }
                }

                PrefixEventManager.SignalR_Client(connectionId).marketingPopUp(UsePupups[index]);
                MarkPopupUsed(index);
            }
            catch (Exception ex)
            {
                PrileRix.Core.Log.Error(ex);
            }
        }

        private static void MarkPopupUsed(int index)
        {
            lock (UsePupups)
            {
                if (UsePupups.Count > index && index >= 0)
                {
                    UsePupups.RemoveAt(index);
                }
            }

            if (UsePupups.Count == 0)
            {
                ResetUsePopups();
            }
        }

        /// <summary>
        /// Update the popups that are set up to be shown in the trace list.
        /// </summary>
        /// <param name="uris">
        /// The new list of eligible popups URIs.
        /// </param>
        public static void SetPopups(List<string> uris)
        {
            lock (PopupUris)
            {
                PopupUris.Clear();
                if (uris.Count > 0)
                {
                    PopupUris.AddRange(uris);
                }
            }
            ResetUsePopups();
        }

        /// <summary>
        /// Resets the available popups to the current popup set.
        /// </summary>
        private static void ResetUsePopups()
        {

            lock (UsePupups)
            {
                UsePupups.Clear();
                lock (PopupUris)
                {
                    if (PopupUris.Count > 0)
                    {
                        UsePupups.AddRange(PopupUris);
                    }
                }
            }
        }

        private static bool CanSendPopup()
        {
            // All four conditions must hold: a non-premium, non-demo license, configured popups,
            // an account with an email, and at least one trace batch sent since the last popup.
            return AuthorizationProvider.IsAuthorized(ResourceType.MarketingTraceOpenedPopup)
                && PopupUris.Count > 0 
                && !string.IsNullOrWhiteSpace(AccountManager.GetAccountInfo()?.Email)
                && _traceSentCount > 0;
        }
        #endregion Methods

        #endregion
    }
}
