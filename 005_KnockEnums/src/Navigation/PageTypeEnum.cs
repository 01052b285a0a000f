namespace Knock.Enums.Navigation
{
    /// <summary>
    /// The different page types that an account may visit.
    /// </summary>
    public enum PageTypeEnum
    {
        /// <summary>
        /// The default / initial mode in JavaScript when a page type is not
        /// received.
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// The dashboard.
        /// </summary>
        Dashboard = 1,

        /// <summary>
        /// The server monitoring page.
        /// </summary>
        ServerMonitoring = 2,

        /// <summary>
        /// The errors page.
        /// </summary>
        Errors = 3,

        /// <summary>
        /// The alerts page.
        /// </summary>
        Alerts = 4,

        /// <summary>
        /// The SQL page.
        /// </summary>
        SQL = 5,

        /// <summary>
        /// The web-site checks page.
        /// </summary>
        WebSiteChecks = 6,

        /// <summary>
        /// The Azure queues page.
        /// </summary>
        AzureQueues = 7,

        /// <summary>
        /// The notifications page.
        /// </summary>
        Notifications = 8,

        /// <summary>
        /// Billing page.
        /// </summary>
        Billing = 9,

        /// <summary>
        /// Notification groups page.
        /// </summary>
        NotificationGroups = 10
    }
}
