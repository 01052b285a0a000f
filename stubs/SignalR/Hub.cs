// Stand-in for the SignalR 2 server's hub API (Microsoft.AspNet.SignalR.Core is not served here):
// Hub, its caller context and clients, GlobalHost, IHubContext and HubConfiguration.
using System;
using System.Dynamic;
using System.Threading.Tasks;

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
        public HubCallerContext Context { get; set; }
        public HubCallerClients Clients { get; set; }

        public virtual Task OnConnected() => Task.FromResult(0);
        public virtual Task OnReconnected() => Task.FromResult(0);
        public virtual Task OnDisconnected(bool stopCalled) => Task.FromResult(0);
    }

    public class HubCallerContext
    {
        public HubCallerContext(string connectionId) { ConnectionId = connectionId; }
        public string ConnectionId { get; }
    }

    /// <summary>The clients of one hub; each call on them sends that client method with its arguments.</summary>
    public class HubClients
    {
        readonly string hub;
        internal HubClients(string hub) { this.hub = hub; }

        public dynamic All => new ClientProxy(hub, null);
        public dynamic Client(string connectionId) => new ClientProxy(hub, connectionId ?? "");
    }

    public class HubCallerClients : HubClients
    {
        internal HubCallerClients(string hub, string connectionId) : base(hub) { Caller = Client(connectionId); }
        public dynamic Caller { get; }
    }

    public interface IHubContext
    {
        HubClients Clients { get; }
    }

    public class HubContext : IHubContext
    {
        internal HubContext(string hub) { Clients = new HubClients(hub); }
        public HubClients Clients { get; }
    }

    public class HubConfiguration
    {
        /// <summary>Lets the answers be wrapped in the "callback" query parameter's function.</summary>
        public bool EnableJSONP { get; set; }
    }

    public class HostConfiguration
    {
        /// <summary>How long a connection whose transport is gone is kept before it is disconnected; keep-alives go every third of it.</summary>
        public TimeSpan DisconnectTimeout { get; set; } = TimeSpan.FromSeconds(30);
    }

    public class ConnectionManager
    {
        public IHubContext GetHubContext<T>() where T : Hub => new HubContext(typeof(T).Name);
    }

    public static class GlobalHost
    {
        public static HostConfiguration Configuration { get; } = new HostConfiguration();
        public static ConnectionManager ConnectionManager { get; } = new ConnectionManager();
    }

    /// <summary>A client method call on all the hub's connections (id null) or on one.</summary>
    sealed class ClientProxy : DynamicObject
    {
        readonly string hub, connectionId;
        public ClientProxy(string hub, string connectionId) { this.hub = hub; this.connectionId = connectionId; }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            Connections.Send(hub, connectionId, binder.Name, args);
            result = Task.FromResult(0);
            return true;
        }
    }
}
