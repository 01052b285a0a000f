/*
 * Supplies the remote endpoints the app calls, each read from a configuration setting with a
 * fallback built from a root URL. The two roots are resolved once, from settings or fixed
 * defaults, given a trailing slash and cached in static fields. The endpoint properties read their
 * own setting on every access. A configured endpoint is used exactly as written, and only the
 * fallback depends on a root.
 */
using System;
using System.Net;
using CLRProfiler;


namespace DevDash
{
    public static class Uris
    {
        private const string DefaultApiRoot = "https://api.belnonia.example/";
        private const string DefaultOpsRoot = "https://s1.belnonia.example/";

        private static string _opsRootRuntime;
        private static string _apiRootRuntime;

        public static string OpsRoot
        {
            get
            {
                // A null field means not yet resolved. After the first call the field is never
                // null, so the setting is read only once.
                if (_opsRootRuntime != null) return _opsRootRuntime;

                _opsRootRuntime = Configs.GetSetting("Uri.OpsRoot");
                if (string.IsNullOrWhiteSpace(_opsRootRuntime))
                    _opsRootRuntime = DefaultOpsRoot;
                // The trailing slash lets fallbacks append paths directly; for example, a root
                // ending in /x becomes /x/.
                if (!_opsRootRuntime.EndsWith("/"))
                    _opsRootRuntime += "/";
                return _opsRootRuntime;
            }
        }

        /// <summary>
        /// Resolved the same way as OpsRoot. Being private, it is used only through the fallbacks
        /// below.
        /// </summary>
        private static string ApiRoot
        {
            get
            {
                if (_apiRootRuntime != null) return _apiRootRuntime;

                _apiRootRuntime = Configs.GetSetting("Uri.ApiRoot");
                if (string.IsNullOrWhiteSpace(_apiRootRuntime))
                    _apiRootRuntime = DefaultApiRoot;
                if (!_apiRootRuntime.EndsWith("/"))
                    _apiRootRuntime += "/";
                return _apiRootRuntime;
            }
        }

        /// <summary>
        /// When the setting returns a non-null value, it is used unchanged, even if empty. Only
        /// null falls back to the API root plus the fixed path.
        /// </summary>
        public static string DevicePing => Configs.GetSetting("Uri.DevicePing") ?? $"{ApiRoot}api/prefix/DevicePing";

        public static string GetMessages => Configs.GetSetting("Uri.GetMessages") ?? $"{ApiRoot}api/prefix/GetMessages";

        public static string LinkBelnonia => Configs.GetSetting("Uri.LinkBelnonia") ?? $"{ApiRoot}api/prefix/validatebelnoniauser";

        public static string GetTableTrace => Configs.GetSetting("Uri.GetTableTrace") ?? $"{ApiRoot}api/prefix/GetTableTrace";
        public static string RemoteTraceHub => Configs.GetSetting("Uri.RemoteTraceHub") ?? $"{ApiRoot}";

        public static string UrlStats => Configs.GetSetting("Uri.UrlStats") ?? $"{ApiRoot}api/prefix/urlstats";

        public static string Register => Configs.GetSetting("Uri.Register") ?? $"{ApiRoot}api/prefix/register";

        /// <summary>
        /// Reads the key Uri.VerifyEmail, not one named after this property.
        /// </summary>
        public static string ValidateEmail => Configs.GetSetting("Uri.VerifyEmail") ?? $"{ApiRoot}api/prefix/VerifyEmail";

        public static string RequestVerificationCode => Configs.GetSetting("Uri.RequestVerificationCode") ?? $"{ApiRoot}api/prefix/requestverificationcode";

        public static string ActivateTrial => Configs.GetSetting("Uri.ActivateTrial") ?? $"{ApiRoot}api/prefix/ActivateTrial";


        public static string UpgradeLink
        {

            get
            {
                // A configured template has [EMAIL] replaced with the URL-encoded account email.
                // Without a setting, the encoded email goes into the e query parameter after the
                // ops root.
                string link = Configs.GetSetting("Uri.UpgradeLink")?.Replace("[EMAIL]", WebUtility.UrlEncode(AccountManager.GetAccountInfo()?.Email));
                if (link == null)
                    link = $"{OpsRoot}prefix?e={WebUtility.UrlEncode(AccountManager.GetAccountInfo()?.Email)}";
                return link;

            }
        }

        /// <summary>
        /// Replaces [ID] and [DATE] in the configured template, or builds the fallback, using the
        /// date in UTC and round-trip O format. Every +00:00 in the result then becomes Z. For
        /// example, 10:00 at offset +02:00 becomes 08:00:00.0000000+00:00 and then
        /// 08:00:00.0000000Z.
        /// </summary>
        public static string TraceLink(string id, DateTimeOffset date)
            => (Configs.GetSetting("Uri.TraceLink")?.Replace("[ID]", id).Replace("[DATE]", date.ToUniversalTime().ToString("O")) ?? $"{ApiRoot}Performance/Trace/{id}?date={date.ToUniversalTime():O}").Replace("+00:00", "Z");



        public static string ValidateAuthToken => Configs.GetSetting("Uri.ValidateAuthToken") ?? $"{ApiRoot}api/prefixtoken/validate";

        public static string RegisterBelnoniaViaAuthToken => Configs.GetSetting("Uri.RegisterBelnoniaViaAuthToken") ?? $"{ApiRoot}api/prefixtoken/register";
    }
}
