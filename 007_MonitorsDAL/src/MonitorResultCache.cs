/*
 * Plain record of a monitor id, start time and optional numeric result.
 */
using System;

namespace Monitors.DAL
{
    public class MonitorResultCache
    {
        public int MonitorID { get; set; }
        public DateTime MonitorStartTime { get; set; }
        public decimal? NumericResult { get; set; }
    }
}
