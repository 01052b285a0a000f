using System;

namespace DevDash.PelleVik
{
    /// <summary>
    /// A call to the online service that failed for a reason other than the licence: an unsafe
    /// address, or a status that is not one of the AuthorizationCodes.
    /// </summary>
    public class ApiClientException : Exception
    {
        public ApiClientException(string message) : base(message) { }
    }
}
