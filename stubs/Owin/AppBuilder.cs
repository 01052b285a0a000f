// Stand-in for the Owin package's IAppBuilder and Microsoft.Owin's Map extension (not served here):
// a pipeline of OWIN-style stages over an environment dictionary that carries the HttpListenerContext.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin.Extensions;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>Adds a stage: a Func&lt;AppFunc, AppFunc&gt; that gets the next stage and returns its own.</summary>
        IAppBuilder Use(object middleware);
    }

    public static class MapExtensions
    {
        /// <summary>Requests under <paramref name="pathMatch"/> go to the branch (with the path moved to the base); the rest go on.</summary>
        public static IAppBuilder Map(this IAppBuilder app, string pathMatch, Action<IAppBuilder> configuration)
        {
            var branch = new AppBuilder();
            configuration(branch);
            AppFunc branchApp = branch.Build();
            string match = pathMatch.TrimEnd('/');
            return app.Use(new Func<AppFunc, AppFunc>(next => env =>
            {
                string path = (string)env[Env.Path];
                if (!path.StartsWith(match, StringComparison.OrdinalIgnoreCase)
                    || (path.Length > match.Length && path[match.Length] != '/'))
                    return next(env);
                env[Env.PathBase] = (string)env[Env.PathBase] + path.Substring(0, match.Length);
                env[Env.Path] = path.Substring(match.Length);
                return branchApp(env);
            }));
        }
    }
}

namespace Microsoft.Owin.Extensions
{
    /// <summary>The environment keys the stages share.</summary>
    internal static class Env
    {
        public const string PathBase = "owin.RequestPathBase";
        public const string Path = "owin.RequestPath";
        public const string CallCancelled = "owin.CallCancelled";
        public const string Context = "System.Net.HttpListenerContext";
    }

    internal class AppBuilder : global::Owin.IAppBuilder
    {
        readonly List<Func<AppFunc, AppFunc>> stages = new List<Func<AppFunc, AppFunc>>();

        public global::Owin.IAppBuilder Use(object middleware)
        {
            stages.Add((Func<AppFunc, AppFunc>)middleware);
            return this;
        }

        /// <summary>Chains the stages; the end answers 404.</summary>
        public AppFunc Build()
        {
            AppFunc app = env =>
            {
                ((System.Net.HttpListenerContext)env[Env.Context]).Response.StatusCode = 404;
                return Task.FromResult(0);
            };
            for (int i = stages.Count - 1; i >= 0; i--)
                app = stages[i](app);
            return app;
        }
    }
}
