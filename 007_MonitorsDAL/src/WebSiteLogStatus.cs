/*
 * Progress marker for reading one site's logs: the last file read, the position reached within it
 * and that file's field layout.
 */
using System;

namespace Monitors.DAL
{
    public class WebSiteLogStatus
    {
        public long SiteID { get; set; }
        public Nullable<System.DateTime> StartDateTime { get; set; }
        public Nullable<System.DateTime> LastDateTime { get; set; }
        public string LastFile { get; set; }
        public long FilePosition { get; set; }
        public string FileFields { get; set; }
    }
}
