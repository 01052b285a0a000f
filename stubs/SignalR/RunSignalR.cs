// Stand-in for the SignalR 2 server's OWIN endpoint (Microsoft.AspNet.SignalR.Core is not served
// here): RunSignalR answers the hub protocol's requests (negotiate, connect, reconnect, poll, start,
// send, ping, abort) over server-sent events and long polling; WebSockets are not offered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Owin
{
    public static class OwinExtensions
    {
        public static IAppBuilder RunSignalR(this IAppBuilder builder, HubConfiguration configuration)
        {
            return builder.Use(new Func<AppFunc, AppFunc>(next => env => new HubRequest(env, configuration).Answer()));
        }
    }

    sealed class HubRequest
    {
        readonly HttpListenerContext context;
        readonly string path, pathBase;
        readonly CancellationToken stopping;
        readonly HubConfiguration configuration;

        public HubRequest(IDictionary<string, object> env, HubConfiguration configuration)
        {
            context = (HttpListenerContext)env["System.Net.HttpListenerContext"];
            path = ((string)env["owin.RequestPath"]).TrimEnd('/').ToLowerInvariant();
            pathBase = (string)env["owin.RequestPathBase"];
            stopping = (CancellationToken)env["owin.CallCancelled"];
            this.configuration = configuration;
        }

        string Query(string name) => context.Request.QueryString[name];
        string ConnectionId => Query("connectionToken");

        public Task Answer()
        {
            if (path == "/negotiate") return Negotiate();
            if (path == "/ping") return Json(new JObject { ["Response"] = "pong" });
            if (path == "/start") return Json(new JObject { ["Response"] = "started" });
            if (path == "/send") return Send();
            if (path == "/abort") return Abort();
            string transport = Query("transport");
            bool connect = path == "/connect", reconnect = path == "/reconnect", poll = path == "/poll";
            if (!connect && !reconnect && !poll)
                return Status(404);
            // A foreverFrame request also gets 400 here, though SignalR 2's server serves that
            // transport as well.
            if (transport != "serverSentEvents" && transport != "longPolling")
                return Status(400);
            long cursor;
            long.TryParse(Query("messageId"), out cursor);
            Connection connection = Connections.Find(ConnectionId);
            if (connect)
            {
                if (string.IsNullOrEmpty(ConnectionId)) return Status(400);
                var names = JArray.Parse(Query("connectionData") ?? "[]").Select(h => (string)h["name"] ?? (string)h["Name"]);
                connection = Connections.Add(ConnectionId, names);
                cursor = connection.Cursor;
            }
            if (connection == null)
                return transport == "longPolling" ? Json(new JObject { ["D"] = 1 }) : EventStream(null, 0, false, false);
            if (transport == "longPolling")
                return connect ? Initialize(connection, cursor) : Poll(connection, cursor, reconnect);
            return EventStream(connection, cursor, connect, reconnect);
        }

        Task Negotiate()
        {
            string id = Guid.NewGuid().ToString();
            // The connection token here is the bare connection id, where SignalR's server hands
            // out a protected token built from the id and the user name and unprotects it on every
            // request; ConnectionTimeout is set to the keep-alive interval, the longest Poll holds
            // a request, not SignalR's 110-second default.
            return Json(new JObject
            {
                ["Url"] = pathBase,
                ["ConnectionToken"] = id,
                ["ConnectionId"] = id,
                ["KeepAliveTimeout"] = Connections.KeepAlive.TotalSeconds * 2,
                ["DisconnectTimeout"] = Connections.DisconnectTimeout.TotalSeconds,
                ["ConnectionTimeout"] = Connections.KeepAlive.TotalSeconds,
                ["TryWebSockets"] = false,
                ["ProtocolVersion"] = Query("clientProtocol") ?? "1.5",
                ["TransportConnectTimeout"] = 5.0,
                ["LongPollDelay"] = 0.0,
            });
        }

        static JObject Batch(long cursor, IEnumerable<JObject> messages) =>
            new JObject { ["C"] = cursor.ToString(), ["M"] = new JArray(messages) };

        /// <summary>Long polling's connect: answers at once that the connection is up.</summary>
        async Task Initialize(Connection connection, long cursor)
        {
            var init = Batch(cursor, new JObject[0]);
            init["S"] = 1;
            await Json(init);
            Connections.Raise(connection, hub => hub.OnConnected());
        }

        /// <summary>Holds the request until messages come after the cursor, the connection ends or a keep-alive
        /// interval passes (short, so that a client that is gone is noticed within the disconnect timeout).</summary>
        async Task Poll(Connection connection, long cursor, bool reconnect)
        {
            object me = new object();
            connection.Attach(me);
            if (reconnect)
                Connections.Raise(connection, hub => hub.OnReconnected());
            var until = DateTime.UtcNow + Connections.KeepAlive;
            try
            {
                while (true)
                {
                    Task changed = connection.Changed;
                    var messages = connection.After(ref cursor);
                    if (messages.Count > 0 || connection.Disconnected || connection.Transport != me || DateTime.UtcNow >= until || stopping.IsCancellationRequested)
                    {
                        var batch = Batch(cursor, messages);
                        if (connection.Disconnected) batch["D"] = 1;
                        await Json(batch);
                        return;
                    }
                    await Task.WhenAny(changed, Task.Delay(until - DateTime.UtcNow));
                }
            }
            finally { connection.Detach(me); }
        }

        /// <summary>Server-sent events: every batch after the cursor, and a keep-alive when nothing came for a while.</summary>
        async Task EventStream(Connection connection, long cursor, bool connect, bool reconnect)
        {
            var response = context.Response;
            response.ContentType = "text/event-stream";
            response.AddHeader("Cache-Control", "no-cache");
            response.SendChunked = true;
            Stream output = response.OutputStream;
            object me = new object();
            try
            {
                await Event(output, "initialized");
                if (connection == null)
                {
                    await Event(output, "{\"D\":1}");
                    return;
                }
                connection.Attach(me);
                if (connect)
                {
                    var init = Batch(cursor, new JObject[0]);
                    init["S"] = 1;
                    await Event(output, init.ToString(Formatting.None));
                    Connections.Raise(connection, hub => hub.OnConnected());
                }
                if (reconnect)
                    Connections.Raise(connection, hub => hub.OnReconnected());
                while (!connection.Disconnected && connection.Transport == me && !stopping.IsCancellationRequested)
                {
                    Task changed = connection.Changed;
                    var messages = connection.After(ref cursor);
                    if (messages.Count > 0)
                    {
                        await Event(output, Batch(cursor, messages).ToString(Formatting.None));
                        continue;
                    }
                    if (await Task.WhenAny(changed, Task.Delay(Connections.KeepAlive)) != changed)
                        await Event(output, "{}");
                }
            }
            catch (Exception) { }
            finally { connection?.Detach(me); }
        }

        static async Task Event(Stream output, string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
            await output.WriteAsync(bytes, 0, bytes.Length);
            await output.FlushAsync();
        }

        /// <summary>A hub method call: {"H","M","A","I"} in the "data" form field, answered with {"I","R"} or {"I","E"}.</summary>
        async Task Send()
        {
            string data = Query("data");
            if (context.Request.HasEntityBody)
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = await reader.ReadToEndAsync();
                foreach (string pair in body.Split('&'))
                    if (pair.StartsWith("data="))
                        data = WebUtility.UrlDecode(pair.Substring(5));
            }
            JObject call = JObject.Parse(data);
            var answer = new JObject { ["I"] = call["I"] };
            try
            {
                string hubName = (string)call["H"], methodName = (string)call["M"];
                var args = (JArray)call["A"] ?? new JArray();
                Type type = Connections.HubType(hubName);
                if (type == null)
                    throw new InvalidOperationException("'" + hubName + "' Hub could not be resolved.");
                MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase)
                        && m.GetBaseDefinition().DeclaringType != typeof(Hub) && m.DeclaringType != typeof(object) && m.GetParameters().Length == args.Count);
                if (method == null)
                    throw new InvalidOperationException("'" + methodName + "' method could not be resolved on hub '" + hubName + "'.");
                object[] values = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
                object result = method.Invoke(Connections.Create(type, ConnectionId), values);
                if (result is Task task)
                {
                    await task;
                    result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
                }
                if (method.ReturnType != typeof(void) && method.ReturnType != typeof(Task))
                    answer["R"] = result == null ? JValue.CreateNull() : JToken.FromObject(result);
            }
            catch (Exception e)
            {
                while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null)
                    e = e.InnerException;
                // The message of every exception goes back to the caller, whereas SignalR's server
                // passes it on only for a HubException or with EnableDetailedErrors set, and
                // otherwise sends a generic error text.
                answer["E"] = e.Message;
            }
            await Json(answer);
        }

        Task Abort()
        {
            Connection connection = Connections.Find(ConnectionId);
            if (connection != null)
                Connections.Disconnect(connection, true);
            return Task.FromResult(0);
        }

        Task Status(int code)
        {
            context.Response.StatusCode = code;
            return Task.FromResult(0);
        }

        /// <summary>Writes a JSON answer, wrapped in the JSONP callback when that is enabled and asked for.</summary>
        Task Json(JObject value)
        {
            string text = value.ToString(Formatting.None), callback = Query("callback");
            var response = context.Response;
            if (configuration.EnableJSONP && !string.IsNullOrEmpty(callback))
            {
                text = callback + "(" + text + ");";
                response.ContentType = "application/javascript; charset=UTF-8";
            }
            else
                response.ContentType = "application/json; charset=UTF-8";
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.ContentLength64 = bytes.Length;
            return response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        }
    }
}
