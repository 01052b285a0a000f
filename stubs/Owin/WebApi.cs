// Stand-in for System.Web.Http.Owin's UseWebApi (Microsoft.AspNet.WebApi.Owin is not served here):
// hands each request to Web API's own HttpServer and writes its answer back to the listener.
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Hosting;
using Microsoft.Owin.Extensions;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            var invoker = new HttpMessageInvoker(new HttpServer(configuration));
            return app.Use(new Func<AppFunc, AppFunc>(next => async env =>
            {
                var context = (System.Net.HttpListenerContext)env[Env.Context];
                var request = context.Request;
                using (var message = new HttpRequestMessage(new HttpMethod(request.HttpMethod), request.Url))
                {
                    // As under an OWIN host, a request without a body carries empty content.
                    message.Content = new StreamContent(request.HasEntityBody ? request.InputStream : System.IO.Stream.Null);
                    foreach (string name in request.Headers.AllKeys)
                    {
                        string[] values = request.Headers.GetValues(name);
                        if (!message.Headers.TryAddWithoutValidation(name, values))
                            message.Content.Headers.TryAddWithoutValidation(name, values);
                    }
                    message.Properties[HttpPropertyKeys.IsLocalKey] = new Lazy<bool>(() => request.IsLocal);

                    var token = (CancellationToken)env[Env.CallCancelled];
                    // Web API's answer is always written back and next is never called, unlike the
                    // real UseWebApi, which passes a 404 for an unmatched route on to the next
                    // stage.
                    using (HttpResponseMessage answer = await invoker.SendAsync(message, token))
                    {
                        var response = context.Response;
                        response.StatusCode = (int)answer.StatusCode;
                        if (answer.ReasonPhrase != null)
                            response.StatusDescription = answer.ReasonPhrase;
                        var headers = answer.Headers.AsEnumerable();
                        if (answer.Content != null)
                            headers = headers.Concat(answer.Content.Headers);
                        foreach (var header in headers)
                        {
                            string value = string.Join(", ", header.Value);
                            switch (header.Key.ToLowerInvariant())
                            {
                                case "content-length": response.ContentLength64 = long.Parse(value); break;
                                case "transfer-encoding": response.SendChunked = true; break;
                                case "keep-alive": break;
                                case "content-type": response.ContentType = value; break;
                                default: response.AddHeader(header.Key, value); break;
                            }
                        }
                        if (answer.Content != null)
                        {
                            if (answer.Content.Headers.ContentLength == null)
                                response.SendChunked = true;
                            await answer.Content.CopyToAsync(response.OutputStream);
                        }
                    }
                }
            }));
        }
    }
}
