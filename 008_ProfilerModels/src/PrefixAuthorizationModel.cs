using System;

namespace Profiler.Models
{
    /// <summary>
    /// This class is meant to align with our node.js and java v7.6.x+ version of the prefix agent authorization
    /// </summary>
    public class PrefixAuthorizationModel
    {
        /// <summary>
        /// Port defaults to 2012 until set otherwise.
        /// </summary>
        public PrefixAuthorizationModel()
        {
            this.Port = 2012;
        }

        /// <summary>
        /// a GUID represenation of a belnonia user.  Can be blank on profile upload requests
        /// </summary>
        public Guid? UserId { get; set; }

        /// <summary>
        /// the prefix device key
        /// </summary>
        public Guid DeviceId { get; set; }

        /// <summary>
        /// the signature of the request, sha256(userid + deviceid)
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// the current timestamp on the device.  the prefix server will cache this timestamp briefly
        /// to prevent reply attacks
        /// </summary>
        public string TimeStamp { get; set; }

        /// <summary>
        /// Client Id is a hard-coded property that tells the Prefix Web Server which license
        /// validation response it will handle.
        /// </summary>
        public int ClientId { get; set; }

        /// <summary>
        /// Hard-coded port that signals which Belnonia web server responds to the Prefix request
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Version of Prefix installed on the machine - example 8.2.4
        /// </summary>
        public string Version { get; set; }
    }
}
