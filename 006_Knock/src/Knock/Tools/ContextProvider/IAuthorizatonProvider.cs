/*
 * Contract for checking whether a given permission type is authorized.
 */
using Knock.Enums;

namespace Knock.Tools.ContextProvider{
    public interface IAuthorizatonProvider
    {
        bool IsAuthorized(PermissionType type);
    }
}
