/*
 * Declares the kinds of security entity and the PermissionType flags that the permission sets
 * combine. PermissionType gives each member its own bit from 0 to 20, so any set of permissions is
 * a single int built with | and tested with &.
 */
using System;

namespace Knock.Enums
{
    /// <summary>
    /// Values are not in declaration order. AppEnvironment is 16 although it follows Environment at
    /// 10, and no member has 3 to 9 or 13. Unknown is -1, so the default value is Global.
    /// </summary>
    public enum SecurityEntityType : int
    {
        Unknown=-1,
        Global = 0,
        Device = 1,
        Application = 2,
        Environment = 10,
        AppEnvironment = 16,
        Password = 11,
        DataConnection = 12,
        ResourceGroup = 14,
        Monitor = 15
    }

    /// <summary>
    /// None is 0, so HasFlag(PermissionType.None) is true for every value.
    /// </summary>
    [Flags]
    public enum PermissionType
    {
        None = 0,

        Account = 1 << 0,

        Billing = 1 << 1,

        UsersAndRoles = 1 << 2,

        ConfigureDevices = 1 << 3,


        /// <summary>
        /// Marked obsolete without the error flag, so uses compile with a warning; the bit is still
        /// part of All.
        /// </summary>
        [Obsolete]
        FileMasking = 1 << 4,

        EditConnections = 1 << 5,

        /// <summary>
        /// APM takes bit 19 (524288) although it is declared among the low bits. SupportUser uses
        /// bit 18 and KillProcess bit 20.
        /// </summary>
        APM = 1 << 19,


        ViewApps = 1 << 6,
        ConfigureApps = 1 << 7,


        [Obsolete]
        EditQuery = 1 << 8,
        [Obsolete]
        RunQuery = 1 << 9,

        EditPassword = 1 << 10,
        ViewPassword = 1 << 11,

        EditDevice = 1 << 12,
        ViewDevices = 1 << 13,

        [Obsolete]
        StartStopApps = 1 << 14,


        [Obsolete]
        EventLog = 1 << 15,

        [Obsolete]
        FileBrowse = 1 << 16,

        /// <summary>
        /// RemoteDesktop is bit 17 (131072) and belongs to every named set from ReadOnly upward.
        /// </summary>
        RemoteDesktop = 1 << 17,

        SupportUser = 1 << 18,

        [Obsolete]
        KillProcess = 1 << 20,

    }
}
