/*
 * Turns a Dropbox share link with dl=0 into dl=1, changing the query on the builder it was given,
 * and returns null for anything else.
 */
using System;
using System.Collections.Specialized;

namespace DevDash
{
  public class DropBoxResolver : IUrlResolver
  {
    public string Resolve(UriBuilder uri)
    {
      var host = uri.Host;
      var query = string.IsNullOrWhiteSpace(uri.Query) ? new NameValueCollection() : System.Web.HttpUtility.ParseQueryString(uri.Query);
      // The leading dot means a bare dropbox.com host does not match.
      if (host.EndsWith(".dropbox.com", StringComparison.OrdinalIgnoreCase) && query["dl"] == "0")
      {
        query["dl"] = "1";
        uri.Query = query.ToQuery();
        return uri.ToString();
      }
      return null;
    }
  }
}
