/*
 * Has the same columns as WebSiteLogUploadQueue but is a separate entity set in the context, so
 * its rows are stored and queued independently.
 */
using System;

namespace Monitors.DAL
{
    public class WebSiteLogUrlUploadQueue
    {
        public System.Guid ID { get; set; }
        public long SiteID { get; set; }
        public System.DateTime QueuedDateTime { get; set; }
        public string JsonData { get; set; }
        public short Status { get; set; }
        public Nullable<System.DateTime> LastUploadAttempt { get; set; }
    }
}
