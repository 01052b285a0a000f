/*
 * Rewrites a Google Drive file link into a direct download URL built from the file id; other links
 * give null.
 */
using System;

namespace DevDash
{
  public class GoogleDriveResolver : IUrlResolver
  {
    public string Resolve(UriBuilder uri)
    {
      var host = uri.Host;
      var path = uri.Path;
      if (host.Equals("drive.google.com", StringComparison.OrdinalIgnoreCase))
      {
        if (path.ToLower().Contains("/file/d/") || path.StartsWith("file/d/", StringComparison.OrdinalIgnoreCase))
        {
          // Example: path /file/d/abc123/view puts start just past file/d/ and end at the next
          // slash, so fileId is abc123; with no trailing slash the id runs to the end.
          var start = path.IndexOf("file/d/", StringComparison.OrdinalIgnoreCase) + 7;
          var end = path.IndexOf("/", start, StringComparison.OrdinalIgnoreCase);
          if (end < 0)
            end = path.Length;
          var len = end - start;
          var fileId = path.Substring(start, len);
          return $"https://drive.google.com/uc?export=download&id={fileId}";
        }
      }
      return null;
    }
  }
}
