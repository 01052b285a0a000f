using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.Principal;

namespace Gardaren.Security
{
    /// <summary>
    /// Impersonates a different user, must call Undo() as soon as we are done
    /// </summary>
    public class ImpersonateUser
    {
        /// <summary>
        /// Each instance keeps its own context and token, so Undo reverts the impersonation that
        /// this instance started.
        /// </summary>
        private WindowsImpersonationContext impersonatedUser;
        private IntPtr tokenHandle = new IntPtr(0);

        /// <summary>
        /// Impersonates a different user, must call Undo() as soon as we are done
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public void Impersonate(string domainName, string userName, string password)
        {
            try
            {
                // initialize token
                tokenHandle = IntPtr.Zero;

                // logon with user credentials
                bool returnValue = LogonUser(userName, domainName, password, 2, 0, ref tokenHandle);

                if (false == returnValue)
                {
                    // Must be read right after LogonUser; SetLastError on the import makes it
                    // valid.
                    int ret = Marshal.GetLastWin32Error();
                    throw new System.ComponentModel.Win32Exception(ret);
                }

                using (var newId = new WindowsIdentity(tokenHandle))
                    impersonatedUser = newId.Impersonate();
            }
            catch (Exception)
            {
                // Close the token on failure so the handle does not leak, then rethrow the
                // original error.
                if (tokenHandle != IntPtr.Zero)
                {
                    CloseHandle(tokenHandle);
                    tokenHandle = IntPtr.Zero;
                }

                throw;
            }
        }

        /// <summary>
        /// Releases the impersonated user, allowing this process to run as the current Windows account again.
        /// </summary>
        public void Undo()
        {
            // Throws if Impersonate never succeeded. The token field is not reset here, so it
            // still holds the closed value afterwards.
            impersonatedUser.Undo();

            // Free the tokens.
            if (tokenHandle != IntPtr.Zero)
                CloseHandle(tokenHandle);

        }

        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword,
            int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public extern static bool CloseHandle(IntPtr handle);
    }
}
