/*
 * One website on a device, with optional device and client IDs, its site name and its log file
 * location.
 */
namespace Monitors.DAL
{
    public class ClientDeviceWebsite
    {
        public int ClientDeviceWebsiteID { get; set; }
        public int? ClientDeviceID { get; set; }
        public int? ClientID { get; set; }
        public string SiteName { get; set; }
        public string LogFileLocation { get; set; }
    }
}
