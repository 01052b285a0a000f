/*
 * Asks for messages for a device and user, with a version and a demo flag.
 */
using System;

namespace Profiler.Models
{
    public class GetMessagesRequest
    {
        public Guid DeviceID { get; set; }
        public Guid UserID { get; set; }
        public string Version { get; set; }
        public bool Demo { get; set; }
    }
}
