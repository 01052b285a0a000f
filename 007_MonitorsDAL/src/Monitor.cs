/*
 * Plain settable properties for one monitor, with no validation or behaviour.
 */
namespace Monitors.DAL
{
    public class Monitor
    {
        public int MonitorID { get; set; }
        public int MonitorTypeID { get; set; }
        public string MonitorConfig { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int ScheduleIntervalSeconds { get; set; }
        public bool ThresholdsAreDescending { get; set; }
        /// <summary>
        /// Nullable: a monitor may carry no vault id.
        /// </summary>
        public int? AuthenticationVaultId { get; set; }
    }
}
