/*
 * Queued JSON payload for a site, with a numeric status code, its queue time and a nullable time
 * of the last upload attempt.
 */
using System;

namespace Monitors.DAL
{
    public class WebSiteLogUploadQueue
    {
        public System.Guid ID { get; set; }
        public long SiteID { get; set; }
        public System.DateTime QueuedDateTime { get; set; }
        public string JsonData { get; set; }
        public short Status { get; set; }
        public Nullable<System.DateTime> LastUploadAttempt { get; set; }
    }
}
