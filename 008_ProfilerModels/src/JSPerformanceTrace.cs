/*
 * Browser-side timing for one page load: request id, URL, method, whole-number page timings,
 * per-resource timings and missing resources. CreateSavedTrace stores it alongside the server
 * trace.
 */
using System.Collections.Generic;

namespace Profiler.Models
{
    public class JSPerformanceTrace
    {
        public string sf_req_id { get; set; }
        public string nav_url { get; set; }
        public string method { get; set; }
        public int ttfb { get; set; }
        public int ttlb { get; set; }
        public int ttdom { get; set; }
        public int loadstart { get; set; }
        public int loadend { get; set; }
        public List<Resource> resources { get; set; }
        public List<Missing> missing { get; set; }

        /// <summary>
        /// Resource timings use decimal, unlike the integer page-level fields above.
        /// </summary>
        public class Resource
        {
            public string url { get; set; }
            public decimal start { get; set; }
            public decimal ttfb { get; set; }
            public decimal ttlb { get; set; }
            public bool redirect { get; set; }
            public string type { get; set; }
        }

        public class Missing
        {
            public string url { get; set; }
            public string type { get; set; }
        }
    }
}
