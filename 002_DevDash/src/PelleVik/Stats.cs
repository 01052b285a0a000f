using System;
using System.Collections.Generic;

namespace DevDash.PelleVik
{
    public class UrlStats
    {
        public string AppName { get; set; }
        public string UrlKey { get; set; }
        public DateTimeOffset TimeStamp { get; set; }
        /// <summary>
        /// Get treats a null or empty list as a cache miss.
        /// </summary>
        public List<UrlStat> Stats { get; set; }
        public bool Demo { get; set; }
    }

    public class UrlStat
    {
        public string UrlKey { get; set; }
        public string AppId { get; set; }
        public string Env { get; set; }

        /// <summary>
        /// The numeric figures are nullable, so the UI reads the *Display strings instead.
        /// </summary>
        public decimal? ErrorsPerMinute { get; set; }
        public decimal? RequestsPerMinute { get; set; }
        public decimal? AvgResponseTime { get; set; }
        public decimal? Satisfaction { get; set; }

        //these are "display" versions that can be shown directly since acm doesn't actually use this as nullable
        //however, it makes the UI screen more complicated to have a bunch of rules evaluting if data exists and when not to display it.  so just abstract this away here
        public string EPMDisplay { get; set; }
        public string RPMDisplay { get; set; }
        public string AvgDisplay { get; set; }

        public string CompareUrl { get; set; }
    }
}
