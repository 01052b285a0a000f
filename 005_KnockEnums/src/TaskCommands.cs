/*
 * Holds the command strings that name background tasks, plus two enums for resource groups and
 * resource items with display labels. Each command is a const string, so its text is compiled into
 * the code that uses it. Several constant names differ from their text, and two constants share
 * the same text, so code that matches on these strings sees the value, not the name.
 */
using System;

namespace Knock.Enums
{
    /// <summary>
    /// The class is not static, but it holds only constants, which are reached through the type
    /// name without an instance.
    /// </summary>
    public class TaskCommands
    {
        public const string CreatClientNoDb = "CREATE_CLIENT_NODB";

        public const string CreateClientWithDb = "CREATE_CLIENT_WITHDB";

        public const string ReenableClient = "REENABLE_CLIENT";

        /// <summary>
        /// The general security update and the three narrower ones for users, roles and monitors
        /// each carry a distinct string.
        /// </summary>
        public const string Security_UpdateAll = "UPDATE_SECURITY";

        public const string Security_UpdateUsers = "UPDATE_SECURITY_USERS";

        public const string Security_UpdateRoles = "UPDATE_SECURITY_ROLES";

        public const string Security_UpdateMonitors = "UPDATE_SECURITY_MONITORS";

        public const string MonitorConfig_Changed = "MONITORCONFIG_CHANGED";

        public const string Template_Changed = "TEMPLATE_CHANGED";
        public const string Device_Template_Applied = "DEVICE_TEMPLATE_APPLIED";
        public const string Set_Inactive_Servers = "SET_INACTIVE_SERVERS";

        public const string Summarize_Alerts = "SUMMARIZE_ALERTS";

        public const string Summarize_WebLogsByUrl = "SUMMARIZE_WEBLOGSBYURL";
        public const string Summarize_Weblogs = "SUMMARIZE_WEBLOGS";

        public const string Import_ProfileTraces = "IMPORT_PROFILETRACES";

        public const string Stage_DB = "STAGE_DB";
        public const string Stage_1DB = "STAGE_1DB";

        public const string Delete_AgentHealthCheck = "DELETE_AGENT_HEALTH_CHECK";


        public const string CertAlert = "CERTALERT";


        public const string Agent_Access_All_Queues = "AGENT_ACCESS_ALL_QUEUES";

        /// <summary>
        /// This holds the same text as Sync_Templates_Device. Code comparing strings cannot tell
        /// the two apart, and a string switch cannot list both as case labels.
        /// </summary>
        public const string Sync_Template_Devices = "SYNC_TEMPLATES_DEVICE";
        
        /// <summary>
        /// The device command texts have no underscores, unlike the constant names.
        /// </summary>
        public const string Device_Removed = "DEVICEREMOVED";
        public const string Device_Added = "DEVICEADDED";
        public const string Device_DisableAlertsChanged = "DEVICEDISABLEALERTSCHANGED";
        
        public const string ClientDevice_App_Sync_AppGroups = "CLIENTDEVICE_APPS_SYNC_APP_GROUPS";
        public const string ClientDevice_App_Sync_AppGroupMonitors = "CLIENTDEVICE_APPS_SYNC_APP_GROUPMONITORS";
        public const string ClientDevice_App_Sync_ByName = "CLIENTDEVICE_APPS_SYNC_BY_NAME";
        
        public const string ClientDevice_Apps_SyncAll = "CLIENTDEVICE_APPS_SYNCALL";
        public const string ClientDevice_Apps_Sync = "CLIENTDEVICE_APPS_SYNC";
        /// <summary>
        /// The name says Update, but the text ends in UPDATED.
        /// </summary>
        public const string ClientDevice_Apps_Update = "CLIENTDEVICE_APPS_UPDATED";

        public const string Update_ResouceGroup_Status = "UPDATERESOURCEGROUPSTATUS";

        public const string Schedule_AzureQueue = "SCHEDULEAZUREQUEUE";

        /// <summary>
        /// This is the same string as Sync_Template_Devices.
        /// </summary>
        public const string Sync_Templates_Device = "SYNC_TEMPLATES_DEVICE";
        public const string Sync_Status_All = "SYNC_STATUS_ALL";
        public const string Sync_Templates_All = "SYNC_TEMPLATES_ALL";
        public const string Sync_Templates_Recent = "SYNC_TEMPLATES_RECENT";

        public const string Sync_AgentClientData_All = "SYNC_AGENTCLIENTDATA_ALL";

        public const string Trim_Client_Data = "TRIM_CLIENT_DATA";
        public const string Trim_Optimize_Client_Data = "TRIM_OPTIMIZE_CLIENT_DATA";
        public const string Trim_Azure_Queues = "TRIM_AZURE_QUEUES";

        //First Data
        public const string FIRST_LOG = "FIRST_LOG";
        public const string FIRST_APP_LOG = "FIRST_APP_LOG";
        public const string FIRST_APP_ERROR = "FIRST_APP_ERROR";
        public const string FIRST_ERROR = "FIRST_ERROR";
        public const string FIRST_APM = "FIRST_APM";
        public const string APP_ADDED = "APP_ADDED";

        public const string Deprovision_DB = "DEPROVISION_DATABASE";
        /// <summary>
        /// The text spells out ELASTICSEARCH although the name abbreviates it.
        /// </summary>
        public const string Purge_ES = "PURGE_ELASTICSEARCH";
        public const string Backup_DB = "BACKUP_DATABASE";
        public const string REPORT_LOGS_USAGE = "REPORT_LOGS_USAGE";

        public const string Confirm_Database_Deprovision = "CONFIRM_DATABASE_DEPROVISION";

        //Recalc Log Limit
        public const string RECALC_LOGLIMIT = "RECALC_LOGLIMIT";

        public const string Update_HubSpot_Status = "UPDATE_HUBSPOT_STATUS";
        public const string Retry_Client_Provision = "RETRY_CLIENT_PROVISION";

        public const string Deprovision_InActive_Clients = "DEPROVISION_INACTIVE_CLIENTS";


        /// <summary>
        /// The constant name and its text differ only in letter case.
        /// </summary>
        public const string OneTimeJob = "ONETIMEJOB";

        public const string Export_Cleanup = "EXPORT_CLEANUP";
        public const string Export_Enable = "EXPORT_ENABLE";
        public const string Export_Disable = "EXPORT_DISABLE";
        public const string Export_Override = "EXPORT_OVERRIDE";

        /// <summary>
        /// The text carries no marketing prefix: SYNC_ACCOUNT_FIELDS and
        /// UPDATE_SUBSCRIPTION_STATUS.
        /// </summary>
        public const string Marketing_SyncAccountFields = "SYNC_ACCOUNT_FIELDS";
        public const string Marketing_UpdateSubscriptionStatus = "UPDATE_SUBSCRIPTION_STATUS";

        public const string LogStaging_Enable = "LOGSTAGING_ENABLE";
        public const string LogStaging_Disable = "LOGSTAGING_DISABLE";
        public const string LogStaging_Execute_Insert = "LOGSTAGING_EXECUTE_INSERT";
        public const string LogStaging_Execute_Cleanup = "LOGSTAGING_EXECUTE_CLEANUP";

        /// <summary>
        /// OPTIMIZE_CLIENT_DATA is separate from Trim_Optimize_Client_Data, whose text adds TRIM_.
        /// </summary>
        public const string Optimize_Client_Data = "OPTIMIZE_CLIENT_DATA";

        public const string Trim_ClientDeviceUsageLog = "TRIM_CLIENTDEVICEUSAGELOG";
        public const string Trim_MonitorMetrics = "TRIM_MONITORMETRICS";

    }

    /// <summary>
    /// Each Description attribute holds a display label that ToString does not return. Reading the
    /// label requires reflection, for example GetCustomAttribute&lt;DescriptionAttribute&gt; on the
    /// enum field. None has no label.
    /// </summary>
    [Serializable]
    public enum ResourceGroupType
    {
        None = 0,
        [System.ComponentModel.Description("Custom Group")]
        Custom = 1,
        [System.ComponentModel.Description("Custom Dynamic Server Group")]
        CustomDynamic = 2,
        [System.ComponentModel.Description("Application Group")]
        Application = 3,
        [System.ComponentModel.Description("Application Env/Loc Group")]
        ApplicationEnvLoc = 4,
        [System.ComponentModel.Description("Servers Missing Environment or Location")]
        MissingEnvironmentLocation = 5,
        [System.ComponentModel.Description("Azure Worker Role App Group")]
        AzureWorkerRole = 6,
        [System.ComponentModel.Description("Azure Role Server Group")]
        AzureRole = 7,
        [System.ComponentModel.Description("Azure Web Role App Group")]
        AzureWebRole = 8,
        [System.ComponentModel.Description("Environment/Location")]
        EnvironmentLocation = 9,
        [System.ComponentModel.Description("Azure Deployment")]
        AzureDeployment = 10,
        [System.ComponentModel.Description("Application Group Single")]
        ApplicationSingle = 11,
    }
    /// <summary>
    /// Labels are read the same way as for ResourceGroupType. None has no label, and the values run
    /// from 1 to 5 without gaps.
    /// </summary>
    [Serializable]
    public enum ResourceItemType
    {
        None = 0,
        [System.ComponentModel.Description("Monitor")]
        Monitor = 1,
        [System.ComponentModel.Description("Monitor Group")]
        MonitorGroup = 2,
        [System.ComponentModel.Description("Client Device App")]
        DeviceApp = 3,
        [System.ComponentModel.Description("Client Device")]
        Device = 4,
        [System.ComponentModel.Description("Resource Group")]
        ResourceGroup = 5
    }
}
