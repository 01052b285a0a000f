// Stand-in for Microsoft.Owin.Cors and Microsoft.AspNet.Cors's CorsPolicy (not served here):
// UseCors with a policy provider, which answers preflight requests and lets the policy's origins
// read the answers of the branch it is used on.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Cors;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Extensions;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace System.Web.Cors
{
    public class CorsPolicy
    {
        public IList<string> Origins { get; } = new List<string>();
        public bool AllowAnyHeader { get; set; }
        public bool AllowAnyMethod { get; set; }
        public bool SupportsCredentials { get; set; }
    }
}

namespace Microsoft.Owin
{
    /// <summary>The request a policy is resolved for; the resolvers here read none of its members.</summary>
    public interface IOwinRequest
    {
    }

    internal sealed class OwinRequest : IOwinRequest
    {
    }
}

namespace Microsoft.Owin.Cors
{
    public class CorsPolicyProvider
    {
        public Func<IOwinRequest, Task<CorsPolicy>> PolicyResolver { get; set; }
    }

    public class CorsOptions
    {
        public CorsPolicyProvider PolicyProvider { get; set; }
    }
}

namespace Owin
{
    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            return app.Use(new Func<AppFunc, AppFunc>(next => async env =>
            {
                var context = (System.Net.HttpListenerContext)env[Env.Context];
                string origin = context.Request.Headers["Origin"];
                // The resolver gets an empty request with no members, whereas Microsoft.Owin.Cors
                // passes it the current request.
                CorsPolicy policy = string.IsNullOrEmpty(origin) ? null : await options.PolicyProvider.PolicyResolver(new OwinRequest());
                // This CorsPolicy has no AllowAnyOrigin, Methods or Headers, so an origin passes
                // only when it is listed in Origins.
                if (policy == null || !policy.Origins.Contains(origin))
                {
                    await next(env);
                    return;
                }
                var response = context.Response;
                response.AddHeader("Access-Control-Allow-Origin", origin);
                if (policy.SupportsCredentials)
                    response.AddHeader("Access-Control-Allow-Credentials", "true");
                string method = context.Request.Headers["Access-Control-Request-Method"];
                if (context.Request.HttpMethod != "OPTIONS" || string.IsNullOrEmpty(method))
                {
                    await next(env);
                    return;
                }
                if (policy.AllowAnyMethod)
                    response.AddHeader("Access-Control-Allow-Methods", method);
                string headers = context.Request.Headers["Access-Control-Request-Headers"];
                if (policy.AllowAnyHeader && !string.IsNullOrEmpty(headers))
                    response.AddHeader("Access-Control-Allow-Headers", headers);
                response.StatusCode = 200;
            }));
        }
    }
}
