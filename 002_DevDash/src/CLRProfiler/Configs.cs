using System.Configuration;

namespace CLRProfiler
{
    /// <summary>
    /// The program's app settings, from the host's .config file.
    /// </summary>
    public static class Configs
    {
        /// <summary>
        /// The setting's value, or null when it is not set.
        /// </summary>
        public static string GetSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
