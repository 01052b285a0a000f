/*
 * A message with a numeric type, an HTML body and a link.
 */
using System;

namespace Profiler.Models
{
    public class Message
    {
        public short Type { get; set; }
        public string Html { get; set; }
        public string Link { get; set; }
    }
}
