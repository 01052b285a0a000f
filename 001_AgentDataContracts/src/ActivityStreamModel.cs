using System;

namespace AgentDataContracts
{
    /// <summary>
    /// Activity-stream entry; the string constants are the values used for the activity field.
    /// </summary>
    [Serializable]
    public class ActivityStreamModel
    {
        /// <summary>
        /// General activity
        /// </summary>
        public const string New = "new";

        /// <summary>
        /// General activity
        /// </summary>
        public const string Removed = "removed";

        /// <summary>
        /// APM Activity
        /// </summary>
        public const string Apm = "apm";

        /// <summary>
        /// Indicates log activity.
        /// </summary>
        public const string Logs = "logs";

        /// <summary>
        /// Indicates new error records.
        /// </summary>
        public const string Errors = "errors";

        /// <summary>
        /// Indicates a regressed error record.
        /// </summary>
        public const string Regressed = "regressed";

        /// <summary>
        /// Indicates an aggregation of new log messages.
        /// </summary>
        public const string NewLogs = "newlogs";

        /// <summary>
        /// Indicates an aggregation of new error messages.
        /// </summary>
        public const string NewErrors = "newerrors";

        /// <summary>
        /// Hash of the identifying fields, so two entries with equal type, activity, description,
        /// device, app, environment and error group collide. Null fields format as empty, and
        /// string hashes can differ between processes, so do not persist this value.
        /// </summary>
        public int hash
        {
            get
            {
                return string.Format("{0}{1}-d:{2}-cdid:{3}-appid:{4}-env:{5}-errorid:{6}",
                    type, activity, description, deviceid, appid, environment, errorgroupid).GetHashCode();
            }
        }
        public ActivityStreamType type { get; set; }
        public string description { get; set; }
        public string activity { get; set; }
        public int? deviceid { get; set; }
        public Guid? appid { get; set; }
        public string environment { get; set; }
        public Guid? errorgroupid { get; set; }
    }
}
