namespace Knock.Enums.Notification
{
    /// <summary>
    /// The notification action type.
    /// </summary>
    public enum NotificationActionType
    {
        /// <summary>
        /// Summary.
        /// </summary>
        Summary = 0,

        /// <summary>
        /// Acknowledgment.
        /// </summary>
        Acknowledgment = 1,

        /// <summary>
        /// Snooze.
        /// </summary>
        Snooze = 2
    }
}
