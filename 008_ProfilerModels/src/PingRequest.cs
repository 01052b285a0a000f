using System;

namespace Profiler.Models
{
    public class PingRequest
    {
        /// <summary>
        /// Unique device Id that is a GUID associated with the device.
        /// </summary>
        public Guid DeviceID { get; set; }

        /// <summary>
        /// Belnonia login that might be associated with a device.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// DateTime when the Prefix UI component was used
        /// </summary>
        public DateTime? UIUsed { get; set; }

        /// <summary>
        /// Prefix version
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Sent as is; not interpreted in this code.
        /// </summary>
        public string hkey { get; set; }
    }
}
