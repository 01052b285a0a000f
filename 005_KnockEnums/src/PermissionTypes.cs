/*
 * Builds named permission sets by OR-ing single-bit PermissionType flags and offers one extension
 * method that removes flags from the full set. Each set is a compile-time constant, so its numeric
 * value is copied into every assembly that uses it, and changing a set requires those callers to
 * be rebuilt. Several sets reference members marked Obsolete, which compiles with warnings.
 */
namespace Knock.Enums
{
    public static class PermissionTypes
    {
        /// <summary>
        /// All holds every defined flag except SupportUser (bit 18), including the obsolete ones.
        /// In other words, bits 0 to 17, 19 and 20 are set.
        /// </summary>
        public const PermissionType All = PermissionType.Account | PermissionType.Billing | PermissionType.UsersAndRoles | PermissionType.ConfigureDevices
                                                                 | PermissionType.EditConnections | PermissionType.APM
                                                                 | PermissionType.ViewApps | PermissionType.ConfigureApps
                                                                 | PermissionType.EditPassword | PermissionType.ViewPassword
                                                                 | PermissionType.EditDevice | PermissionType.ViewDevices
                                                                 | PermissionType.RemoteDesktop
                                                                 | PermissionType.FileMasking | PermissionType.EditQuery | PermissionType.RunQuery
                                                                 | PermissionType.KillProcess | PermissionType.StartStopApps | PermissionType.EventLog | PermissionType.FileBrowse
                                                                 ;

        /// <summary>
        /// Environments has exactly the same bits as Devices.
        /// </summary>
        public const PermissionType Environments = PermissionType.ViewApps | PermissionType.ConfigureApps
                                                                 | PermissionType.EditDevice | PermissionType.ViewDevices
                                                                 | PermissionType.RemoteDesktop
                                                                 | PermissionType.StartStopApps | PermissionType.EventLog | PermissionType.FileBrowse
                                                                 ;

        /// <summary>
        /// Equals 256 | 512 = 768, and both of these query flags are obsolete.
        /// </summary>
        public const PermissionType DataConnections = PermissionType.EditQuery | PermissionType.RunQuery;

        /// <summary>
        /// Equals 1024 | 2048 = 3072.
        /// </summary>
        public const PermissionType Passwords = PermissionType.EditPassword | PermissionType.ViewPassword;

        /// <summary>
        /// Apps and AppEnironments hold identical bits. Devices is the same set plus EditDevice.
        /// </summary>
        public const PermissionType Apps = PermissionType.ViewApps | PermissionType.ConfigureApps
                                                                 | PermissionType.ViewDevices | PermissionType.RemoteDesktop
                                                                 | PermissionType.StartStopApps | PermissionType.EventLog | PermissionType.FileBrowse;

        public const PermissionType AppEnironments = PermissionType.ViewApps | PermissionType.ConfigureApps
                                                                 | PermissionType.ViewDevices | PermissionType.RemoteDesktop
                                                                 | PermissionType.StartStopApps | PermissionType.EventLog | PermissionType.FileBrowse;

        public const PermissionType Devices = PermissionType.ViewApps | PermissionType.ConfigureApps
                                                                 | PermissionType.EditDevice | PermissionType.ViewDevices
                                                                 | PermissionType.RemoteDesktop
                                                                 | PermissionType.StartStopApps | PermissionType.EventLog | PermissionType.FileBrowse;


        /// <summary>
        /// Equals 64 | 8192 | 131072 = 139328: view apps, view devices and remote desktop.
        /// </summary>
        public const PermissionType ReadOnly = PermissionType.ViewApps
                                                                 | PermissionType.ViewDevices
                                                                 | PermissionType.RemoteDesktop
                                                                 ;

        /// <summary>
        /// Admin leaves out Account, Billing, UsersAndRoles, SupportUser and every obsolete flag.
        /// </summary>
        public const PermissionType Admin = PermissionType.ConfigureDevices | PermissionType.EditConnections | PermissionType.APM
                   | PermissionType.ViewApps | PermissionType.ConfigureApps
                   | PermissionType.EditPassword | PermissionType.ViewPassword
                   | PermissionType.EditDevice | PermissionType.ViewDevices
                   | PermissionType.RemoteDesktop;

        /// <summary>
        /// AccountAdmin is Admin plus Account, Billing and UsersAndRoles.
        /// </summary>
        public const PermissionType AccountAdmin = PermissionType.Account | PermissionType.Billing | PermissionType.UsersAndRoles
                                                                       | PermissionType.ConfigureDevices | PermissionType.EditConnections | PermissionType.APM
                                                                       | PermissionType.ViewApps | PermissionType.ConfigureApps
                                                                       | PermissionType.EditPassword | PermissionType.ViewPassword
                                                                       | PermissionType.EditDevice | PermissionType.ViewDevices
                                                                       | PermissionType.RemoteDesktop;

        /// <summary>
        /// This set is AccountAdmin plus the SupportUser flag, so it contains a bit that All lacks.
        /// </summary>
        public const PermissionType SupportUser = PermissionType.Account | PermissionType.Billing | PermissionType.UsersAndRoles
                                    | PermissionType.ConfigureDevices | PermissionType.EditConnections | PermissionType.APM
                                    | PermissionType.ViewApps | PermissionType.ConfigureApps
                                    | PermissionType.EditPassword | PermissionType.ViewPassword
                                    | PermissionType.EditDevice | PermissionType.ViewDevices
                                    | PermissionType.RemoteDesktop
                                    | PermissionType.SupportUser;


        /// <summary>
        /// Clears the given bits from All. For example, passing Billing drops bit 1 and keeps the
        /// rest. Bits in type that All lacks, such as SupportUser, are ignored, and passing None
        /// returns All unchanged. The result never contains SupportUser.
        /// </summary>
        public static PermissionType AllExceptThis(this PermissionType type)
        {
            return All & ~type;
        }

    }
}
