/*
 * One process entry on a device: its name, optional device and client IDs, and MemMB and CPU as
 * nullable decimals.
 */
namespace Monitors.DAL
{
    public class ClientDeviceProcess
    {
        public int ClientDeviceProcessID { get; set; }
        public int? ClientDeviceID { get; set; }
        public int? ClientID { get; set; }
        public string Name { get; set; }
        public decimal? MemMB { get; set; }
        public decimal? CPU { get; set; }
    }
}
