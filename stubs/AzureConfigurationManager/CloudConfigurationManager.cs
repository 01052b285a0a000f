// Stand-in for Microsoft.Azure.CloudConfigurationManager (the cloud settings reader, not served
// here). Outside a cloud role it reads the application's appSettings.
using System.Configuration;

namespace Microsoft.Azure
{
    public static class CloudConfigurationManager
    {
        /// <summary>The app setting of that name, or null when there is none.</summary>
        public static string GetSetting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }
    }
}
