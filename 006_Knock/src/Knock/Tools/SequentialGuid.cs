using System;
using System.Runtime.InteropServices;

namespace Knock.Tools
{
    /// <summary>
    /// Provides a method to create a sequential GUID.
    /// </summary>
    public static class SequentialGuid
    {
        /// <summary>
        /// Creates a new sequential GUID.
        /// </summary>
        /// <returns>
        /// The new <see cref="Guid"/>.
        /// </returns>
        public static Guid NewGuid()
        {
            // Create a new GUID using the sequential UUID function
            Guid guid;
            // A nonzero return means the sequential id could not be made. A random Guid is used in
            // that case, so callers always get an id but not always an ordered one.
            int result = UuidCreateSequential(out guid);

            if (result != 0)
            {
                // We failed for whatever reason.  Well then we'll just have to use
                // the classic .NET Guid.NewGuid() method to generate a new Guid.
                return Guid.NewGuid();
            }
            else
            {
                return guid;
            }
        }

        #region External Code

        
        // This is the rpcrt4.dll's Universally Unique ID (UUID) API call.  This is where all the magic
        // of creating a sequential GUID happens.  Notice the SetLastError and DllImport commands - these
        // are what makes this possible!
        [DllImport("rpcrt4.dll", SetLastError = true)]
        private static extern int UuidCreateSequential(out Guid guid);

        #endregion
    }
}
