using System;

namespace Profiler.Models
{
    /// <summary>
    /// Reply to a trial activation, carrying license modes, available functions and the trial end.
    /// </summary>
    public class ActivateTrialResponse : ResponseBase, IFunctionTypes, ILicenseType
    {
        /// <summary>
        /// The list of functions that the given user/account has access to
        /// </summary>
        public AvailableFunctionType FunctionType { get; set; }

        /// <summary>
        /// The type of license that the given user possesses, either Developer (10 per month) or Standard (50 per month)
        /// </summary>
        public LicenseType UserLicenseMode { get; set; }

        /// <summary>
        /// The type of license that the given device possesses, either Developer (10 per month) or Standard (50 per month)
        /// </summary>
        public LicenseType DeviceLicenseMode { get; set; }

        /// <summary>
        /// Date and time when the user trial will expire.  Option.
        /// </summary>
        public DateTimeOffset TrialExpirationDate { get; set; }
    }
}
