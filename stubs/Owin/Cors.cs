// Stand-in for Microsoft.Owin.Cors (not served here): CorsOptions.AllowAll and UseCors, which
// answer preflight requests and let any origin read the answers of the branch they are used on.
using System;
using System.Threading.Tasks;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Extensions;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        /// <summary>Any origin, header and method, with credentials.</summary>
        public static readonly CorsOptions AllowAll = new CorsOptions();
    }
}

namespace Owin
{
    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            return app.Use(new Func<AppFunc, AppFunc>(next => env =>
            {
                var context = (System.Net.HttpListenerContext)env[Env.Context];
                string origin = context.Request.Headers["Origin"];
                if (string.IsNullOrEmpty(origin))
                    return next(env);
                var response = context.Response;
                response.AddHeader("Access-Control-Allow-Origin", origin);
                response.AddHeader("Access-Control-Allow-Credentials", "true");
                string method = context.Request.Headers["Access-Control-Request-Method"];
                if (context.Request.HttpMethod != "OPTIONS" || string.IsNullOrEmpty(method))
                    return next(env);
                response.AddHeader("Access-Control-Allow-Methods", method);
                string headers = context.Request.Headers["Access-Control-Request-Headers"];
                if (!string.IsNullOrEmpty(headers))
                    response.AddHeader("Access-Control-Allow-Headers", headers);
                response.StatusCode = 200;
                return Task.FromResult(0);
            }));
        }
    }
}
