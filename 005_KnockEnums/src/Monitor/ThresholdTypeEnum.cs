using System.ComponentModel;

namespace Knock.Enums.Monitor
{
    /// <summary>
    /// The monitor threshold type enumeration.
    /// </summary>
    public enum ThresholdTypeEnum
    {
        /// <summary>
        /// A generic monitor (i.e not one of the record types below)
        /// </summary>
        [Description("Generic")]
        Generic = 1,

        /// <summary>
        /// A Task Scheduler or Service Check
        /// </summary>
        [Description("SingleDuration")]
        SingleDuration,

        /// <summary>
        /// An instance of the Event Log Monitor
        /// </summary>
        [Description("SingleSeverity")]
        SingleSeverity,

        /// <summary>
        /// An instance of the Task Scheduler.
        /// </summary>
        [Description("OnOffOnly")]
        OnOffOnly
    }
}
