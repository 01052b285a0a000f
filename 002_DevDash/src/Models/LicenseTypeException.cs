/*
 * Defines an exception that carries a message, an optional inner exception and, when built through
 * two of its four constructors, an authorization code that catchers can read back.
 */
using System;
using StackifyApi = DevDash.PelleVik;

namespace  DevDash.Models
{
    public class LicenseTypeException : Exception
    {
        public LicenseTypeException(string message)
            : base(message) { }

        public LicenseTypeException(string message, Exception innerException)
            : base(message, innerException) { }

        public LicenseTypeException(string message, StackifyApi.AuthorizationCodes code)
            : base(message)
        {
            this.Code = code;
        }

        public LicenseTypeException(string message, StackifyApi.AuthorizationCodes code, Exception innException)
            : base(message, innException)
        {
            this.Code = code;
        }

        /// <summary>
        /// Only the two constructors that take a code assign this; the message-only overloads leave
        /// it at its type's default value.
        /// </summary>
        public StackifyApi.AuthorizationCodes Code { get; private set; }
    }
}
