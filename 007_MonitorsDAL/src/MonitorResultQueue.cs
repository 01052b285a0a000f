/*
 * Plain data record for one queued check result, holding its outcome, timing and upload-retry
 * state, with no logic of its own.
 */
using System;

namespace Monitors.DAL
{
    public  class MonitorResultQueue
    {
        
        public System.Guid MonitorResultQueueGuid { get; set; }
        public string ResultText { get; set; }
        /// <summary>
        /// Double here, while the cache's numeric result is decimal.
        /// </summary>
        public double? ResultNumeric { get; set; }
        public string ExceptionText { get; set; }
        public System.DateTime NextCheck { get; set; }
        /// <summary>
        /// Nullable, unlike NextCheck, so a row may have no previous scheduled time.
        /// </summary>
        public System.DateTime? PreviousScheduledTime { get; set; }
        public System.DateTime CheckStarted { get; set; }
        public System.DateTime CheckFinished { get; set; }
        public int MonitorId { get; set; }
        public string AlertData { get; set; }
        public string ResultStatus { get; set; }
        public string UploadException { get; set; }
        public int UploadRetryCount { get; set; }
        public bool DiscontinueUploadAttempts { get; set; }
    }
}
