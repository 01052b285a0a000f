/*
 * Describes one application found on a client device: its type, location path, version text,
 * identity and last-modified time, with no logic.
 */
using System;

namespace Monitors.DAL
{
    public class ClientDeviceApplication
    {
        public int ClientDeviceApplicationID { get; set; }
        public short ApplicationTypeID { get; set; }
        public string ApplicationName { get; set; }

        public string PhysicalLocationPath { get; set; }
        public string VersionInfo { get; set; }
        /// <summary>
        /// Nullable, so it stays null until set, unlike the non-nullable time in the config-file
        /// record.
        /// </summary>
        public DateTime? LastModifiedUtc { get; set; }

        public short? LogLocationCount { get; set; }
        public string ApplicationIdentity { get; set; }
        public int? ApplicationPKID { get; set; }
    }
}
