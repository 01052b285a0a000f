/*
 * Describes one network adapter, tied to both a device and a client, with its name, product,
 * adapter type, physical flag, MAC and address.
 */
namespace Monitors.DAL
{
    public class ClientDeviceNIC
    {
        public int ClientDeviceNICID { get; set; }
        public int ClientDeviceID { get; set; }
        public int ClientID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A long, so speeds beyond int's limit of about 2.1 billion still fit.
        /// </summary>
        public long Speed { get; set; }
        public string ProductName { get; set; }
        public string OSConnectionID { get; set; }
        public short NICAdapterTypeID { get; set; }
        public bool IsPhysical { get; set; }
        public string MacAddress { get; set; }
        public string DeviceAddress { get; set; }

    }
}
