/*
 * Describes one device drive: its location, a nullable size that a short caps at 32767 GB, and an
 * IsOS flag.
 */
using System;

namespace Monitors.DAL
{
    public class ClientDeviceDrive
    {

        public int ClientDeviceDriveID { get; set; }
        public string DriveLocation { get; set; }

        public short? SizeGB { get; set; }
        public Boolean IsOS { get; set; }
    }
}
