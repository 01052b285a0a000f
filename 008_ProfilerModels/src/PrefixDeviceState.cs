using System;

namespace Profiler.Models
{
    /// <summary>
    /// License state cached for the device.
    /// </summary>
    public class PrefixDeviceState
    {
        /// <summary>
        /// Type of license that the device has.  Determines perf cap.
        /// </summary>
        public LicenseType LicenseType { get; set; }

        /// <summary>
        /// Functions that the device has access to
        /// </summary>
        public AvailableFunctionType AvailableFunctionTypes { get; set; }

        /// <summary>
        /// Date and time when the user license or trial will expire.
        /// </summary>
        public DateTimeOffset? LicenseExpiration { get; set; }

        /// <summary>
        /// DEPRECATED: 
        /// No longer used.  Belnonia does not use this any more. 
        /// Still too many v1 of Prefix DLLS installed that allow this user based license.
        /// </summary>
        [Obsolete("Backwards compatibility with Prefix v1")]
        public bool IsBelnoniaUser { get; set; }
    }
}
