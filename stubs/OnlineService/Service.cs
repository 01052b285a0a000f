// Stand-in for the online account, sign-in, licence and message service that the dashboard's
// ApiClient posts to under its Uri.ApiRoot setting (the real one can't be had here). It reads the
// request models of Profiler.Models and answers their response models. Its users live in memory:
// registration by email mails a verification code to a mailbox that GET standin/mail?to= reads, and
// password and token sign-in check against the users a caller gave it (POST standin/users). As a
// licence server it always refuses: every account has the free licence with no expiry, and trials,
// URL statistics and stored remote traces are refused, and so is the remote-trace hub (see
// RemoteTraceHub.cs, served under signalr/). The messages come from messages.json. As the online
// trace share it keeps the traces posted to api/upload in memory and answers the address that
// reads each back (GET standin/trace?id=). As the usage telemetry's ingestion endpoint it keeps
// the items posted to v2/track, which GET standin/telemetry reads back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNet.SignalR;
using Owin;
using Profiler.Models;
using Profiler.Models.Models;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace OnlineService
{
    public sealed class Service : IDisposable
    {
        /// <summary>The header that hands the client the bearer to send next.</summary>
        private const string NextTokenHeader = "x-stackify-next-authtoken";

        internal static Service Current;

        private readonly ConcurrentDictionary<string, User> _users = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _signInTokens = new Dictionary<string, string>();
        private readonly List<StoredMessage> _messages;
        private readonly ConcurrentDictionary<string, JToken> _traces = new ConcurrentDictionary<string, JToken>();
        private readonly ConcurrentQueue<JObject> _telemetry = new ConcurrentQueue<JObject>();
        private readonly Random _random = new Random();
        private readonly Dictionary<string, Func<Call, object>> _routes;
        private IDisposable _web;
        private TcpListener _tls;

        /// <summary>The http address, e.g. http://localhost:2013/.</summary>
        public string Url { get; private set; }

        /// <summary>The https address, or null when the https port could not be opened.</summary>
        public string TlsUrl { get; private set; }

        private Service()
        {
            _messages = JsonConvert.DeserializeObject<List<StoredMessage>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "messages.json")));
            _routes = new Dictionary<string, Func<Call, object>>(StringComparer.OrdinalIgnoreCase)
            {
                ["api/prefix/register"] = Register,
                ["api/prefix/DevicePing"] = c => Find(c.Read<PingRequest>().Email) is User u ? Licence(u) : c.Refuse(404, "Unknown account"),
                ["api/prefix/VerifyEmail"] = VerifyEmail,
                ["api/prefix/requestverificationcode"] = RequestVerificationCode,
                ["api/prefix/validatebelnoniauser"] = SignInWithPassword,
                ["api/prefix/GetMessages"] = c => _messages.Where(m => m.Demo == c.Read<GetMessagesRequest>().Demo)
                    .Select(m => new Message { Type = m.Type, Html = m.Html, Link = m.Link }).ToList(),
                ["api/prefix/ActivateTrial"] = Licensed,
                ["api/prefix/urlstats"] = Licensed,
                ["api/prefix/GetTableTrace"] = Licensed,
                ["api/prefixtoken/validate"] = ValidateSignInToken,
                ["api/prefixtoken/register"] = RegisterWithSignInToken,
                ["api/upload"] = KeepTrace,
                ["v2/track"] = KeepTelemetry,
                ["standin/telemetry"] = c => _telemetry.ToArray(),
                ["standin/trace"] = c => _traces.TryGetValue(c.Request.QueryString["id"] ?? "", out var trace) ? trace : c.Refuse(404, "No such trace"),
                // What a user has outside the dashboard: the service's web sign-in and their mailbox.
                ["standin/users"] = GiveUser,
                ["standin/signin"] = WebSignIn,
                ["standin/mail"] = c => Find(c.Request.QueryString["to"])?.Code ?? c.Refuse(404, "No mail"),
            };
        }

        /// <summary>Serves http on localhost:<paramref name="port"/> and https on localhost:<paramref name="tlsPort"/> (see Tls).</summary>
        public static Service Start(int port, int tlsPort)
        {
            var service = new Service();
            Current = service;
            service.Url = $"http://localhost:{port}/";
            service._web = WebApp.Start<Startup>(service.Url);
            try
            {
                service._tls = Tls.Start(tlsPort, port);
                service.TlsUrl = $"https://localhost:{tlsPort}/";
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("The https port is not open: " + ex.Message);
            }
            return service;
        }

        public void Dispose()
        {
            _tls?.Stop();
            _web.Dispose();
        }

        internal Task Handle(IDictionary<string, object> env, AppFunc next)
        {
            var context = (HttpListenerContext)env["System.Net.HttpListenerContext"];
            string path = ((string)env["owin.RequestPath"]).Trim('/');
            if (!_routes.TryGetValue(path, out var route))
                return next(env);

            var call = new Call(context);
            object reply;
            if (path.StartsWith("api/") && context.Request.HttpMethod != "POST")
                reply = call.Refuse(405, "POST only");
            else
                lock (_users)
                {
                    // Any call with a bearer the service gave out gets it back as the one to send next.
                    if (call.Bearer != null && _users.Values.Any(u => u.Bearer == call.Bearer))
                        context.Response.Headers[NextTokenHeader] = call.Bearer;
                    reply = route(call);
                }

            string text = reply as string ?? (reply == null ? "" : JsonConvert.SerializeObject(reply));
            context.Response.ContentType = reply is string ? "text/plain; charset=utf-8" : "application/json; charset=utf-8";
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            return Task.FromResult(0);
        }

        private object Register(Call call)
        {
            var request = call.Read<RegisterRequest>();
            string email = request.email?.Trim();
            if (string.IsNullOrEmpty(email) || !email.Contains("@"))
                return new RegisterResponse { Message = "Please enter a valid email address." };

            var user = _users.GetOrAdd(email, e => new User { Email = e });
            if (!user.Verified)
                Mail(user);
            return new RegisterResponse
            {
                Success = true,
                Message = user.Verified ? "Registered." : $"We sent a verification code to {email}.",
                UserInfo = Licence(user)
            };
        }

        private object VerifyEmail(Call call)
        {
            var request = call.Read<EmailVerificationRequest>();
            var user = Find(request.Email);
            bool valid = user?.Code != null && user.Code == request.Token?.Trim();
            if (valid)
            {
                user.Verified = true;
                user.Code = null;
            }
            return new EmailVerificationResponse
            {
                Success = valid,
                Message = valid ? "Email verified." : "Invalid verification code.",
                FunctionType = user == null ? AvailableFunctionType.None : Licence(user).FunctionType
            };
        }

        private object RequestVerificationCode(Call call)
        {
            var user = Find(call.Read<EmailVerificationRequest>().Email);
            if (user == null || user.Verified)
                return new EmailVerificationResponse { Message = "There is no email to verify." };
            Mail(user);
            return new EmailVerificationResponse { Success = true, Message = "We sent a new verification code.", FunctionType = AvailableFunctionType.NeedEmailVerification };
        }

        /// <summary>HTTP Basic sign-in; the new bearer comes back in the next-token header.</summary>
        private object SignInWithPassword(Call call)
        {
            string basic = call.Request.Headers["Authorization"];
            string[] pair = basic != null && basic.StartsWith("Basic ")
                ? Encoding.ASCII.GetString(Convert.FromBase64String(basic.Substring(6))).Split(new[] { ':' }, 2)
                : new string[0];
            var user = pair.Length == 2 ? Find(pair[0]) : null;
            if (user?.Password == null || user.Password != pair[1])
                return call.Refuse(403, "Invalid email or password");

            user.Bearer = NewToken();
            call.Response.Headers[NextTokenHeader] = user.Bearer;
            return new ValidateBelnoniaUserResponse { Success = true, Message = "Signed in.", AuthToken = user.AuthToken };
        }

        /// <summary>
        /// The licence server's answer to a trial, URL statistics or a shared trace: a caller it
        /// does not know is refused with 401, one it knows with 402, as no account holds a licence.
        /// </summary>
        private object Licensed(Call call)
        {
            string id = call.Request.Headers["x-stackify-prefix-id"]?.Split(':')[0];
            bool known = _users.Values.Any(u => (call.Bearer != null && u.Bearer == call.Bearer) || u.Id.ToString() == id);
            return known ? call.Refuse(402, "No licence for this") : call.Refuse(401, "Unknown account");
        }

        /// <summary>The trace share: keeps the trace of a posted {name, trace, screenshot} and answers its address.</summary>
        private object KeepTrace(Call call)
        {
            var trace = call.Read<JObject>()["trace"];
            if (trace == null || trace.Type != JTokenType.Object)
                return call.Refuse(400, "No trace");
            string id = NewToken();
            _traces[id] = trace;
            return $"{Url}standin/trace?id={id}";
        }

        /// <summary>The ingestion endpoint: keeps each telemetry item of the posted lines of JSON.</summary>
        private object KeepTelemetry(Call call)
        {
            var items = call.Body.Split('\n').Where(line => line.Trim().Length > 0).Select(JObject.Parse).ToList();
            items.ForEach(_telemetry.Enqueue);
            return new { itemsReceived = items.Count, itemsAccepted = items.Count, errors = new object[0] };
        }

        /// <summary>A sign-in token from the web sign-in stays valid until a device registers with it.</summary>
        private object ValidateSignInToken(Call call)
        {
            var request = call.Read<TokenAuthRequest>();
            return _signInTokens.TryGetValue(request.Token ?? "", out string email)
                ? TokenAuthResponse.CreateSuccess(request.Token, email)
                : TokenAuthResponse.CreateFailure();
        }

        private object RegisterWithSignInToken(Call call)
        {
            var request = call.Read<TokenRegisterRequest>();
            if (!_signInTokens.TryGetValue(request.Token ?? "", out string email) || !email.Equals(request.EmailAddress, StringComparison.OrdinalIgnoreCase))
                return TokenRegisterResponse.CreateFailure();

            _signInTokens.Remove(request.Token);
            var user = _users[email];
            user.Bearer = NewToken();
            return TokenRegisterResponse.CreateSuccess(user.AuthToken, user.Id.ToString(), user.Bearer);
        }

        /// <summary>Adds a user with a password (an account made on the service's web site), or sets one's password.</summary>
        private object GiveUser(Call call)
        {
            var given = call.Read<UserModel>();
            if (string.IsNullOrWhiteSpace(given.Email) || string.IsNullOrEmpty(given.Password))
                return call.Refuse(400, "Email and Password are needed");
            var user = _users.GetOrAdd(given.Email.Trim(), e => new User { Email = e });
            user.Password = given.Password;
            user.Verified = true;
            return new { UserID = user.Id };
        }

        /// <summary>The web sign-in: checks the password and answers the token its link to the dashboard carries.</summary>
        private object WebSignIn(Call call)
        {
            var given = call.Read<UserModel>();
            var user = Find(given.Email);
            if (user?.Password == null || user.Password != given.Password)
                return call.Refuse(403, "Invalid email or password");
            string token = NewToken();
            _signInTokens[token] = user.Email;
            return token;
        }

        private User Find(string email)
        {
            return email != null && _users.TryGetValue(email.Trim(), out var user) ? user : null;
        }

        private void Mail(User user)
        {
            user.Code = _random.Next(100000, 1000000).ToString();
        }

        private static PingResponse Licence(User user)
        {
            return new PingResponse
            {
                Success = true,
                UserID = user.Id,
                IsBelnoniaAccount = user.Password != null,
                UserLicenseMode = LicenseType.Standard,
                DeviceLicenseMode = LicenseType.Standard,
                FunctionType = user.Verified ? AvailableFunctionType.None : AvailableFunctionType.NeedEmailVerification,
                LicenseExpiration = null
            };
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        private sealed class User
        {
            public readonly Guid Id = Guid.NewGuid();
            public readonly Guid AuthToken = Guid.NewGuid();
            public string Email;
            public string Password;
            public bool Verified;
            /// <summary>The last verification code mailed, until it is used.</summary>
            public string Code;
            public string Bearer;
        }

        private sealed class StoredMessage : Message
        {
            /// <summary>Shown only to a dashboard in demonstration mode.</summary>
            public bool Demo { get; set; }
        }

        private sealed class Call
        {
            public readonly HttpListenerRequest Request;
            public readonly HttpListenerResponse Response;
            public readonly string Bearer;
            public readonly string Body;

            public Call(HttpListenerContext context)
            {
                Request = context.Request;
                Response = context.Response;
                string auth = Request.Headers["Authorization"];
                Bearer = auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : null;
                Stream body = Request.InputStream;
                if (Request.Headers["Content-Encoding"] == "gzip")
                    body = new GZipStream(body, CompressionMode.Decompress);
                using (var reader = new StreamReader(body, Encoding.UTF8))
                    Body = reader.ReadToEnd();
            }

            public T Read<T>() where T : new()
            {
                return JsonConvert.DeserializeObject<T>(Body) ?? new T();
            }

            public object Refuse(int status, string reason)
            {
                Response.StatusCode = status;
                Response.StatusDescription = reason;
                return reason;
            }
        }
    }

    /// <summary>The OWIN start-up that hands each request to the running service.</summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            app.Map("/signalr", map => map.RunSignalR(new HubConfiguration()));
            app.Use(new Func<AppFunc, AppFunc>(next => env => Service.Current.Handle(env, next)));
        }
    }
}
