using System;

namespace Profiler.Models
{
    /// <summary>
    /// A null AuthToken means no token was issued.
    /// </summary>
    public class ValidateBelnoniaUserResponse : ResponseBase
    {
        /// <summary>
        /// Special token used for Belnonia web apps that need the auth key.
        /// </summary>
        public Guid? AuthToken { get; set; }
    }
}
