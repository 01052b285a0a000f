/*
 * Plain record for one client device, keeping its name, description, address and MAC address as
 * free strings.
 */
namespace Monitors.DAL
{
    public class ClientDevice
    {
        public int ClientDeviceID { get; set; }
        public string Description { get; set; }
        public string DeviceAddress { get; set; }
        public string DeviceName { get; set; }
        public string MACAddress { get; set; }
    }
}
