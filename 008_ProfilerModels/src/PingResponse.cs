using System;

namespace Profiler.Models
{
    /// <summary>
    /// Reply to a ping, carrying the account and license state of the device.
    /// </summary>
    public class PingResponse : ResponseBase, IFunctionTypes, ILicenseType
    {
        public Guid UserID { get; set; }
        /// <summary>
        /// Null when the service did not say.
        /// </summary>
        public bool? IsBelnoniaAccount { get; set; }
        /// <summary>
        /// Typed as object, so its form depends on the deserializer.
        /// </summary>
        public object RsaKey { get; set; }

        /// <summary>
        /// The type of license that the given user possesses, either Developer (10 per month) or Standard (50 per month)
        /// </summary>
        public LicenseType UserLicenseMode { get; set; }

        /// <summary>
        /// The type of license that the given device possesses, either Developer (10 per month) or Standard (50 per month)
        /// </summary>
        public LicenseType DeviceLicenseMode { get; set; }

        /// <summary>
        /// The list of functions that the given user/account has access to
        /// </summary>
        public AvailableFunctionType FunctionType { get; set; }

        /// <summary>
        /// Date and time when the user license or trial will expire.
        /// </summary>
        public DateTimeOffset? LicenseExpiration { get; set; }
    }
}
