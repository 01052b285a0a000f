// Stand-in for Microsoft.Owin.Hosting's WebApp (not served here): runs a Startup class's
// Configuration(IAppBuilder) and serves its pipeline with System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Extensions;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>Listens on <paramref name="url"/> (an HttpListener prefix such as "http://localhost:2012/") until disposed.</summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var builder = new AppBuilder();
            object startup = Activator.CreateInstance(typeof(TStartup));
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(global::Owin.IAppBuilder) }).Invoke(startup, new object[] { builder });
            return new Server(url, builder.Build());
        }

        sealed class Server : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            readonly CancellationTokenSource stopping = new CancellationTokenSource();
            readonly Func<IDictionary<string, object>, Task> app;

            public Server(string url, Func<IDictionary<string, object>, Task> app)
            {
                this.app = app;
                listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
                listener.Start();
                new Thread(Listen) { IsBackground = true, Name = "WebApp " + url }.Start();
            }

            void Listen()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { if (stopping.IsCancellationRequested) return; continue; }
                    Task.Run(() => Handle(context));
                }
            }

            async Task Handle(HttpListenerContext context)
            {
                // The environment carries only these four keys, while a Katana host also fills the
                // standard OWIN request and response keys such as owin.RequestMethod and
                // owin.RequestHeaders.
                var env = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    [Env.Context] = context,
                    [Env.PathBase] = "",
                    [Env.Path] = Uri.UnescapeDataString(context.Request.Url.AbsolutePath),
                    [Env.CallCancelled] = stopping.Token,
                };
                try
                {
                    await app(env);
                }
                catch (Exception)
                {
                    try { context.Response.StatusCode = 500; } catch (Exception) { }
                }
                try { context.Response.Close(); } catch (Exception) { }
            }

            public void Dispose()
            {
                stopping.Cancel();
                try { listener.Close(); } catch (Exception) { }
            }
        }
    }
}
