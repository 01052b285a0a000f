/*
 * Caches per-application URL statistics on disk for the signed-in user and fetches fresh ones from
 * AccountApi when the license allows. Items are keyed "appName.urlKey" in a UrlStats folder, and
 * one cache instance is kept per account id.
 */
using System;
using System.IO;
using DevDash.Models;
using Profiler.Models;
using PrileRix.Core;

namespace DevDash.PelleVik
{
    public class UrlStatsCache : DiskCache<UrlStats>
    {
        private static UrlStatsCache _instance;
        /// <summary>
        /// Same per-user rule as the other caches: a change of account id, or "anonymous", ignoring
        /// case, replaces the instance.
        /// </summary>
        public static UrlStatsCache Instance
        {
            get
            {
                var user = AccountManager.GetAccountInfo();
                if (_instance != null)
                {
                    if (_instance._userid.Equals(user?.Id ?? "anonymous", StringComparison.OrdinalIgnoreCase))
                        return _instance;
                }
                _instance = new UrlStatsCache(user?.Id ?? "anonymous");
                return _instance;
            }
        }

        string _userid;
        public string FolderPath = string.Empty;
        private UrlStatsCache(string userid) : base(true, $"prefixuser_{userid}") {
            _userid = userid;
        }

        public override string GetFolder()
        {
            if (!string.IsNullOrWhiteSpace(FolderPath))
                return FolderPath;
            // Built once; the user data folder is expected to end in a separator.
            FolderPath = $"{DataManager.GetUserDataFolder(_userid)}UrlStats\\";
            if (!Directory.Exists(FolderPath))
                Directory.CreateDirectory(FolderPath);
            return FolderPath;
        }

        public override string GetId(UrlStats item)
        {
            // For app "Shop" and key "Home" the id is "Shop.Home". Both GetId overloads must agree
            // so that saved items are found again by Get.
            return $"{item.AppName}.{item.UrlKey}";
        }

        public string GetId(string appName, string urlKey)
        {
            return $"{appName}.{urlKey}";
        }

        public UrlStats Get(string appName, string urlKey)
        {
            var item = GetFromCache(GetId(appName, urlKey));
            // A cached entry is served only when it has at least one stat and is under 30 minutes
            // old. An entry stamped 10:00 UTC is used until 10:30.
            if (item != null && item.Stats?.Count > 0 && item.TimeStamp.AddMinutes(30) > DateTimeOffset.UtcNow)
            {
                return item;
            }
            // Reached when the entry is missing, empty or older than 30 minutes. Only Premium and
            // PremiumTrial licenses go on to fetch.
            var licenseType = AccountManager.GetAccountInfo().GetLicenseType();
            if (licenseType != LicenseType.Premium && licenseType != LicenseType.PremiumTrial)
            {
                //if expired or personal, only serve disk cache
                return null;
            }

            try
            {
                // Fetches synchronously. A non-null result overwrites the disk copy, and any
                // exception is logged and turned into null.
                item = AccountApi.GetUrlStats(appName, urlKey).GetAwaiter().GetResult();
                if (item != null)
                {
                    SaveToDisk(item, overwrite: true);
                }
                return item;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return null;
        }
    }
}
