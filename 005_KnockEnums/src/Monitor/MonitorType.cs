using System;

namespace Knock.Enums.Monitor
{
    /// <summary>
    /// The type of monitor.
    /// </summary>
    public enum MonitorType
    {
        /// <summary>
        /// None.
        /// </summary>
        Null = 0,

        /// <summary>
        /// Memory used percentage.
        /// </summary>
        MemoryUsedPercent = 2,

        /// <summary>
        /// CPU percentage usage.
        /// </summary>
        CPUPercentUsage = 4,

        /// <summary>
        /// Disk space used percentage.
        /// </summary>
        DiskSpaceUsedPercent = 5,

        /// <summary>
        /// Disk space free in MB.
        /// </summary>
        DiskSpaceFreeMB = 6,

        /// <summary>
        /// A counter.
        /// </summary>
        Counter = 7,

        /// <summary>
        /// Running processes.
        /// </summary>
        ProcessRunningServices = 8,

        /// <summary>
        /// Disk time percent total.
        /// </summary>
        DiskTimePercentTotal = 9,

        /// <summary>
        /// Disk count of total KBs.
        /// </summary>
        DiskKBsTotal = 10,

        /// <summary>
        /// Connected to a socket.
        /// </summary>
        SocketConnect = 11,

        /// <summary>
        /// Disk queue length total.
        /// </summary>
        DiskQueueLengthTotal = 12,

        /// <summary>
        /// Disk IO total.
        /// </summary>
        DiskIOsTotal = 13,

        /// <summary>
        /// Disk time percent read.
        /// </summary>
        DiskTimePercentRead = 14,

        /// <summary>
        /// Disk time percent write.
        /// </summary>
        DiskTimePercentWrite = 15,

        /// <summary>
        /// Disk KBs read.
        /// </summary>
        DiskKBsRead = 16,

        /// <summary>
        /// Disk KBs write.
        /// </summary>
        DiskKBsWrite = 17,

        /// <summary>
        /// Disk IO's read.
        /// </summary>
        DiskIOsRead = 18,

        /// <summary>
        /// Disk IO's write.
        /// </summary>
        DiskIOsWrite = 19,

        /// <summary>
        /// Disk queue length read.
        /// </summary>
        DiskQueueLengthRead = 20,

        /// <summary>
        /// Disk queue length write.
        /// </summary>
        DiskQueueLengthWrite = 21,

        /// <summary>
        /// IIS Application pool state.
        /// </summary>
        IISApplicationPoolState = 26,

        /// <summary>
        /// Process CPU percent.
        /// </summary>
        ProcessCPUPercent = 27,

        /// <summary>
        /// Process memory in MB.
        /// </summary>
        ProcessMemoryMB = 28,

        /// <summary>
        /// Process top list by CPU percent.
        /// </summary>
        ProcessesTopListByCPUPercent = 29,

        /// <summary>
        /// Total KBs.
        /// </summary>
        TotalKBs = 30,

        /// <summary>
        /// Received KBs.
        /// </summary>
        ReceivedKBs = 31,

        /// <summary>
        /// Sent KBs.
        /// </summary>
        SentKBs = 32,

        /// <summary>
        /// Network percentage.
        /// </summary>
        NetworkPercent = 33,

        /// <summary>
        /// Web-site check.
        /// </summary>
        WebSiteCheckInternal = 34,

        /// <summary>
        /// Agent health check.
        /// </summary>
        AgentHealthCheck = 35,

        /// <summary>
        /// Windows event log.
        /// </summary>
        EventLog = 37,

        /// <summary>
        /// Windows task running state.
        /// </summary>
        WindowsTaskRunState = 39,

        /// <summary>
        /// Task scheduler errors.
        /// </summary>
        TaskSchedulerErrors = 40,

        /// <summary>
        /// Task scheduler history.
        /// </summary>
        TaskSchedulerHistory = 41,

        /// <summary>
        /// Disk performance group.
        /// </summary>
        DiskPerformanceGroup = 50,

        /// <summary>
        /// Scheduled task duration.
        /// </summary>
        ScheduledTaskDuration = 52,

        /// <summary>
        /// CPU percent in a given service.
        /// </summary>
        CPUPercentServices = 53,

        /// <summary>
        /// Memory consumption in MB for a given service.
        /// </summary>
        MemoryMB = 54,

        /// <summary>
        /// Duration.
        /// </summary>
        Duration = 57,

        /// <summary>
        /// Result check.
        /// </summary>
        ResultCheck = 58,

        /// <summary>
        /// File check.
        /// </summary>
        FileCheck = 59,

        /// <summary>
        /// Size of file.
        /// </summary>
        FileSize = 60,

        /// <summary>
        /// Find particular text in file.
        /// </summary>
        FileContains = 61,

        /// <summary>
        /// Count rows.
        /// </summary>
        RecordCount = 62,

        /// <summary>
        /// Amount of disk IOs consumed by a given process.
        /// </summary>
        ProcessDiskIOsTotal = 63,

        /// <summary>
        /// Disk spaced used by a given process.
        /// </summary>
        ProcessDiskKBsTotal = 66,

        /// <summary>
        /// Duration of time that a given process has been running.
        /// </summary>
        ProcessDuration = 67,

        /// <summary>
        /// Number of threads that a given process is running under.
        /// </summary>
        ProcessThreadCount = 68,

        /// <summary>
        /// Windows service disk IOs.
        /// </summary>
        WindowsServiceDiskIOsTotal = 69,

        /// <summary>
        /// Windows service disk space.
        /// </summary>
        WindowsServiceDiskKBsTotal = 70,

        /// <summary>
        /// Windows service duration.
        /// </summary>
        WindowsServiceProcessDuration = 71,

        /// <summary>
        /// Windows service thread count.
        /// </summary>
        WindowsServiceThreadCount = 72,

        /// <summary>
        /// Service.
        /// </summary>
        Service = 73,

        /// <summary>
        /// Process group.
        /// </summary>
        ProcessGroup = 74,

        /// <summary>
        /// Scheduled task group.
        /// </summary>
        ScheduledTaskGroup = 75,

        /// <summary>
        /// SQL query group.
        /// </summary>
        SQLQueryGroup = 76,

        /// <summary>
        /// File group.
        /// </summary>
        FileGroup = 77,

        /// <summary>
        /// Network group.
        /// </summary>
        NetworkGroup = 78,

        /// <summary>
        /// IIS Application pool group.
        /// </summary>
        IISApplicationPoolGroup = 79,

        /// <summary>
        /// IIS Application pool CPU percent.
        /// </summary>
        IISApplicationPoolCPUPercent = 80,

        /// <summary>
        /// IIS Application pool memory.
        /// </summary>
        IISApplicationPoolMemoryMB = 81,

        /// <summary>
        /// IIS Application pool disk IOs.
        /// </summary>
        IISApplicationPoolDiskIOsTotal = 82,

        /// <summary>
        /// IIS application pool disk space.
        /// </summary>
        IISApplicationPoolDiskKBsTotal = 83,

        /// <summary>
        /// IIS application pool process duration.
        /// </summary>
        IISApplicationPoolProcessDuration = 84,

        /// <summary>
        /// IIS application pool thread count.
        /// </summary>
        IISApplicationPoolThreadCount = 85,

        /// <summary>
        /// IIS application pool queued requests.
        /// </summary>
        IISApplicationPoolQueuedRequests = 86,

        /// <summary>
        /// Active queued messages.
        /// </summary>
        ActiveQueuedMessages = 87,

        /// <summary>
        /// Deadletter queued messages.
        /// </summary>
        DeadletterMessages = 88,

        /// <summary>
        /// Azure service bus queue.
        /// </summary>
        AzureServiceBusQueue = 89,

        /// <summary>
        /// Disk space group.
        /// </summary>
        DiskSpaceGroup = 93,

        /// <summary>
        /// Scheduled messages amount.
        /// </summary>
        ScheduledMessages = 94,

        /// <summary>
        /// Size of queue in KB.
        /// </summary>
        QueueSizeinKB = 95,

        /// <summary>
        /// Last accessed minutes ago.
        /// </summary>
        LastAccessedMinsAgo = 96,

        /// <summary>
        /// HTTP status code.
        /// </summary>
        HTTPStatusCode = 100,

        /// <summary>
        /// HTTP response time.
        /// </summary>
        HTTPResponseTime = 101,

        /// <summary>
        /// HTTP result string.
        /// </summary>
        HTTPResultString = 103,

        /// <summary>
        /// External web site monitoring.
        /// </summary>
        WebSiteCheckExternal = 104,

        /// <summary>
        /// Web site status code.
        /// </summary>
        WebSiteStatusCode = 105,

        /// <summary>
        /// Web site response time.
        /// </summary>
        WebSiteResponseTime = 106,

        /// <summary>
        /// Web site result string.
        /// </summary>
        WebSiteResultString = 107,

        /// <summary>
        /// Age of file.
        /// </summary>
        FileAge = 108,

        /// <summary>
        /// Azure cloud service status check.
        /// </summary>
        AzureRoleInstanceStatus = 109,

        /// <summary>
        /// Performance counters.
        /// </summary>
        PerformanceCounters = 111,

        /// <summary>
        /// Process running status check.
        /// </summary> 
        ProcessRunningProcessess = 112,

        /// <summary>
        /// Rate messages are enqueued.
        /// </summary>
        RateMessagesAreEnqueued = 120,

        /// <summary>
        /// Rate messages are dequeued.
        /// </summary>
        RateMessagesAreDequeued = 122,

        /// <summary>
        /// Age of the oldest active message.
        /// </summary>
        AgeOfTheOldestActiveMessage = 123,

        /// <summary>
        /// Relative rate of message enqueuing and dequeueing.
        /// </summary>
        RelativeRateOfMessageEnqueueAndDequeueing = 124,

        /// <summary>
        /// Numeric.
        /// </summary>
        Numeric = 125,

        /// <summary>
        /// MBeans group.
        /// </summary>
        MBeansGroup = 126,

        /// <summary>
        /// MBeans text.
        /// </summary>
        MBeansText = 127,

        /// <summary>
        /// SubscriptionCount.
        /// </summary>
        SubscriptionCount = 128,

        /// <summary>
        /// CustomMetric.
        /// </summary>
        CustomMetricCounter = 129,

        /// <summary>
        /// CustomMetric Average time taken.
        /// </summary>
        CustomMetricAverageTimeTaken = 131,

        /// <summary>
        /// CustomMetric Average value.
        /// </summary>
        CustomMetricAverageValue = 132,

        /// <summary>
        /// CustomMetric group.
        /// </summary>
        CustomMetricGroup = 133,

        /// <summary>
        /// CustomMetric value.
        /// </summary>
        CustomMetricValue = 134,

        /// <summary>
        /// Errors group.
        /// </summary>
        ErrorGroup = 139,

        /// <summary>
        /// New error.
        /// </summary>
        NewError = 140,

        /// <summary>
        /// Regression error.
        /// </summary>
        RegressionError = 141,

        /// <summary>
        /// Error rate.
        /// </summary>
        ErrorRate = 142,

        /// <summary>
        ///The profile monitor group.
        /// </summary>
        ProfileMonitorGroup = 145,

        /// <summary>
        /// Server availability.
        /// </summary>
        ServerAvailability = 146,

        /// <summary>
        /// Errors per Hour
        /// </summary>
        ErrorsPerHour = 147,

        /// <summary>
        /// Application CPU
        /// </summary>
        AppCPU = 148,

        /// <summary>
        /// Application Memory
        /// </summary>
        AppMemory = 149,

        /// <summary>
        /// PerformanceCounter with pollEscalating 
        /// </summary>
        PerformanceCounterEscalating = 150,

        /// <summary>
        /// Percentage of CPU used for involuntary waits by hypervisor for other guests
        /// </summary>
        CPUSteal = 151,
        
        /// <summary>
        /// NGinx status check
        /// </summary>
        NginxStubStatus = 152,

        /// <summary>
        /// NGinx active connections
        /// </summary>
        NginxActiveConnections = 153,

        /// <summary>
        /// NGinx total accepted connections
        /// </summary>
        NginxTotalAcceptedConnections = 154,

        /// <summary>
        /// NGinx total handled connections
        /// </summary>
        NginxTotalHandledConnections = 155,

        /// <summary>
        /// NGinx total handled requests
        /// </summary>
        NginxTotalHandledRequests = 156,

        /// <summary>
        /// NGinx reading connections
        /// </summary>
        NginxReadingConnections = 157,

        /// <summary>
        /// NGinx writing connections
        /// </summary>
        NginxWritingConnections = 158,

        /// <summary>
        /// NGinx keep-alive connections
        /// </summary>
        NginxKeepAliveConnections = 159,

        /// <summary>
        /// NGinx connections per second
        /// </summary>
        NginxConnectionsPerSecond = 160,

        /// <summary>
        /// NGinx requests per second
        /// </summary>
        NginxRequestsPerSecond = 161,

        /// <summary>
        /// NGinx connections per request
        /// </summary>
        NginxConnectionsPerRequest = 162,

        /// <summary>
        /// Query matches
        /// </summary>
        LogsQueryMatches = 163,

        /// <summary>
        /// For Logs which are being pulled in as metrics
        /// </summary>
        Logs = 164,

        /// <summary>
        /// Azure storage queue
        /// </summary>
        AzureStorageQueue = 165,

        /// <summary>
        /// Azure storage queue - approximate length
        /// </summary>
        AzureStorageQueueApproximateLength = 166,

        /// <summary>
        /// Azure storage queue - message age
        /// </summary>
        AzureStorageQueueMessageAge = 167,

        /// <summary>
        /// IIS Site - running state
        /// </summary>
        IISSiteRunningState = 168,

        /// <summary>
        /// All web requests - parent monitor
        /// </summary>
        AllWebRequests = 187,

        /// <summary>
        /// All web requests - avg. page load time
        /// </summary>
        AllWebRequestsAvgPageLoadTime = 186,

        /// <summary>
        /// All web requests - Http Error %
        /// </summary>
        AllWebRequestsHttpErrorPerc = 185,

        /// <summary>
        /// All web requests - satisfaction score
        /// </summary>
        AllWebRequestsSatisfactionScore = 184,

        /// <summary>
        /// All web requests - request per minute
        /// </summary>
        AllWebRequestsRequestPerMinute = 183,

        /// <summary>
        /// Single web request type - parent monitor
        /// </summary>
        WebPerformance = 202,

        /// <summary>
        /// Single web request type - avg. page load time
        /// </summary>
        WebPerformanceAvgPageLoadTime = 201,

        /// <summary>
        /// Single web request type - Http Error %
        /// </summary>
        WebPerformanceHttpErrorPerc = 200,

        /// <summary>
        /// Single web request type - satisfaction score
        /// </summary>
        WebPerformanceSatisfactionScore = 199,

        /// <summary>
        /// Single web request type - request per minute
        /// </summary>
        WebPerformanceRequestPerMinute = 198,

        /// <summary>
        /// Database query performance
        /// </summary>
        QueryPerformance = 196,

        /// <summary>
        /// Database query performance - queries Per Minute
        /// </summary>
        QueryPerformanceQueriesPerMinute = 195,

        /// <summary>
        /// Database query performance - avg query time
        /// </summary>
        QueryPerformanceAvgQueryTime = 197,
        
        /// <summary>
        /// WildFly Tracked Function method
        /// </summary>
        TrackedFunction = 219,

        /// <summary>
        /// WildFly Tracked Function method: calls
        /// </summary>
        TrackedFunctionCallPerMinute = 220,

        /// <summary>
        /// WildFly Tracked Function method: avg time
        /// </summary>
        TrackedFunctionAvgCallTime = 221
    }
}
