/*
 * Rewrites a URL path for logging, replacing numeric segments with {id} and GUID segments with
 * {guid} and rebuilding it with a leading slash.
 */
using System;
using System.Text;
using System.Web;

namespace Knock.Tools{
    public class WebLogHelper
    {
        public static string CleanPartialUrl(string url)
        {
            // Null, empty or slash-free input comes back unchanged, so a bare number like "42" is
            // not replaced.
            if (string.IsNullOrEmpty(url) || !url.Contains("/"))
                return url;
            var segments = url.Split('/');
            var cleanUrl = new StringBuilder(url.Length);
            var segmentCount = 0;
            foreach (var segment in segments)
            {
                // Empty segments are dropped, which collapses repeated slashes: "a//12/" yields
                // "/a", then "/{id}", then the trailing "/", giving "/a/{id}/".
                if (string.IsNullOrEmpty(segment))
                    continue;
                long num;
                Guid guid;
                // The long check runs first, so "-5" becomes {id}.
                if (long.TryParse(segment, out num))
                    cleanUrl.Append("/{id}");
                else if (Guid.TryParse(segment, out guid))
                    cleanUrl.Append("/{guid}");
                else
                    cleanUrl.AppendFormat("/{0}", segment);
                segmentCount++;
            }
            if (url.EndsWith("/"))
                cleanUrl.Append("/");
            return cleanUrl.ToString();
        }
    }
}
