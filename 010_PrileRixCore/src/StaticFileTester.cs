/*
 * Decides whether a request URL is a static file by looking up the extension of its last path
 * segment. It returns the lowercased extension through ext whenever one is found.
 */
using System;

namespace PrileRix.Core
{
	public class StaticFileTester
	{
		public static bool IsStaticFile(string url, out string ext)
		{
			ext = null;

			if (url == null)
			{
				// A null URL counts as static, and ext stays null.
				return true;
			}
			if (url.IndexOf("cassette.axd", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				//say this is a page so we track it so we see it in transaction
				return false;
			}

			bool staticFile = false;

			//get the filename
			string filename = null;
			int slashIdx = url.LastIndexOf('/');
			// A slash at index 0 fails this test, so "/Logo.PNG" is kept whole; the period search
			// still yields ext "png".
			if (slashIdx > 0)
			{
				filename = url.Substring(slashIdx + 1).ToLower();
			}
			else
			{
				filename = url;
			}

			//get the extension
			int extensionPeriodIndx = filename.LastIndexOf('.');
			// The period must sit past index 0, so ".css" gets no extension and is not static.
			if (extensionPeriodIndx > 0)
			{
				ext = filename.Substring(extensionPeriodIndx + 1).ToLower();

				// Unlisted values leave staticFile false with ext set; "a.css?v=1" gives "css?v=1"
				// and is treated as non-static.
				switch (ext)
				{
					//web page extensions
					case "aspx":
					case "asp":
						staticFile = false;
						break;
					//ASP.NET handlers
					case "axd":
					case "ashx":
					case "asmx":
					case "svc":
						staticFile = false;
						break;
					//static files
					case "css":
					case "txt":
					case "jpg":
					case "png":
					case "gif":
					case "zip":
					case "xml":
					case "js":
					case "jpeg":
					case "ico":
					case "bmp":
					case "pict":
					case "vbs":
					case "cur":
					case "csv":
					case "doc":
					case "pdf":
					case "pls":
					case "ppt":
					case "tif":
					case "tiff":
					case "eps":
					case "htm":
					case "swf":
					case "midi":
					case "mid":
					case "jar":
					case "ttf":
					case "eot":
					case "woff":
					case "svg":
					case "svgz":
					case "webp":
					case "docx":
					case "xls":
					case "xlsx":
					case "pptx":
					case "ps":
					case "xap":
						staticFile = true;
						break;
				}
			}
			return staticFile;
		}
	}
}
