/*
 * Numbers the monitor batch kinds with explicit, sparse values from 1 to 51, with None at -1. No
 * member has 0, 15, 17 to 19, 21, 23, 25, 36 or 42. An unassigned value therefore has no name, and
 * a new kind needs an explicit number that reuses none of the existing ones.
 */
namespace Knock.Enums.Monitor
{
    public enum MonitorBatchType
    {
        None = -1,
        Ping = 1,
        MemoryUsage = 2,
        CPUUsage = 3,
        DiskPerformance = 4,
        Processes = 5,
        Services = 6,
        IISAppPools = 7,
        NetworkPerformance = 8,
        EventLog = 9,
        AgentError = 10,
        WindowsServiceRunState = 11,
        WebAppRunState = 12,
        ScheduledTask = 13,
        TopProcesses = 14,
        DiskSpace = 16,
        FileCheck = 20,
        AzureServiceBus = 22,
        PerformanceCounter = 24,
        SQLDatabaseQueries = 26,
        WebSiteInternal = 27,
        WebSiteExternal = 28,
        AzureInstanceStatus = 29,
        JavaMBeans = 30,
        CustomCounter = 31,
        CustomMetric = 32,
        UIStressTest = 33,
        ApplicationProfiles = 34,
        AppMetrics = 35,
        Error = 37,
        SystemHealth = 38,
        Nginx = 39,
        Logs = 40,
        AzureStorageQueue = 41,
        ApacheServerStatus = 43,
        AppPerformance = 44,
        NodeJsProcess = 45,
        SqlPerformance = 46,
        WebPerformance = 47,
        AzureElasticPool = 48,
        JVMGarbageCollectors = 49,
        TrackedFunction = 50,
        /// <summary>
        /// RabbitMQ holds the highest value, 51, so the next free number above the range is 52.
        /// </summary>
        RabbitMQ = 51
    }
}
