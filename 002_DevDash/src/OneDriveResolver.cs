/*
 * Rewrites a OneDrive link that has both cid and authkey query values by setting its path to
 * download and keeping the query; other links give null.
 */
using System;
using System.Collections.Specialized;

namespace DevDash  
{
  public class OneDriveResolver : IUrlResolver
  {
    public string Resolve(UriBuilder uri)
    {
      var host = uri.Host;
      var query = string.IsNullOrWhiteSpace(uri.Query) ? new NameValueCollection() : uri.Query.ParseQueryString();
      if (host.Equals("onedrive.live.com", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(query["cid"]) && !string.IsNullOrWhiteSpace(query["authkey"]))
      {
        // This changes the builder the caller passed in, not a copy.
        uri.Path = "download";
        return uri.ToString();
      }
      return null;
    }
  }
}
