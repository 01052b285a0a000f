using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;

namespace DevDash
{
    /// <summary>
    /// The dashboard's hub at /signalr: the server pushes toasts, requests and other updates to
    /// the browsers connected to it.
    /// </summary>
    public class SignalHub : Hub
    {
        private static readonly ConcurrentDictionary<string, bool> Connections = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// True while at least one dashboard client is connected.
        /// </summary>
        public static bool IsConnected => !Connections.IsEmpty;

        public override Task OnConnected()
        {
            Connections[Context.ConnectionId] = true;
            return base.OnConnected();
        }

        public override Task OnReconnected()
        {
            Connections[Context.ConnectionId] = true;
            return base.OnReconnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            Connections.TryRemove(Context.ConnectionId, out _);
            return base.OnDisconnected(stopCalled);
        }
    }
}
