/*
 * Supplies a port number, device and user identifiers as Guids, and a version string.
 */
using System;

namespace Knock.Tools.ContextProvider {
    public interface IPrefixContextProvider {
        int PrefixPort { get; } 
        Guid DeviceId { get; }
        Guid UserId { get; }
        string Version { get; }
    }
}
