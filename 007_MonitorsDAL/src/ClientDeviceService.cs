/*
 * Describes one service found on a device: its names, description, path, start settings and state,
 * plus the AppTypeID, AppMonitorProfiles and EnvironmentSetting fields also found on
 * ClientDeviceTask and ClientDeviceWebApp.
 */
namespace Monitors.DAL
{
    public class ClientDeviceService
    {
        public int ClientDeviceServiceID { get; set; }
        public string Name { get; set; }
        
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string PathName { get; set; }
        public string StartMode { get; set; }
        public string StartName { get; set; }
        public bool? IsDisplayed { get; set; }
        public string State { get; set; }
        public short? AppTypeID { get; set; }
        public string AppMonitorProfiles { get; set; }
        public string EnvironmentSetting { get; set; }
        /// <summary>
        /// Sits beside DisplayName, so both can hold values at once; nothing here chooses between
        /// them.
        /// </summary>
        public string OverrideDisplayName { get; set; }
        public int? DiscoveryStateID { get; set; }
    }
}
