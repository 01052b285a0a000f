/*
 * Declares monitor entity and monitor category enumerations, both with sparse explicit values and
 * neither with a member for 0.
 */
using System.Collections.Generic;

namespace Knock.Enums.Monitor
{
    /// <summary>
    /// Entity values are spaced apart (1, 2, 10, 15, 20, 30, 40) rather than consecutive.
    /// </summary>
    public enum MonitorEntityTypeEnum
    {
        DW = 1,//DataMonitorWebApp
        DL = 2,//DataMonitorLinux
        MQ = 10,//MonitorQueue
        MDB = 15,//ClientDeviceMonitorDb
        MWEB = 20,//ClientDeviceMonitorWebpage
        RG = 30,//ResourceGroup
        SP = 40//ServiceProvider
    }

    /// <summary>
    /// Category values run from 1 to 22, leaving 2, 3, 6, 8, 11 and 18 without a member.
    /// </summary>
    public enum MonitorCategoryTypeEnum
    {
        Server = 1,
        Counters = 4,
        Apps = 5,
        Queue = 7,
        SQLQuery = 9,
        WebSiteChecks = 10,
        MBeans = 12,
        Metrics = 13,
        ApplicationProfiles = 14,
        AdvancedMetrics = 15,
        ServerMonitors = 16,
        ApplicationErrors = 17,
        Resources = 19,
        ApplicationLogs = 20,
        AppPerformance = 21,
        ServiceProviders = 22
    }
}
