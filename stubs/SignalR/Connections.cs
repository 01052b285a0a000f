// Stand-in for the SignalR 2 server's connection tracking and message bus (Microsoft.AspNet.SignalR.Core
// is not served here): each connection keeps a numbered buffer of the messages sent to it, which its
// transport reads from the cursor the client holds.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    sealed class Connection
    {
        const int Kept = 1000;
        readonly List<KeyValuePair<long, JObject>> messages = new List<KeyValuePair<long, JObject>>();
        TaskCompletionSource<bool> signal = new TaskCompletionSource<bool>();
        long last;

        public Connection(string id, IEnumerable<string> hubs)
        {
            Id = id;
            Hubs = new HashSet<string>(hubs, StringComparer.OrdinalIgnoreCase);
        }

        public string Id { get; }
        public HashSet<string> Hubs { get; }
        public bool Disconnected { get; private set; }
        /// <summary>The request now serving this connection; null while none does.</summary>
        public object Transport { get; private set; }
        public DateTime GoneSince { get; private set; } = DateTime.UtcNow;

        public long Cursor { get { lock (messages) return last; } }

        public void Add(JObject message)
        {
            lock (messages)
            {
                messages.Add(new KeyValuePair<long, JObject>(++last, message));
                if (messages.Count > Kept)
                    messages.RemoveRange(0, messages.Count - Kept);
            }
            Wake();
        }

        /// <summary>The messages after <paramref name="cursor"/>, and the new cursor.</summary>
        public List<JObject> After(ref long cursor)
        {
            lock (messages)
            {
                long from = cursor;
                cursor = last;
                return messages.Where(m => m.Key > from).Select(m => m.Value).ToList();
            }
        }

        /// <summary>A task that ends when a message comes, the transport is replaced or the connection ends.</summary>
        public Task Changed { get { lock (messages) return signal.Task; } }

        void Wake()
        {
            TaskCompletionSource<bool> old;
            lock (messages) { old = signal; signal = new TaskCompletionSource<bool>(); }
            old.TrySetResult(true);
        }

        public void Attach(object transport)
        {
            lock (messages) Transport = transport;
            Wake();
        }

        public void Detach(object transport)
        {
            lock (messages)
            {
                if (Transport != transport) return;
                Transport = null;
                GoneSince = DateTime.UtcNow;
            }
        }

        public bool End()
        {
            lock (messages)
            {
                if (Disconnected) return false;
                Disconnected = true;
            }
            Wake();
            return true;
        }
    }

    static class Connections
    {
        static readonly ConcurrentDictionary<string, Connection> all = new ConcurrentDictionary<string, Connection>();
        static readonly ConcurrentDictionary<string, Type> hubs = new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        static readonly Timer sweeper = new Timer(_ => Sweep(), null, 1000, 1000);

        public static TimeSpan DisconnectTimeout => GlobalHost.Configuration.DisconnectTimeout;
        public static TimeSpan KeepAlive => TimeSpan.FromTicks(DisconnectTimeout.Ticks / 3);

        public static Connection Find(string id)
        {
            Connection connection;
            return id != null && all.TryGetValue(id, out connection) ? connection : null;
        }

        public static Connection Add(string id, IEnumerable<string> hubNames)
        {
            return all.GetOrAdd(id, _ => new Connection(id, hubNames));
        }

        /// <summary>Disconnects the connections whose transport has been gone longer than the timeout.</summary>
        static void Sweep()
        {
            foreach (var connection in all.Values)
                if (connection.Transport == null && DateTime.UtcNow - connection.GoneSince > DisconnectTimeout)
                    Disconnect(connection, false);
        }

        public static void Disconnect(Connection connection, bool stopCalled)
        {
            Connection removed;
            all.TryRemove(connection.Id, out removed);
            if (connection.End())
                Raise(connection, hub => hub.OnDisconnected(stopCalled));
        }

        /// <summary>Runs an event on a new instance of each hub the connection uses.</summary>
        public static void Raise(Connection connection, Func<Hub, Task> handler)
        {
            foreach (string name in connection.Hubs.ToList())
            {
                Type type = HubType(name);
                if (type == null) continue;
                try { handler(Create(type, connection.Id)).Wait(); }
                catch (Exception) { }
            }
        }

        public static Hub Create(Type type, string connectionId)
        {
            var hub = (Hub)Activator.CreateInstance(type);
            hub.Context = new HubCallerContext(connectionId);
            hub.Clients = new HubCallerClients(type.Name, connectionId);
            return hub;
        }

        /// <summary>The non-abstract Hub subclass of that name (case ignored) in the loaded assemblies.</summary>
        public static Type HubType(string name)
        {
            Type type;
            if (hubs.TryGetValue(name, out type)) return type;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (Type t in types)
                    if (!t.IsAbstract && typeof(Hub).IsAssignableFrom(t))
                        hubs[t.Name] = t;
            }
            return hubs.TryGetValue(name, out type) ? type : null;
        }

        /// <summary>Queues a client method call for one connection, or for every connection that uses the hub.</summary>
        public static void Send(string hub, string connectionId, string method, object[] args)
        {
            var message = new JObject { ["H"] = hub, ["M"] = method, ["A"] = JArray.FromObject(args) };
            if (connectionId != null)
                Find(connectionId)?.Add(message);
            else
                foreach (var connection in all.Values)
                    if (connection.Hubs.Contains(hub))
                        connection.Add(message);
        }
    }
}
