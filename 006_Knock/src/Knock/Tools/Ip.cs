/*
 * Decides whether a host name or address refers to this machine, either by shortcut names or by
 * comparing its DNS addresses with those of the local host name.
 */
using System.Net;
using System.Net.Sockets;
using log4net;
using System.Linq;

namespace Knock.Tools
{
    public class Ip
    {
        private static ILog log = LogManager.GetLogger(typeof(Ip));

        public static bool IsLocalAddress(string ipString)
        {
            if (string.IsNullOrEmpty(ipString))
                return false;

            if (ipString == "." || ipString == "127.0.0.1" || ipString == "localhost")
                return true;

            IPAddress[] targetAddresses;

            try
            {
                // Any shared address means local. A host that doesn't resolve, or any other socket
                // error, ends as false, while other exceptions propagate.
                targetAddresses = Dns.GetHostAddresses(ipString);
                var localAddresses = Dns.GetHostAddresses(Dns.GetHostName());

                foreach (var localAddress in localAddresses)
                {
                    if (targetAddresses.Contains(localAddress))
                        return true;
                }
            }
            catch (SocketException socketException)
            {
                if (socketException.SocketErrorCode == SocketError.HostNotFound)
                    return false;
            }

            return false;
        }
    }
}
