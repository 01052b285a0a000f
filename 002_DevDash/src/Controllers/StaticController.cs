/*
 * Serves embedded resources by route prefix. Each action rejects ids containing "../" or "..\\",
 * then turns forward slashes into backslashes. GetFile opens the resource through
 * ResourceProvider, fills @@name@@ placeholders when tokens are given and otherwise streams the
 * resource unchanged. It then sets the MIME type and cache headers, and a missing resource becomes
 * a 404.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Remoting.Contexts;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Http;
using DevDash.Models;
using Prefix.Resources;
using PrileRix.Core;
using StackifyLib;
using StackifyLib.utils;


namespace DevDash.Controllers
{
	public class StaticController : _ApiController
	{
		/// <summary>
		/// When true, responses are publicly cacheable for a few minutes; when false, they are
		/// marked no-cache.
		/// </summary>
		public static bool CacheStaticResource { get; set; } = true;

		[HttpGet]
		[Route("favicon/{*id}")]
		public HttpResponseMessage Favicon(string id)
		{
			if (id.Contains("../") || id.Contains("..\\"))
			{
				throw new UriFormatException(id);
			}

			return GetFile("\\favicon\\"+ id.Replace("/","\\"));
		}
		
		[HttpGet]
		[Route("templates/{*id}")]
		public HttpResponseMessage Templates(string id)
		{
			if (id.Contains("../") || id.Contains("..\\"))
			{
				throw new UriFormatException(id);
			}

			// Templates always get TemplateTokens, so their placeholders are filled in.
			return GetFile("\\templates\\"+ id.Replace("/","\\"), new TemplateTokens());
		}

		[HttpGet]
		[Route("content/{*id}")]
		public HttpResponseMessage Content(string id)
		{
			if (id.Contains("../") || id.Contains("..\\"))
			{
				throw new UriFormatException(id);
			}

			return GetFile("\\content\\"+ id.Replace("/","\\"));
		}
		
		[HttpGet]
		[Route("scripts/{*id}")]
		public HttpResponseMessage Scripts(string id)
		{
			if (id.Contains("../") || id.Contains("..\\"))
			{
				throw new UriFormatException(id);
			}
			return GetFile("\\scripts\\"+ id.Replace("/","\\"));
		}
		
		[HttpGet]
		[Route("file/{*id}")]
		public HttpResponseMessage File(string id)
		{
			if (id.Contains("../") || id.Contains("..\\"))
			{
				throw new UriFormatException(id);
			}
			// This route adds no folder prefix, so the id names the resource directly.
			return GetFile(id.Replace("/","\\"));
		}

		internal static HttpResponseMessage GetFile(string file, object tokens)
		{
			// The token object is flattened into a name-to-value dictionary.
			return GetFile(file, tokens.ToTokenDictionary());
		}

		internal static HttpResponseMessage GetFile(string file, Dictionary<string, string> tokens = null)
		{
			// Any query or fragment is cut off, so "app.js?v=2" becomes "app.js".
			file = file.Split("?#".ToCharArray()).First();
			var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
			var mime = MimeMapping.GetMimeMapping(file, true);
			string content;
			
			try
			{
				var fileStream = ResourceProvider.GetResourceStream(file);

				// A null or empty dictionary streams the resource raw. Otherwise the whole text is
				// read and its placeholders are substituted.
				if (tokens?.Count > 0)
				{
					content = new StreamReader(fileStream).ReadToEnd();
					var finalFile = ParseTemplate(content, tokens);
					
					response.Content = new StringContent(finalFile, Encoding.UTF8, mime);
				}
				else
				{
					response.Content = new StreamContent(fileStream);
				}
			}
			catch (ArgumentNullException)
			{
				// A null argument or a missing resource gives 404; any other error is logged and
				// gives 500.
				return new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
			}
			catch (FileNotFoundException)
			{
				return new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				return new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
			}
		
			response.Content.Headers.ContentType = new MediaTypeHeaderValue(mime);

			// Cached responses live for 1 minute, or 5 in demo mode.
			int maxCachTimeMins = 1;
			if (AccountManager.GetAccountInfo()?.DemoMode ?? false) {
				maxCachTimeMins = 5;
			}
			if (CacheStaticResource)
			{
				response.Headers.CacheControl = new CacheControlHeaderValue { Public = true, MaxAge = TimeSpan.FromMinutes(maxCachTimeMins), MustRevalidate = true };
			}
			else
			{
				response.Headers.CacheControl = new CacheControlHeaderValue() { NoCache = true};
			}

			return response;
		}

		internal static string ParseTemplate(string template, Dictionary<string, string> tokens)
		{
			// The class also admits literal commas, and "@@@@" matches too. For example, with
			// {title: "Trace"}, "<h1>@@title@@</h1>" becomes "<h1>Trace</h1>". An unknown name is
			// replaced with an empty string, and each Replace covers every copy of that match.
			var matches = Regex.Matches(template, "@@[a-z,A-Z,0-9]*@@");
			var sb = new StringBuilder(template);
			
			foreach (Match match in matches)
			{
				string value = match.Value.Trim('@');
				sb.Replace(match.Value, tokens.ContainsKey(value) ? tokens[value] : string.Empty);
			}

			return sb.ToString();
		}
	}
}
