using System.IO;
using Microsoft.AspNet.SignalR;

namespace DevDash.Models
{
    /// <summary>
    /// The dashboard's data: its folders and the messages it sends to the browsers.
    /// </summary>
    public static class DataManager
    {
        /// <summary>
        /// Sends the toast to the client with that connection id, or to every client when it is
        /// empty; the browser gets toast(message, level).
        /// </summary>
        public static void SendToastMessage(string message, ToastLevel level, string connId = null)
        {
            var hub = GlobalHost.ConnectionManager.GetHubContext<SignalHub>();
            dynamic clients = string.IsNullOrEmpty(connId) ? hub.Clients.All : hub.Clients.Client(connId);
            clients.toast(message, level);
        }

        /// <summary>
        /// The install folder (the current directory), ending with a separator.
        /// </summary>
        public static string GetBaseDirectory()
        {
            return Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The Data folder in the install folder, ending with a separator.
        /// </summary>
        public static string GetLocalDataFolder()
        {
            return $"{GetBaseDirectory()}Data{Path.DirectorySeparatorChar}";
        }

        /// <summary>
        /// The user's folder under the Data folder, ending with a separator.
        /// </summary>
        public static string GetUserDataFolder(string userId)
        {
            return $"{GetLocalDataFolder()}{userId}{Path.DirectorySeparatorChar}";
        }
    }
}
