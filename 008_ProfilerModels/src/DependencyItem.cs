/*
 * Describes one dependency call: its type, name, address, command, start offset, duration, extra
 * properties and outcome. It prints as the type plus the address.
 */
using System.Collections.Generic;

namespace Profiler.Models
{
    public class DependencyItem
    {
        public string DepType { get; set; }
        public string Name { get; set; }
        public decimal BeginMs { get; set; }

        public decimal TookSeconds { get; set; }
        public string Address { get; set; }
        public string Command { get; set; }

        public string UniqueID { get; set; }

        public Dictionary<string, string> Props { get; set; }
        public bool Success { get; set; }

        public override string ToString()
        {
            return DepType + " " + Address; 
        }
    }
}
