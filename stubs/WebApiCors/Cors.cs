// Stand-in for Microsoft.AspNet.WebApi.Cors (not served here): EnableCorsAttribute and
// HttpConfiguration.EnableCors, as a message handler that answers preflight requests and adds the
// allow-origin header only for the listed origins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Cors;

namespace System.Web.Http.Cors
{
	public sealed class EnableCorsAttribute : Attribute
	{
		/// <summary>
		/// Each argument is a comma-separated list, or "*" for any.
		/// </summary>
		public EnableCorsAttribute(string origins, string headers, string methods)
		{
			Origins = Split(origins);
			Headers = Split(headers);
			Methods = Split(methods);
		}

		public IList<string> Origins { get; }
		public IList<string> Headers { get; }
		public IList<string> Methods { get; }

		private static IList<string> Split(string list) =>
			(list ?? "").Split(',').Select(i => i.Trim()).Where(i => i.Length > 0).ToList();

		internal static bool Allows(IList<string> allowed, string value) =>
			allowed.Contains("*") || allowed.Contains(value, StringComparer.OrdinalIgnoreCase);
	}

	internal class CorsMessageHandler : DelegatingHandler
	{
		private readonly EnableCorsAttribute _policy;

		public CorsMessageHandler(EnableCorsAttribute policy)
		{
			_policy = policy;
		}

		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			string origin = request.Headers.TryGetValues("Origin", out var origins) ? origins.FirstOrDefault() : null;
			if (origin == null)
				return await base.SendAsync(request, cancellationToken);

			bool originAllowed = EnableCorsAttribute.Allows(_policy.Origins, origin);
			if (request.Method == HttpMethod.Options && request.Headers.TryGetValues("Access-Control-Request-Method", out var methods))
			{
				string method = methods.First();
				string[] headers = request.Headers.TryGetValues("Access-Control-Request-Headers", out var h)
					? string.Join(",", h).Split(',').Select(i => i.Trim()).Where(i => i.Length > 0).ToArray()
					: new string[0];
				if (!originAllowed || !EnableCorsAttribute.Allows(_policy.Methods, method) || !headers.All(i => EnableCorsAttribute.Allows(_policy.Headers, i)))
					return new HttpResponseMessage(HttpStatusCode.BadRequest) { RequestMessage = request };

				var preflight = new HttpResponseMessage(HttpStatusCode.OK) { RequestMessage = request };
				preflight.Headers.Add("Access-Control-Allow-Origin", origin);
				preflight.Headers.Add("Access-Control-Allow-Methods", method);
				if (headers.Length > 0)
					preflight.Headers.Add("Access-Control-Allow-Headers", string.Join(",", headers));
				return preflight;
			}

			var response = await base.SendAsync(request, cancellationToken);
			if (originAllowed)
				response.Headers.Add("Access-Control-Allow-Origin", origin);
			return response;
		}
	}
}

namespace System.Web.Http
{
	public static class CorsHttpConfigurationExtensions
	{
		public static void EnableCors(this HttpConfiguration httpConfiguration, EnableCorsAttribute defaultPolicy)
		{
			// Unlike the library, this stub applies the given policy to every request through this
			// one handler, and an [EnableCors] on a controller changes nothing.
			httpConfiguration.MessageHandlers.Add(new CorsMessageHandler(defaultPolicy));
		}
	}
}
