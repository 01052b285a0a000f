/*
 * Sends JSON POST requests to the account API and keeps a shared bearer token in step with
 * AccountManager. AuthenticateAccount clears the bearer and posts with Basic credentials.
 * PostAuthenticated otherwise falls back to the current bearer, calls DoPost, and turns failure
 * statuses into exceptions. Every request also carries the identity headers from
 * GetAuthenticationHeaders, one of which is an RSA-encrypted token built by GenerateToken and
 * Encrypt. When a request carried an Authorization header, a rotated token in the response
 * replaces the stored bearer through UpdateBearer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PrileRix.Core;
using DevDash.Models;
using System.Net;
using Profiler.Models;
using System.Security.Cryptography;
using System.Net.NetworkInformation;

namespace DevDash.PelleVik
{
    internal static class ApiClient
    {
        private static readonly object BearerLock;
        /// <summary>
        /// Current bearer token. It is null when none is known or after AuthenticateAccount resets
        /// it, and it is written only through UpdateBearer.
        /// </summary>
        private static string _bearer;
        /// <summary>
        /// Public RSA key parts, base64-encoded, which Encrypt imports on every call.
        /// </summary>
        private const string modulus = "zRGgoe2vytmRIkKsE/LW8o0Lhv/U2SHx1niopSgEf2yp/3qfgu5wg19iywtbRLUtfKJe1+DS24Q7MKh3tO/SaZCZoPIOrTmutyLx4eJB5GJSKK3CiVPy2Yqht8r4+Wb7rH0bZjMqyfFmEhwfp3+GDDyP0HtGtzfV14I0xFAPtcU=";
        private const string exponent = "AQAB";

        static ApiClient()
        {
            // Must be assigned before CheckBearer runs, because CheckBearer locks on it and
            // locking on a null reference throws ArgumentNullException.
            BearerLock = new object();
            CheckBearer();
        }

        /// <summary>
        /// Outcome of one POST. Success and Result are set only for 2xx responses, and Content only
        /// when a failed response was logged with its body.
        /// </summary>
        class PostResult<T>
        {
            public T Result { get; set; }
            public HttpStatusCode Status { get; set; }

            public string ReasonPhrase { get; set; }

            public bool Success { get; set; }

            public string Content { get; set; }

            public string NextToken { get; set; }
        }

        private static string BearerToken
        {
            get { return _bearer; }
        }

        /// <summary>
        /// Rejects any URL that does not start with "https:" before the credentials are encoded.
        /// Credentials are joined as "user:password", ASCII-encoded (non-ASCII characters become
        /// '?') and then base64-encoded.
        /// </summary>
        public static async Task<T> AuthenticateAccount<T>(string url, object request, string username, string password)
        {
            if (!url.StartsWith("https:"))
            {
                throw new ApiClientException("Requested URL would result in unsafe credentials submission.");
            }
            // Clearing the bearer first means the Basic header is the only Authorization sent. A
            // token returned in the response then becomes the new bearer.
            UpdateBearer(null);
            var credentialsToEncode = String.Format("{0}:{1}", username, password);
            var base64String = Convert.ToBase64String(Encoding.ASCII.GetBytes(credentialsToEncode));
            var auth = new AuthenticationHeaderValue("Basic", base64String);
            // logRequestOnFail is false, so a failed login logs only the URL, not the request.
            return await PostAuthenticated<T>(url, request, null, auth, false);
        }

        /// <summary>
        /// Returns the deserialized body on success. With no auth given, the current bearer is
        /// used. If there is no bearer, the request goes out without Authorization and no token
        /// rotation is read.
        /// </summary>
        public static async Task<T> PostAuthenticated<T>(string url, object request, Dictionary<string, string> headers = null, AuthenticationHeaderValue auth = null, bool logRequestOnFail = true)
        {
            try
            {
                if (auth == null)
                    auth = GetBearerAuth();

                var result = await DoPost<T>(url, request, headers, auth, logRequestOnFail).ConfigureAwait(continueOnCapturedContext: false);
                if (result.Success)
                {
                    return result.Result;
                }
                else
                {
                    // The HTTP status is cast to AuthorizationCodes. The four listed codes become
                    // LicenseTypeException; any other failure becomes ApiClientException with
                    // status, reason and body, and the body part is empty when logRequestOnFail
                    // was false.
                    var licenseType = (AuthorizationCodes)result.Status;
                    switch (licenseType)
                    {
                        case AuthorizationCodes.TokenExpired:
                        case AuthorizationCodes.PaymentRequired:
                        case AuthorizationCodes.InvalidCredentials:
                        case AuthorizationCodes.TooManyActivations:
                            throw new LicenseTypeException(result.ReasonPhrase, licenseType);
                    }
                    throw new ApiClientException($"{result.Status} - {result.ReasonPhrase} - {result.Content}");
                }
            }
            catch (LicenseTypeException e)
            {
                // AccountManager reacts to the license code first, then the same exception is
                // rethrown to the caller.
                AccountManager.ProcessExceptionCode(e);
                throw;
            }
        }

        #region Authentication

        /// <summary>
        /// Refreshes from AccountManager before reading, so a bearer stored there is picked up.
        /// Returns null when no bearer is known.
        /// </summary>
        private static AuthenticationHeaderValue GetBearerAuth()
        {
            AuthenticationHeaderValue auth = null;
            CheckBearer();
            var token = BearerToken;
            if (token != null)
                auth = new AuthenticationHeaderValue("Bearer", token);
            return auth;
        }

        /// <summary>
        /// Takes the last value of the next-auth-token header. An absent or blank value leaves the
        /// current bearer unchanged.
        /// </summary>
        private static void UpdateBearerAuthFromResponse(HttpResponseMessage response)
        {
            IEnumerable<string> headerValues;
            string token = null;
            if (response.Headers.TryGetValues("x-stackify-next-authtoken", out headerValues))
            {
                token = headerValues.LastOrDefault();
            }
            if (!string.IsNullOrWhiteSpace(token))
            {
                UpdateBearer(token);
            }

        }

        /// <summary>
        /// A new HttpClient is built for each call, so the default headers set below apply to this
        /// request only.
        /// </summary>
        private static async Task<PostResult<T>> DoPost<T>(string url, object request, Dictionary<string, string> headers, AuthenticationHeaderValue auth = null, bool logRequestOnFail = true)
        {
            Log.Info("POST " + url);
            var result = new PostResult<T>();
            try
            {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    if (headers != null)
                    {
                        foreach (var h in headers)
                        {
                            client.DefaultRequestHeaders.Add(h.Key, h.Value);
                        }
                    }
                    // Adds the identity headers. The bearer is not added here because
                    // GetAuthenticationHeaders is called without addBearerIfAvailable.
                    foreach (var h in DevDash.PelleVik.ApiClient.GetAuthenticationHeaders())
                    {
                        client.DefaultRequestHeaders.Add(h.Key, h.Value);
                    }
                    if (auth != null)
                        client.DefaultRequestHeaders.Authorization = auth;
                    var response = await client.PostAsync(url, new StringContent(JsonConvert.SerializeObject(request), UTF8Encoding.UTF8, "application/json")).ConfigureAwait(false);
                    result.ReasonPhrase = response.ReasonPhrase;
                    result.Status = response.StatusCode;
                    Log.Info("HTTP Status: " + response.StatusCode);
                    // Rotation is read on failed responses too, but only for requests that carried
                    // an Authorization header.
                    if (auth != null)
                        DevDash.PelleVik.ApiClient.UpdateBearerAuthFromResponse(response);
                    if (response.IsSuccessStatusCode)
                    {
                        result.Success = true;
                        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        result.Result = JsonConvert.DeserializeObject<T>(json);
                    }
                    else
                    {
                        if (logRequestOnFail)
                        {
                            // Only this branch reads the response body, so Content stays null when
                            // logRequestOnFail is false.
                            result.Content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            Log.Error(string.Format("{0}\n{1}\n{2}", url, JsonConvert.SerializeObject(request, Formatting.None), result.Content));
                            DevDash.PelleVik.ApiClient.CheckIfUsingProxy();
                        }
                        else
                        {
                            Log.Error(url);
                            DevDash.PelleVik.ApiClient.CheckIfUsingProxy();
                        }
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Transport errors are logged with a proxy check and rethrown unchanged. HTTP
                // error statuses are not thrown here; the caller decides.
                DevDash.PelleVik.ApiClient.CheckIfUsingProxy();
                Log.Error(string.Format("Error connecting to {0}", url), ex);
                throw;
            }
        }

        /// <summary>
        /// Lazy iterator: the account is read only when enumeration starts. The id header is
        /// "accountId:deviceId", so with no account and device "D1" it is ":D1". The auth header is
        /// empty when no account exists.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> GetAuthenticationHeaders(bool addBearerIfAvailable = false)
        {
            var account = AccountManager.GetAccountInfo();
            yield return new KeyValuePair<string, string>("x-stackify-prefix-auth", GenerateToken() ?? "");
            yield return new KeyValuePair<string, string>("x-stackify-prefix-id", string.Format("{0}:{1}", account?.Id ?? "", SettingsManager.DashSettings.DeviceID));
            if (addBearerIfAvailable && !string.IsNullOrWhiteSpace(BearerToken))
            {
                var auth = new AuthenticationHeaderValue("Bearer", BearerToken);
                yield return new KeyValuePair<string, string>("Authorization", auth.ToString());
            }
        }

        /// <summary>
        /// Checks if http requests will be using a proxy
        /// </summary>
        public static void CheckIfUsingProxy()
        {
            try
            {
                // Only logs and changes nothing. A proxy that is bypassed for the register URI
                // produces no message, and errors are logged instead of thrown.
                var fromSystemProxy = System.Net.WebRequest.GetSystemWebProxy();
                if (fromSystemProxy.IsBypassed(new Uri(Uris.Register)))
                {
                    return;
                }

                var from = fromSystemProxy.GetProxy(new Uri(Uris.Register));
                Log.Warn(String.Format("Proxy is configured {0}", from));
            }
            catch (Exception e)
            {
                Log.Error("error setting proxy", e);
            }
        }

        #endregion
        #region Bearer

        /// <summary>
        /// Returns null without an account. Builds a JSON string by interpolation with the user id,
        /// device id and token lowercased, plus a round-trip UTC timestamp, the port and the entry
        /// assembly version, then encrypts it. The dashboard setting's token takes precedence over
        /// the account's.
        /// </summary>
        private static string GenerateToken()
        {
            var account = AccountManager.GetAccountInfo();
            if (account == null) return null;
            var token = SettingsManager.DashSettings.AuthToken ?? account.AuthToken?.ToString() ?? string.Empty;
            var userid = account.Id?.ToLower();
            var deviceId = account.DeviceId?.ToLower();
            var stamp = DateTime.UtcNow.ToString("O");
            var port = SettingsManager.DashSettings.Port;
            var version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
            var raw = $"{{\"UserId\":\"{userid}\",\"DeviceId\":\"{deviceId}\",\"Token\":\"{token.ToLower()}\",\"TimeStamp\":\"{stamp}\",\"Port\":\"{port}\",\"Version\":\"{version}\"}}";
            return Encrypt(raw);
        }

        /// <summary>
        /// Copies the bearer saved by AccountManager into _bearer when nothing is held or the
        /// values differ ignoring case. A blank stored value never clears the current one.
        /// </summary>
        private static void CheckBearer()
        {
            var newBearer = AccountManager.GetBearer();
            bool isNewValue;
            lock (BearerLock)
            {
                isNewValue = string.IsNullOrWhiteSpace(BearerToken) || !BearerToken.Equals(newBearer, StringComparison.OrdinalIgnoreCase);
            }
            if (isNewValue && !string.IsNullOrWhiteSpace(newBearer))
            {
                UpdateBearer(newBearer);
            }
        }

        /// <summary>
        /// Compare-and-swap: the value read before the lock must still be current inside it.
        /// Otherwise another thread has already replaced it and this call does nothing. A real
        /// change is also passed to AccountManager.SetBearer, and passing null clears the token.
        /// </summary>
        private static void UpdateBearer(string possiblyNewValue)
        {
            var original = _bearer;
            if (possiblyNewValue == original)
                return;

            lock (BearerLock)
            {
                if (_bearer != original)
                    return; // someone beat us to the punch
                _bearer = possiblyNewValue;
            }
            AccountManager.SetBearer(_bearer);
        }

        #endregion
        /// <summary>
        /// Encrypts the input in 40-character pieces. Each piece is encoded as UTF-16 (80 bytes),
        /// RSA-encrypted with PKCS#1 v1.5 padding (the false argument), base64-encoded and followed
        /// by a space. A 100-character input gives pieces of 40, 40 and 20 and so three
        /// space-terminated blocks; an empty input returns an empty string.
        /// </summary>
        public static string Encrypt(string value)
        {
            using RSACryptoServiceProvider cryptoProvider = new RSACryptoServiceProvider();
            var rsaParameters = new RSAParameters();
            rsaParameters.Modulus = Convert.FromBase64String(modulus);
            rsaParameters.Exponent = Convert.FromBase64String(exponent);
            cryptoProvider.ImportParameters(rsaParameters);
            //Breaking the text into encryptable sizes
            string output = string.Empty;

            while (value.Length > 0)
            {
                var toEncode = value.Substring(0, Math.Min(40, value.Length));
                value = value.Length > 40 ? value.Substring(40) : string.Empty;
                output += Convert.ToBase64String(cryptoProvider.Encrypt(Encoding.Unicode.GetBytes(toEncode), false)) + (" ");
            }
            return output;

        }
    }
}
