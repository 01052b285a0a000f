/*
 * Adds client and user identity, a super-user flag and source IP to permission checks.
 */
using Knock.Enums;

namespace Knock.Tools.ContextProvider
{
    public interface IClientContextProvider:IAuthorizatonProvider 
    {
        int ClientId { get; }
        int UserId { get; }
        bool IsSuperUser { get; }
        string SourceIpAddress { get; }
    }
}
