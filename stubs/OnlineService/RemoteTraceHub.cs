// Stand-in for the online service's remote-trace hub ("prefixclienthub"), which the dashboard's
// HubApi asks for a trace by its key on the SignalR stand-in. Remote traces are a licensed feature
// and this service, as a licence server, refuses them: findTrace is acknowledged and the update
// denies the live copy, sending the dashboard to the stored one, which GetTableTrace refuses.
using Microsoft.AspNet.SignalR;
using Profiler.Models;

namespace OnlineService
{
    public class PrefixClientHub : Hub
    {
        public RemoteTraceResponseType FindTrace(FindTraceRequest request)
        {
            Clients.Caller.findTraceUpdate($"Access denied to trace {request?.TraceKey}: remote traces need a premium licence.",
                RemoteTraceMessageType.NoLongerCached, "");
            return RemoteTraceResponseType.Authorized;
        }
    }
}
