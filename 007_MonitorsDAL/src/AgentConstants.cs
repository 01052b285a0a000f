using AgentDataContracts;

namespace Monitors.DAL
{
    public static class AgentConstants
    {
        /// <summary>
        /// ClientDeviceApplication.ApplicationTypeID values, as the stored rows carry them
        /// (DeviceApplicationType); IIS and IIS Express sites are both web applications.
        /// </summary>
        public enum AppType : short
        {
            Service = DeviceApplicationType.Service,
            IIS = DeviceApplicationType.WebApplication,
            IISExpress = DeviceApplicationType.WebApplication,
            Task = DeviceApplicationType.Task
        }
    }
}
