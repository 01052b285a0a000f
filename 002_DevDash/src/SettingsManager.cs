using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DevDash.Models;
using Profiler.Models;
using PrileRix.Core;

namespace DevDash
{
    /// <summary>
    /// The dashboard's settings, read from the [Settings] section of stackify.ini in the install
    /// folder.
    /// </summary>
    public static class SettingsManager
    {
        private const string IniFile = "stackify.ini";
        private const string Section = "Settings";

        /// <summary>
        /// Key and IV (Base64) for the encrypted values in stackify.ini, fixed for this machine.
        /// </summary>
        public static readonly string EncKey = Hash(SHA256.Create(), 32);
        public static readonly string EncIV = Hash(MD5.Create(), 16);

        public static DashSettings DashSettings { get; private set; } = new DashSettings();

        /// <summary>
        /// Reads stackify.ini again, creating it with the default port when it is missing, and
        /// giving it a new device id and anonymous id when it has none.
        /// </summary>
        public static void RefreshSettings()
        {
            var ini = new IniParser(IniFile);
            if (!File.Exists(IniFile))
                ini.AddSetting(Section, "Port", PrefixConstants.DefaultClientPort.ToString());
            if (ini.GetSetting(Section, "DeviceID") == null)
            {
                ini.AddSetting(Section, "DeviceID", NewDeviceId());
                ini.SaveSettings();
            }
            // The id the usage telemetry carries for this device, tied to nothing else.
            if (ini.GetSetting(Section, "AnonymousID") == null)
            {
                ini.AddSetting(Section, "AnonymousID", Guid.NewGuid().ToString());
                ini.SaveSettings();
            }

            DashSettings = new DashSettings
            {
                Port = GetInt(ini, "Port", PrefixConstants.DefaultClientPort),
                CacheSize = GetInt(ini, "MaxRequestCount", 200),
                MaxCacheAgeMins = GetInt(ini, "MaxCacheAgeMins", 60),
                DebugLogs = ini.GetSetting(Section, "CaptureDebug").ToBoolean(),
                TraceLogs = ini.GetSetting(Section, "CaptureTrace").ToBoolean(),
                RawUrls = ini.GetSetting(Section, "RawUrls").ToBoolean(),
                ShowSuggestions = (ini.GetSetting(Section, "ShowSuggestions") ?? "true").ToBoolean(),
                ProfileDotnet = ini.GetSetting(Section, "ProfileDotnet").ToBoolean(),
                EncryptedDeviceID = ini.GetSetting(Section, "DeviceID"),
                EncryptedAuthToken = ini.GetSetting(Section, "AuthToken"),
                AnonymousID = ini.GetSetting(Section, "AnonymousID"),
            };
        }

        /// <summary>
        /// Gives the settings a new device id when theirs is missing or not a Guid.
        /// </summary>
        public static void FixDeviceId()
        {
            string deviceId = null;
            try
            {
                deviceId = DashSettings.DeviceID;
            }
            catch (Exception ex)
            {
                Log.Warn("#FixDeviceId the device id could not be read", ex);
            }

            if (Guid.TryParse(deviceId, out _))
                return;

            var ini = new IniParser(IniFile);
            ini.AddSetting(Section, "DeviceID", NewDeviceId());
            ini.SaveSettings();
            RefreshSettings();
        }

        /// <summary>
        /// True when the .NET profiler is switched on in the settings.
        /// </summary>
        public static bool IsDotNetProfilerConfigured()
        {
            return DashSettings.ProfileDotnet;
        }

        private static string NewDeviceId()
        {
            return Knock.Tools.Encryption.Encrypt(Guid.NewGuid().ToString(), EncKey, EncIV);
        }

        private static int GetInt(IniParser ini, string key, int defaultValue)
        {
            return int.TryParse(ini.GetSetting(Section, key), out int value) ? value : defaultValue;
        }

        private static string Hash(HashAlgorithm algorithm, int length)
        {
            using (algorithm)
            {
                byte[] hash = algorithm.ComputeHash(Encoding.UTF8.GetBytes("DevDash|" + Environment.MachineName));
                return Convert.ToBase64String(hash, 0, length);
            }
        }
    }
}
