/*
 * Builds the OWIN pipeline: a SignalR branch under /signalr with its own CORS policy, then Web API
 * with attribute routes and CORS for the same origin list. The SignalR map is registered first, so
 * requests under its path go to the hub branch instead of Web API. A compression handler is added
 * only in demonstration mode. Last, a setting can turn off caching of static resources.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Extensions.Compression.Core.Compressors;
using System.Net.Http.Extensions.Compression.Core.Interfaces;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Extensions;
using Owin;
using System;
using System.Threading.Tasks;
using System.Web.Cors;
using Microsoft.AspNet.WebApi.Extensions.Compression.Server;
using System.Net.Http.Extensions.Compression.Core;
using DevDash.Controllers;

namespace DevDash
{
    public class Startup
    {
        // This code configures Web API.
        public void Configuration(IAppBuilder app)
        {
            // A connection that has been gone for six seconds is treated by SignalR as
            // disconnected.
            GlobalHost.Configuration.DisconnectTimeout = TimeSpan.FromSeconds(6);
            // One comma-separated string feeds both CORS setups. The SignalR branch splits it and
            // trims each entry, while EnableCorsAttribute takes the whole string.
            const string origins = "http://localhost, http://127.0.0.1, https://dev-ops.belnonia.example, https://qa.belnonia.example, https://mc.belnonia.example, https://s1.belnonia.example, http://prefixdemo.belnonia.example, http://demo.prefix.example";
            app.Map("/signalr", map =>
            {
                // The hub accepts the origins listed, as the Web API below does, and no JSONP.
                CorsPolicy hubPolicy = new CorsPolicy { AllowAnyHeader = true, AllowAnyMethod = true, SupportsCredentials = true };
                foreach (string origin in origins.Split(','))
                    hubPolicy.Origins.Add(origin.Trim());
                // The resolver hands back the same policy object for every request.
                map.UseCors(new CorsOptions { PolicyProvider = new CorsPolicyProvider { PolicyResolver = request => Task.FromResult(hubPolicy) } });
                HubConfiguration hubConfiguration = new HubConfiguration
                {
                    EnableJSONP = false
                };
                map.RunSignalR(hubConfiguration);
            });

            // Configure Web API for self-host.
            HttpConfiguration config = new HttpConfiguration();

            // Any header and any method are allowed, but only from the listed origins.
            EnableCorsAttribute corsAttribute = new EnableCorsAttribute(origins, "*", "*");

            config.EnableCors(corsAttribute);

            // Inserting at index 0 makes compression the first message handler. Gzip or deflate is
            // chosen from the client's Accept-Encoding.
            if (AccountManager.IsDemonstrationMode)
            {
                config.MessageHandlers.Insert(0,
                    new ServerCompressionHandler(new ICompressor[]
                        {new GZipCompressor(), new DeflateCompressor()}
                    ));
            }
            // Web API routes
            config.MapHttpAttributeRoutes();

            // Removing application/xml from the XML formatter sends clients that ask for XML the
            // JSON formatter's output. If no entry matches, the lookup gives null and nothing is
            // removed.
            MediaTypeHeaderValue appXmlType = config.Formatters.XmlFormatter.SupportedMediaTypes.FirstOrDefault(t => t.MediaType == "application/xml");
            config.Formatters.XmlFormatter.SupportedMediaTypes.Remove(appXmlType);
            app.UseWebApi(config);

            // A missing setting counts as true. Only the text false, in any letter case, turns
            // caching off, and any other value leaves the flag as it was.
            string caching = CLRProfiler.Configs.GetSetting("CacheStaticResources") ?? "true";
            if (caching.Equals("false", StringComparison.OrdinalIgnoreCase))
                StaticController.CacheStaticResource = false;


        }
    }
}
