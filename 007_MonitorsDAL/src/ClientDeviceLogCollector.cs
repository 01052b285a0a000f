/*
 * One log collector entry: an optional collector type ID and its Configuration text.
 */
namespace Monitors.DAL
{
    public class ClientDeviceLogCollector
    {

        public int ClientDeviceLogCollectorID { get; set; }
        public short? LogCollectorTypeID { get; set; }
        public string Configuration { get; set; }
    }
}
