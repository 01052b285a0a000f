/*
 * Describes one place traces can be shared to: its source kind, id, display name, description and
 * settings dictionary.
 */
using System.Collections.Generic;

namespace DevDash.PelleVik
{
    public class ShareProvider
    {
        public ShareSource Source { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Dictionary<string, string> Settings { get; set; }
    }
}
