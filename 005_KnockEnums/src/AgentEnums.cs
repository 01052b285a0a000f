/*
 * Declares the shared enumerations for agent connections, agent kinds, agent post commands, log
 * collectors, account and record status, error state, data connections and tutorial progress. Each
 * type is only a set of named numbers with no behavior. Code stores and compares the numbers
 * themselves, so changing an existing value changes the meaning of anything already saved with it.
 */
using System;

namespace Knock.Enums
{
    /// <summary>
    /// The underlying type is short, so every value must fit in -32768..32767. No member is 0, so a
    /// default or unassigned field holds 0 with no name.
    /// </summary>
    public enum AzureConnectionType : short
    {
        AcsServiceBus = 1,
        StorageBus = 2,
        ConnectionString = 3,
        SasServiceBus = 4,
        ResourceManagerApi = 5,
    }
    /// <summary>
    /// Unknown is 0, so an unassigned AgentType reads as Unknown.
    /// </summary>
    public enum AgentType
    {
        Unknown = 0,
        Windows = 1,
        Linux = 2,
        AzureWebJob = 3,
    }

    /// <summary>
    /// Commands are numbered 1 through 28 with no gaps and no member for 0.
    /// </summary>
    public enum AgentPostCommandsEnum
    {
        WEB_STATUS = 1,
        WEB_RESTART = 2,
        WEB_START = 3,
        WEB_STOP = 4,
        WEB_LIST = 5,
        SERVICE_STATUS = 6,
        SERVICE_RESTART = 7,
        SERVICE_START = 8,
        SERVICE_STOP = 9,
        SERVICE_LIST = 10,
        EVENT_LIST = 11,
        TASK_START = 12,
        TASK_LOG = 13,
        TASK_SEARCH = 14,
        TASK_LIST = 15,
        FILE_LIST = 16,
        FILE_GET = 17,
        FILE_TAIL = 18,
        FILE_SEARCH = 19,
        GET_JMX_TREE = 20,
        GET_JMX_ATTRIBUTE_TREE = 21,
        WEB_POOL_LIST = 22,
        DISK_LIST = 23,
        NIC_LIST = 24,
        PROCESS_LIST = 25,
        PROCESS_KILL = 26,
        MESSAGE_PROXY = 27,
        AGENT_DIAGNOSTICS = 28,
    }

    /// <summary>
    /// No member is numbered 4, 5 or 9, so a new member needs an explicit number. A cast such as
    /// (LogCollectorType)4 gives a value whose ToString is just "4".
    /// </summary>
    public enum LogCollectorType
    {

        Syslog = 1,

        WindowsEvents = 2,

        IISRequestLogs = 3,



        SqlServerLogs = 6,

        MySqlLogs = 7,

        PhpAppLogs = 8,

        ApacheAccessLogs = 10,

        NginxAccessLogs = 11
    }


    /// <summary>
    /// Stored as short. Unknown is 0 and is the default, and the statuses run without gaps up to
    /// Potentially_Deactivated at 10.
    /// </summary>
    public enum AccountStatus : short
    {
        Unknown = 0,

        Initial_Registration = 1,

        Registration_Completed=2,

        Activated = 3,

        Lapsed = 4,

        Canceled = 5,

        Subscribed = 6,

        Deleted = 7,

        Disabled = 8,

        Reenabled = 9,

        Potentially_Deactivated = 10,

    }

    public enum RecordStatus
    {
        Empty = 0,
        Active = 1,
        Inactive = 2,
        Deleted = 3,

        OnHold = 4,
    }

    public enum ErrorState
    {
        New = 0,
        Active = 1,
        Resolved = 2,
        Regressed = 3,
        Ignored = 4

    }
    /// <summary>
    /// No member is 0, so a default DataConnection has no name.
    /// </summary>
    public enum DataConnection
    {
        SqlServer = 1,

        MySql = 2,

        Oracle = 3,

        PostgresSql = 4,

    }

    /// <summary>
    /// Because Pending is 0, HasFlag(TutorialState.Pending) returns true for every value. States
    /// combine by bits; for example, Completed | Started is 3.
    /// </summary>
    [Flags]
    public enum TutorialState
    {
        Pending = 0,
        Completed = 1,
        Started = 2,
        Ignore = 4,
    }
}
