/*
 * Stores an agent's local configuration, inventory snapshots and a queue of monitor results
 * through BelnoniaDBContext, opening a new context in each method call. Most UpdateLocalData
 * overloads replace a whole table: they delete every row, add the mapped input, and commit both in
 * one SaveChanges. Monitor results pass through a queue. QueueMonitorResult adds rows keyed by new
 * Guids, and the GetQueued methods read the rows not yet discontinued. The update, delete and
 * purge methods then mark or remove rows by Guid, partly with raw SQL. Static caches hold the
 * agent configuration and service namespace across instances, and LastDBQueuedResult records the
 * time of the latest queue activity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using AgentDataContracts;
using log4net;
using Monitors.DAL.Models;

namespace Monitors.DAL
{
    /// <summary>
    /// Instances share the static caches declared in the class. Only the client ID cache is per
    /// instance, so each new SqliteController reads the client ID from the database again.
    /// </summary>
    public class SqliteController
    {
        /// <summary>
        /// Service namespace cache shared by all instances. UpdateLocalData(ServiceNamespaceModel)
        /// writes it, and GetSeviceNamespace fills it lazily, reading the database only while it is
        /// null.
        /// </summary>
        private static AgentDataContracts.ServiceNamespaceModel _ServiceNamespaceModel = null;
        /// <summary>
        /// UTC time of the last queue insert or update that had at least one item. It starts five
        /// minutes in the past, so before any queue activity it already reads as five minutes old.
        /// </summary>
        public static DateTime LastDBQueuedResult = DateTime.UtcNow.AddMinutes(-5);
        /// <summary>
        /// Windows IP Helper call used by getMacAddress. It fills pMacAddr with the hardware
        /// address resolved for DestIP and sets PhyAddrLen to the number of bytes written.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        public static extern int SendARP(int DestIP, int SrcIP, byte[] pMacAddr, ref uint PhyAddrLen);

        /// <summary>
        /// Save the current status of the log files for a webSiteLog
        /// </summary>
        /// <param name="siteID"></param>
        /// <param name="status"></param>
        public void SaveWebSiteLogStatus(long siteID, WebSiteLogStatus status)
        {
            using (var db = new BelnoniaDBContext ())
            {


                // Loads every status row for the site. When several exist, only the first is
                // updated and the others are left unchanged.
                var recs = db.WebSiteLogStatus.Where(rec => rec.SiteID == siteID).ToList();

                if (recs.Count == 0)
                {
                    // There is no row for the site yet, so the given entity itself is added and
                    // becomes tracked by this context.
                    db.WebSiteLogStatus.Add(status);
                }
                else
                {
                    // A row already exists, so the values are copied onto the tracked entity.
                    // SaveChanges then issues an update instead of inserting a second row for the
                    // same site.
                    var rec = recs.First();

                    rec.FilePosition = status.FilePosition;
                    rec.LastDateTime = status.LastDateTime;
                    rec.LastFile = status.LastFile;
                    rec.SiteID = status.SiteID;
                    rec.StartDateTime = status.StartDateTime;
                    rec.FileFields = status.FileFields;
                }
                db.SaveChanges();
            }


        }

        /// <summary>
        /// Get the current status of the log file for a webSiteLog
        /// </summary>
        /// <param name="siteID"></param>
        /// <returns></returns>
        public WebSiteLogStatus GetWebSiteLogStatus(long siteID)
        {
            // Returns null when the site has no status row. ToList runs the query, and
            // FirstOrDefault then picks the first row in memory.
            using (var db = new BelnoniaDBContext())
            { 
                return
                    db.WebSiteLogStatus.Where(rec => rec.SiteID == siteID).ToList()
                        .FirstOrDefault();
            }
        }

        public void SetConfiguredMonitors(IList<MonitorRecord> monitors)
        {
            using (var db = new BelnoniaDBContext())
            {
                // Monitors without SimpleScheduleSeconds are dropped and never stored. The Select
                // is lazy and only runs when AddRange enumerates it.
                var monitorsToSave =
                    monitors.Where(mon => mon.SimpleScheduleSeconds != null)
                        .Select(
                            mon =>
                                new Monitor
                                {
                                    MonitorConfig = mon.MonitorConfig,
                                    MonitorID = mon.MonitorID,
                                    MonitorTypeID = mon.MonitorTypeID,
                                    ThresholdsAreDescending = mon.ThresholdsAreDescending,
                                    ScheduleIntervalSeconds = mon.SimpleScheduleSeconds ?? 60
                                });
                // Old rows are removed and the new ones added in the same context, so the single
                // SaveChanges commits the swap together. An empty input list leaves the Monitor
                // table empty.
                db.Monitor.RemoveRange(db.Monitor);
                db.Monitor.AddRange(monitorsToSave);
                db.SaveChanges();
            }

        }


        /// <summary>
        /// Get The Configured monitor
        /// </summary>
        /// <returns></returns>
        public IList<MonitorRecord> GetMonitorRecords()
        {
            using (var db = new BelnoniaDBContext())
            {
                // Maps every stored monitor back to a MonitorRecord. ClientID and the device
                // fields are not set here, so they keep their defaults.
                return db.Monitor.Select(mon => new MonitorRecord
                {
                    MonitorConfig = mon.MonitorConfig,
                    MonitorID = mon.MonitorID,
                    MonitorTypeID = (short)mon.MonitorTypeID,
                    ThresholdsAreDescending = mon.ThresholdsAreDescending,
                    SimpleScheduleSeconds = mon.ScheduleIntervalSeconds,
                }).ToList();
            }
        }


        /// <summary>
        /// Get all monitors for a device that match the monitor type
        /// </summary>
        /// <returns></returns>
        public IList<MonitorRecord> GetMonitorRecords(DeviceInfo devInfo, int monitorTypeID)
        {
            // The client ID comes from the per-instance cache and is fetched before this method
            // opens its own context.
            var clientID = GetClientId();
            using (var db = new BelnoniaDBContext())
            {
                // Every matching monitor gets the same device name, type and credentials, so all
                // records from one call target devInfo. The projection is lazy, and ToList runs it
                // while the context is still open.
                var monitors = db.Monitor.Where(mon => mon.MonitorTypeID == monitorTypeID).Select(mon => new MonitorRecord
                {
                    MonitorConfig = mon.MonitorConfig,
                    MonitorID = mon.MonitorID,
                    ClientID = clientID,
                    MonitorTypeID = (short)mon.MonitorTypeID,
                    ThresholdsAreDescending = mon.ThresholdsAreDescending,
                    SimpleScheduleSeconds = mon.ScheduleIntervalSeconds,
                    Username = devInfo.UserID,
                    Password = devInfo.Password,
                    DeviceTypeID = (short)devInfo.DeviceTypeID,
                    DeviceName = devInfo.DeviceName,
                });

                return monitors.ToList();
            }
        }



        /// <summary>
        /// Update the local DB with new information
        /// </summary>
        /// <param name="agentConfig"></param>
        public bool UpdateAgentConfig(Models.AgentInfo agentConfig)
        {
            // Becomes true only when no AgentConfig row existed and one is inserted.
            bool isNew = false;

            using (var db = new BelnoniaDBContext())
            {
                // The table is treated as holding a single row, and the first row found is the one
                // that gets updated.
                var agentKey = db.AgentConfig.Select(agentConfigs => agentConfigs).FirstOrDefault();
                if (agentKey == null)
                {
                    // clientId.Value requires the incoming clientId to be set; otherwise
                    // InvalidOperationException is thrown before anything is saved.
                    var newRow = new AgentConfig
                    {
                        ClientID = agentConfig.clientId.Value,
                        ClientAgentID = agentConfig.agentId,
                        ClientDeviceID = agentConfig.deviceId,
                        ClientPassword = agentConfig.clientInfo.ClientServicePassword,
                        VaultIv = agentConfig.clientInfo.VaultIV,
                        VaultKey = agentConfig.clientInfo.VaultKey,
                        EnableRelayHostService = agentConfig.enableRelayHostService,
                        RelayHostServiceUrl = agentConfig.relayHostServiceUrl,
                        TargetRelayHostServiceUrl = agentConfig.targetRelayHostServiceUrl,
                        TargetSecondaryRelayHostServiceUrl = agentConfig.targetRelaySecondaryHostServiceUrl,
                        APMExceptionCollection = agentConfig.APMExceptionCollection,
                        HideExceptionsInTraces = agentConfig.HideExceptionsInTraces,
                    };
                    // The static cache now points at the new entity, so later GetAgentConfig calls
                    // return it without a query. The cache is set before SaveChanges, so it
                    // already holds these values even if the save throws.
                    _ClientAgentConfigCache = newRow;
                    db.AgentConfig.Add(newRow);
                    isNew = true;
                }
                else
                {
                    // Every field is copied onto the tracked row. As with the insert path,
                    // clientId must have a value.
                    agentKey.ClientID = agentConfig.clientId.Value;
                    agentKey.ClientAgentID = agentConfig.agentId;
                    agentKey.ClientDeviceID = agentConfig.deviceId;
                    agentKey.ClientPassword = agentConfig.clientInfo.ClientServicePassword;
                    agentKey.VaultIv = agentConfig.clientInfo.VaultIV;
                    agentKey.VaultKey = agentConfig.clientInfo.VaultKey;
                    agentKey.EnableRelayHostService = agentConfig.enableRelayHostService;
                    agentKey.RelayHostServiceUrl = agentConfig.relayHostServiceUrl;
                    agentKey.TargetRelayHostServiceUrl = agentConfig.targetRelayHostServiceUrl;
                    agentKey.TargetSecondaryRelayHostServiceUrl = agentConfig.targetRelaySecondaryHostServiceUrl;
                    // The cache now refers to this tracked entity. The two APM fields set after
                    // this line still reach the cache, because it is the same object.
                    _ClientAgentConfigCache = agentKey;
                    agentKey.HideExceptionsInTraces = agentConfig.HideExceptionsInTraces;
                    agentKey.APMExceptionCollection = agentConfig.APMExceptionCollection;
                }
                
                db.SaveChanges();
            }
            return isNew;
        }

        /// <summary>
        /// Changes only the two APM fields of the first AgentConfig row. With no row present
        /// nothing is changed, and SaveChanges has nothing to write.
        /// </summary>
        public void UpdateAPMSettings(ClientInfoModel values)
        {
            using (var db = new BelnoniaDBContext())
            {
                var agentKey = db.AgentConfig.Select(agentConfigs => agentConfigs).FirstOrDefault();
                if (agentKey != null)
                {
                    agentKey.APMExceptionCollection = values.APMExceptionCollection;
                    agentKey.HideExceptionsInTraces = values.HideExceptionsInTraces;

                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Update the database with device data from the server
        /// </summary>
        /// <param name="devices"></param>
        public void UpdateLocalData(IEnumerable<DeviceInfo> devices)
        {
            using (var db = new BelnoniaDBContext())
            {
                // The projection is lazy and is enumerated by AddRange inside the open context.
                var dbDevices = devices.Select(dev => new ClientDevice
                {
                    ClientDeviceID = dev.ClientDeviceID,
                    Description = dev.Description,
                    DeviceAddress = dev.DeviceAddress,
                    DeviceName = dev.DeviceName,
                });
                // The delete-all and the insert commit in one SaveChanges.
                // MatchesMachineNameOnFile and alternateAddress read this table.
                db.ClientDevice.RemoveRange(db.ClientDevice);
                db.ClientDevice.AddRange(dbDevices);
                db.SaveChanges();

                log.Debug("Devices Updated");
            }
        }

        /// <summary>
        /// Obsolete with the error flag set, so any call to this overload fails to compile. The
        /// body keeps the same replace-all pattern for ClientDeviceAuth.
        /// </summary>
        [Obsolete("No longer used", true)]
        public void UpdateLocalData(IEnumerable<ClientDeviceAuthModel> auths)
        {
            using (var db = new BelnoniaDBContext())
            {
                // EncPassword is copied into the EnvPassword property as named. Both credential
                // fields are copied unchanged, and GetDeviceLogin decrypts them with the vault
                // key.
                var dbAuths = auths.Select(auth => new ClientDeviceAuth
                {
                    ClientDeviceAuthID = auth.ClientDeviceAuthId,
                    EncUserName = auth.EncUserName,
                    EnvPassword = auth.EncPassword,
                    Note = auth.Note,
                    Title = auth.Title,
                });
                db.ClientDeviceAuth.RemoveRange(db.ClientDeviceAuth);
                db.ClientDeviceAuth.AddRange(dbAuths);
                db.SaveChanges();
                
                log.Debug("ClientDeviceAuth Updated");
            }

        }

        /// <summary>
        /// Update the database with mask data from the server
        /// </summary>
        /// <param name="masks"></param>
        public void UpdateLocalData(IEnumerable<AgentDataContracts.ClientMaskModel> masks)
        {
            using (var db = new BelnoniaDBContext())
            {
                // RecordStatus defaults to 1 when the server sends none. GetClientMaskList later
                // skips rows whose status is 2.
                var dbMasks = masks.Select(mask => new ClientMask
                {
                    ClientMaskID = mask.ClientMaskID,
                    MaskName = mask.MaskName,
                    FilePattern = mask.FilePattern,
                    RegexPattern = mask.RegexPattern,
                    Notes = mask.Notes,
                    SourceTypeID = mask.SourceTypeID,
                    MaskTypeID = mask.MaskTypeID,
                    RecordStatus = mask.RecordStatus ?? 1
                });
                // The whole mask table is replaced by the server's list in one commit. An empty
                // list clears it.
                db.ClientMask.RemoveRange(db.ClientMask);
                db.ClientMask.AddRange(dbMasks);
                db.SaveChanges();
     
                log.Debug("ClientDeviceAuth Updated");
            }

        }


        /// <summary>
        /// Stores the namespace as the only row and sets the static cache to the given model before
        /// writing, its ConnectionTypeID set to the stored value.
        /// </summary>
        public void UpdateLocalData(AgentDataContracts.ServiceNamespaceModel serviceNamespace)
        {
            _ServiceNamespaceModel = serviceNamespace;
            using (var db = new BelnoniaDBContext())
            {
                // A ConnectionTypeID below 1 is stored as 1: for example, 0 or -3 become 1, while
                // 2 stays 2.
                var dbNamespace = new ServiceNamespace
                {
                    ClientAgentTotalCount = serviceNamespace.ClientAgentTotalCount,
                    IssuerKey = serviceNamespace.IssuerKey,
                    IssuerName = serviceNamespace.IssuerName,
                    Namespace = serviceNamespace.Namespace,
                    ServiceNamespaceID = serviceNamespace.ServicenamespaceID,
                    ConnectionTypeId = serviceNamespace.ConnectionTypeID < 1 ? (short)1 : serviceNamespace.ConnectionTypeID,

                };
                // Writing the normalised value back also updates the cached model, because the
                // cache holds this same object.
                serviceNamespace.ConnectionTypeID = dbNamespace.ConnectionTypeId;
                // The old namespace rows are deleted and the new one is added in one SaveChanges,
                // so the table ends with exactly one row.
                db.ServiceNamespace.RemoveRange(db.ServiceNamespace);
                db.ServiceNamespace.Add(dbNamespace);
                db.SaveChanges();
                
                log.Debug("Service Namespace Updated");
            }
        }

        /// <summary>
        /// returns null if it doesn't exist
        /// </summary>
        /// <returns></returns>
        public static AgentDataContracts.ServiceNamespaceModel GetSeviceNamespace()
        {
            // The database is read only while the cache is empty. Once a row is found, later calls
            // return the cached object and do not see table changes made outside UpdateLocalData.
            if (_ServiceNamespaceModel == null)
            {
                using (var db = new BelnoniaDBContext())
                {
                    var services = db.ServiceNamespace.Select(x => new AgentDataContracts.ServiceNamespaceModel
                        {
                            ClientAgentTotalCount = x.ClientAgentTotalCount,
                            IssuerKey = x.IssuerKey,
                            IssuerName
                                = x.IssuerName,
                            Namespace = x.Namespace,
                            ConnectionTypeID = x.ConnectionTypeId,
                            ServicenamespaceID = x.ServiceNamespaceID
                        }).ToList();

                    if (services.Any())
                    {

                        _ServiceNamespaceModel = services.First();
                        // Only exactly 0 is mapped to 1 here. A stored negative value would be
                        // returned as it is, though UpdateLocalData never stores one.
                        if (_ServiceNamespaceModel.ConnectionTypeID == 0)
                        {
                            _ServiceNamespaceModel.ConnectionTypeID = 1;
                        }
                    }
                    else
                    {
                        // With no rows the cache stays null, so the next call queries again.
                        // Callers must handle a null return.
                        _ServiceNamespaceModel = null;
                    }
                }
            }

            return _ServiceNamespaceModel;

        }


        public List<ServiceUrls> GetServiceUrls()
        {
            using (var db = new BelnoniaDBContext())
            {
                // Returns every stored ServiceUrls entity. The context is disposed on return, so
                // the entities are no longer tracked.
                return db.ServiceUrls.Select(url => url).ToList();
            }
        }

        /// <summary>
        /// Update the DB with the critial URLs
        /// </summary>
        /// <param name="serviceUrls"></param>
        public void UpdateLocalData(IEnumerable<AgentDataContracts.ServiceUrlModel> serviceUrls)
        {
            using (var db = new BelnoniaDBContext())
            {
                // ServiceUrlTypeID defaults to 0 when the server sends none.
                var urls = serviceUrls.Select(url => new ServiceUrls
                {
                    Name = url.Name,
                    ServiceUrlID = url.ServiceUrlID,
                    Url = url.Url,
                    ServiceUrlTypeID = url.ServiceUrlTypeID ?? 0
                });

                // The server's URL list fully replaces the stored one in a single commit.
                db.ServiceUrls.RemoveRange(db.ServiceUrls);
                db.ServiceUrls.AddRange(urls);
                db.SaveChanges();
                
                log.Debug("ServiceURLs Updated");
            }
        }


        /// <summary>
        /// Update the database with deviceService
        /// </summary>
        /// <param name="deviceServices"></param>
        public void UpdateLocalData(IEnumerable<DeviceServiceInfo> deviceServices)
        {
            using (var db = new BelnoniaDBContext())
            {
                // State defaults to an empty string when null; the other fields are copied as
                // named.
                var deviceModels = deviceServices.Select(ds => new ClientDeviceService
                {
                    Description = ds.Description,
                    DisplayName = ds.DisplayName,
                    ClientDeviceServiceID = ds.ClientDeviceServiceID,
                    Name = ds.Name,
                    StartMode = ds.StartMode,
                    StartName = ds.StartName,
                    PathName = ds.PathName,
                    IsDisplayed = ds.IsDisplayed,
                    State = ds.State ?? ""
                });

                // Delete-all and insert in one commit, so the table mirrors the latest server
                // list.
                db.ClientDeviceService.RemoveRange(db.ClientDeviceService);
                db.ClientDeviceService.AddRange(deviceModels);
                db.SaveChanges();
               
                log.Debug("deviceServices Updated");
            }
        }


        public void UpdateClientSettings(Dictionary<string, string> clientSettings)
        {
            using (var db = new BelnoniaDBContext())
            {
                // Each dictionary entry becomes one row. Dictionary keys are unique, so no two
                // rows share a SettingName.
                var settings = clientSettings.Select(cs => new ClientSettings
                    {
                        SettingName = cs.Key,
                        SettingValue = cs.Value
                    });

                //remove the old settings
                db.ClientSettings.RemoveRange(db.ClientSettings);
                // Old settings are removed and new ones added in the same SaveChanges, so an empty
                // dictionary clears every setting.
                db.ClientSettings.AddRange(settings);
                db.SaveChanges();
                
                log.Debug("client Settings Updated");
            }
        }

        /// <summary>
        /// Update the DB with the drive information
        /// </summary>
        /// <param name="drives"></param>
        public void UpdateLocalData(IEnumerable<DeviceDriveInfo> drives)
        {
            using (var db = new BelnoniaDBContext ())
            {
                // Maps each drive to a row. SizeGb is stored in SizeGB unchanged.
                var deviceDrives = drives.Select(d => new ClientDeviceDrive
                {
                    ClientDeviceDriveID = d.ClientDeviceDriveID,
                    DriveLocation = d.DriveLocation,
                    SizeGB = d.SizeGb
                });
                // The drive table is replaced wholesale in one commit.
                db.ClientDeviceDrive.RemoveRange(db.ClientDeviceDrive);
                db.ClientDeviceDrive.AddRange(deviceDrives);
                db.SaveChanges();

                log.Debug("ClientDeviceDrive Updated");
            }
        }

        /// <summary>
        /// Update the database with all the NIC informations
        /// </summary>
        /// <param name="nics"></param>
        public void UpdateLocalData(IEnumerable<DeviceNICInfo> nics)
        { 
             
            using (var db = new BelnoniaDBContext ())
            {

                // DeviceAddress defaults to an empty string when the server sends null; the other
                // fields are copied as named.
                var deviceNics = nics.Select(d => new ClientDeviceNIC
                {
                    ClientDeviceID = d.ClientDeviceID,
                    ClientID = d.ClientID,
                    ClientDeviceNICID = d.ClientDeviceNicID,
                    DeviceAddress = d.DeviceNICAddress ?? "",
                    Name = d.Name,
                    Speed = d.Speed,
                    ProductName = d.ProductName,
                    OSConnectionID = d.OscOnnectionID,
                    NICAdapterTypeID = d.NicaDapterTypeID,
                    MacAddress = d.MACAddress,
                    IsPhysical = d.IsPhysical
                });
                // The NIC table is replaced wholesale in one commit.
                db.ClientDeviceNIC.RemoveRange(db.ClientDeviceNIC);
                db.ClientDeviceNIC.AddRange(deviceNics);
                db.SaveChanges();
                
                log.Debug("ClientDeviceNic Updated");
            }
        }

        public void UpdateLocalData(IEnumerable<DeviceTaskInfo> tasks)
        {
            using (var db = new BelnoniaDBContext ())
            {
                // CreatorProcessID keeps null as null. A LastRun or NextRun equal to
                // DateTime.MinValue is replaced with SqlDateTime.MinValue, the smallest value
                // SqlDateTime allows; other times pass through unchanged.
                var deviceTasks = tasks.Select(d => new ClientDeviceTask
                {
                    ClientDeviceTaskID = d.ClientDeviceTaskID,
                    CreatorProcessID = d.CreatorProcessID == null ? null : (int?)d.CreatorProcessID,
                    LastRun = DateTime.MinValue == d.LastRun ? System.Data.SqlTypes.SqlDateTime.MinValue.Value : d.LastRun,
                    LastTaskResult = d.LastTaskResult,
                    Name = d.Name,
                    NextRun = DateTime.MinValue == d.NextRun ? System.Data.SqlTypes.SqlDateTime.MinValue.Value : d.NextRun,
                    path = d.Path,
                    State = d.State,
                    TaskIdentity = d.TaskIdentity
                });

                // The task table is replaced wholesale in one commit.
                db.ClientDeviceTask.RemoveRange(db.ClientDeviceTask);
                db.ClientDeviceTask.AddRange(deviceTasks);
                db.SaveChanges();

                log.Debug("ClientDeviceTask Updated");
            }
        }

        public void UpdateLocalData(IEnumerable<DeviceWebAppInfo> apps)
        {
            using (var db = new BelnoniaDBContext())
            {
                // AppID and SiteID default to an empty string when null. The Z-prefixed source
                // fields are read under their names as they stand.
                var webApps = apps.Select(d => new ClientDeviceWebApp
                    {
                        ClientDeviceWebAppID = d.ClientDeviceWebAppID,
                        ApplicationPath = d.ApplicationPath,
                        ApplicationUrl = d.AppUrl,
                        AppPoolName = d.AppPoolName,
                        PhysicalPath = d.PhysicalPath,
                        SiteName = d.SiteName,
                        AppID = d.Z04_AppID ?? "",
                        SiteID = d.Z03_SiteID ?? "",
                        LogLevel = d.Z05_LogLevel,
                        LogSettings = d.Z06_LogSettings,
                        OtherSettingsJson = d.Z07_OtherSettingsJson,
                        CollectFullSQLQuery = d.CollectFullSQLQuery,
                        ReportSqlQueryOption = d.ReportSqlQueryOption
                    });

                // The web app table is replaced wholesale in one commit.
                db.ClientDeviceWebApp.RemoveRange(db.ClientDeviceWebApp);
                db.ClientDeviceWebApp.AddRange(webApps);
                db.SaveChanges();

                log.Debug("ClientDeviceWebApp Updated");
            }
        }


        /// <summary>
        /// Updat the database with all the IIS app pool info
        /// </summary>
        /// <param name="pools"></param>
        public void UpdateLocalData(IEnumerable<DeviceWebAppPoolInfo> pools)
        {
            using (var db = new BelnoniaDBContext ())
            {
                // WebAppCount and WorkerProcesses are narrowed to short? for storage.
                var webPools = pools.Select(d => new ClientDeviceWebAppPool
                {
                    ClientDeviceWebAppPoolID = d.ClientDeviceWebAppPoolID,
                    AppPoolName = d.AppPoolName,
                    FrameworkVersion = d.FrameworkVersion,
                    IdentityAccount = d.IdentityAccount,
                    Status = d.Status,
                    WebAppCount = (short?)d.WebAppCount,
                    WorkerProcesses = (short?)d.WorkerProcesses
                });
                // The app pool table is replaced wholesale in one commit.
                db.ClientDeviceWebAppPool.RemoveRange(db.ClientDeviceWebAppPool);
                db.ClientDeviceWebAppPool.AddRange(webPools);
                db.SaveChanges();
                
                log.Debug("ClientDeviceWebAppPool Updated");
            }
        }

        /// <summary>
        /// Update the database with the process info
        /// </summary>
        /// <param name="processes"></param>
        public void UpdateLocalData(IEnumerable<DeviceProcessInfo> processes)
        {
            using (var db = new BelnoniaDBContext())
            {
                // Each process becomes one row carrying its client, device, CPU and memory values.
                var deviceProcesses = processes.Select(d => new ClientDeviceProcess
                    {
                        ClientDeviceID = d.ClientDeviceID,
                        ClientID = d.ClientID,
                        ClientDeviceProcessID = d.ClientDeviceProcessID,
                        CPU = d.CPU,
                        MemMB = d.MemMB,
                        Name = d.Name
                    });
                
                // The process table is replaced wholesale in one commit.
                db.ClientDeviceProcess.RemoveRange(db.ClientDeviceProcess);
                db.ClientDeviceProcess.AddRange(deviceProcesses);
                db.SaveChanges();

                log.Debug("ClientDeviceProcess Updated");
            }
        }


        /// <summary>
        /// Returns the username as Key and the password as Value. Both are empty strings when
        /// authID has no matching row.
        /// </summary>
        public KeyValuePair<string, string> GetDeviceLogin(int authID)
        {
            using (var db = new BelnoniaDBContext())
            {
                string username = "";
                string password = "";
                var auths = db.ClientDeviceAuth.Where(auth => auth.ClientDeviceAuthID == authID).FirstOrDefault();
                if (auths != null)
                {
                    // Decryption needs the key and IV from the first AgentConfig row, so that row
                    // must exist whenever a matching auth row is found.
                    var passkey = db.AgentConfig.FirstOrDefault();
                    username = Knock.Tools.Encryption.Decrypt(auths.EncUserName, passkey.VaultKey,
                        passkey.VaultIv);
                    password = Knock.Tools.Encryption.Decrypt(auths.EnvPassword, passkey.VaultKey,
                        passkey.VaultIv);
                }
                return new KeyValuePair<string, string>(username, password);
            }
        }

        /// <summary>
        /// Queue a message to be sent to the server via the monitor results web urls
        /// </summary>
        /// <param name="results"></param>
        public void QueueMonitorResult(IEnumerable<MonitorTaskResult> results)
        {
            // Each result gets a new Guid that later identifies its queue row for updates and
            // deletes. Only the DateTime part of each time value is kept, and
            // PreviousScheduledTime stays null when absent.
            var dbResults =
                results.Select(
                    result =>
                        new MonitorResultQueue
                        {
                            MonitorResultQueueGuid = Guid.NewGuid(),
                            AlertData = result.AlertDiagnosticXml,
                            CheckFinished = result.CheckFinished.DateTime,
                            CheckStarted = result.CheckStarted.DateTime,
                            ExceptionText = result.ExceptionMessage,
                            MonitorId = result.MonitorID,
                            NextCheck = result.NextCheck.DateTime,
                            PreviousScheduledTime = result.PreviousScheduledTime == null
                                ? null
                                : (DateTime?)result.PreviousScheduledTime.Value.DateTime,
                            ResultNumeric = (double?)result.ResultNumeric,
                            ResultStatus = result.ResultStatus,
                            ResultText = result.ResultText
                        });

            // ToList builds the rows before the other overload opens its context.
            QueueMonitorResult(dbResults.ToList());
        }

        public void QueueMonitorResult(List<MonitorResultQueue> queueItems)
        {
            // An empty list leaves LastDBQueuedResult unchanged, but a context is still opened and
            // SaveChanges still called.
            if (queueItems.Any())
            {
                LastDBQueuedResult = DateTime.UtcNow;
            }
            
            using (var db = new BelnoniaDBContext ())
            {
                foreach (var r in queueItems)
                {
                    db.MonitorResultQueue.Add(r);
                }
                // All added rows commit together in one SaveChanges.
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Get monitor results from the queue, but do it in an optimized way
        /// </summary>
        /// <param name="limit"></param>
        /// <param name="monitors"></param>
        /// <returns></returns>
        public List<Tuple<Guid, AgentDataContracts.MonitorResult2>> GetQueuedMonitorResults2(int limit, List<AgentDataContracts.MonitorRecord> monitors)
        {
            using (var db = new BelnoniaDBContext ())
            {
                // Reads up to limit of the newest rows still eligible for upload. The static
                // overload then pairs them with monitor records.
                var results = db.MonitorResultQueue.Where(x => x.DiscontinueUploadAttempts == false).OrderByDescending(x => x.CheckStarted).Take(limit).ToList();
                if (!results.Any())
                {
                    return new List<Tuple<Guid, AgentDataContracts.MonitorResult2>>();
                }
                
                return GetQueuedMonitorResults2(limit, results, monitors);
            }
        }


        /// <summary>
        /// Take monitor result rows from the queue and convert them to MonitorResult2 objects
        /// </summary>
        /// <param name="limit">Limit how many results get returned</param>
        /// <param name="results">The actual results from the db</param>
        /// <param name="monitors">The active monitors from the db</param>
        /// <returns>List&lt;Tuple&lt;Guid, AgentDataContracts.MonitorResult2&gt;&gt;</returns>
        public static List<Tuple<Guid, AgentDataContracts.MonitorResult2>> GetQueuedMonitorResults2(int limit, List<MonitorResultQueue> results, List<AgentDataContracts.MonitorRecord> monitors)
        {
            //if no results to return, quit early, no point in doing more work
            if (!results.Any())
            {
                // Nothing is queued, so an empty list is returned without building the join.
                return new List<Tuple<Guid, AgentDataContracts.MonitorResult2>>();
            }
            
            
            // This is a left join on MonitorID. A result whose monitor is not in the list is still
            // returned, with Record set to null.
            var returnResultsQuery = from mrq in results
                                     join mon in monitors on mrq.MonitorId equals mon.MonitorID into matchingMonitors
                                     from m in matchingMonitors.DefaultIfEmpty()
                                     where !mrq.DiscontinueUploadAttempts
                                     orderby mrq.CheckStarted descending
                                     select new
                                     {
                                         // The queue Guid travels with each result, so the caller
                                         // can later update or delete the row it came from.
                                         Guid = mrq.MonitorResultQueueGuid,
                                         Queued = mrq,
                                         Record = m
                                     };

            // A result with no matching monitor gets GroupMonitorID 0 and IntervalSeconds 1, with
            // a null MonitorConfig and MonitorTypeId. CheckStarted and NextCheck keep their tick
            // values but are relabelled as UTC without any shift. Count is 1 because each queue
            // row is a single result.
            return returnResultsQuery.Select(r => new Tuple<Guid, AgentDataContracts.MonitorResult2>(r.Guid, new AgentDataContracts.MonitorResult2
            {
                MonitorID = r.Queued.MonitorId,
                CheckStarted = new DateTime(r.Queued.CheckStarted.Ticks, DateTimeKind.Utc),
                Count = 1,
                ExceptionMessage = r.Queued.ExceptionText,
                GroupMonitorID = r.Record != null ? r.Record.Z01_GroupMonitorID ?? 0 : 0,
                IntervalSeconds = r.Record != null ? r.Record.SimpleScheduleSeconds : (short)1,
                MonitorConfig = r.Record == null ? null : AgentDataContracts.MonitorResult2.GetMonitorConfigIfNeededForResult(r.Record.MonitorConfig, r.Record.MonitorTypeID),
                MonitorTypeId = r.Record == null ? null : (int?)r.Record.MonitorTypeID,
                NextCheck = new DateTime(r.Queued.NextCheck.Ticks, DateTimeKind.Utc),
                ResultNumeric = r.Queued.ResultNumeric,
                ResultStatus = r.Queued.ResultStatus,
                ResultText = r.Queued.ResultText
            })).ToList();
        }


        /// <summary>
        /// Eligible rows come out ordered by fewest retries first, and newest first within the same
        /// count. For example, rows with retry counts 0, 2 and 0 return both zeros, newer first,
        /// then the 2. Discontinued rows are excluded, and a null limit returns every eligible row.
        /// </summary>
        public IList<MonitorResultQueue> GetQueuedMonitorResults(int? limit)
        {
            using (var db = new BelnoniaDBContext())
            {
                var items =
                    db.MonitorResultQueue.OrderBy(q => q.UploadRetryCount).ThenByDescending(x => x.CheckStarted).Where(q => q.DiscontinueUploadAttempts ==
                                                                                                   false);
                //set the limit if present
                if (limit.HasValue)
                {
                    items = items.Take(limit.Value);
                }
                return items.ToList();
            }
        }



        /// <summary>
        /// Copies the upload exception, retry count and discontinue flag from each supplied item
        /// onto the stored row with the same Guid.
        /// </summary>
        public void UpdateQueuedResults(IEnumerable<MonitorResultQueue> updateQueuedItems)
        {
            // Only a non-empty input moves LastDBQueuedResult forward.
            if(updateQueuedItems.Any())
            {
                LastDBQueuedResult = DateTime.UtcNow;
            }
            
            using (var db = new BelnoniaDBContext ())
            {
                // Rows are matched by queue Guid. Supplied items with no stored row produce no
                // pair and change nothing.
                var queueItems = from mrq in db.MonitorResultQueue
                                 join uqi in updateQueuedItems on mrq.MonitorResultQueueGuid equals uqi.MonitorResultQueueGuid
                                 select new { DbRecord = mrq, UpdateItem = uqi };

                foreach (var queueItem in queueItems)
                {
                    queueItem.DbRecord.UploadException = queueItem.UpdateItem.UploadException;
                    queueItem.DbRecord.UploadRetryCount = queueItem.UpdateItem.UploadRetryCount;
                    queueItem.DbRecord.DiscontinueUploadAttempts = queueItem.UpdateItem.DiscontinueUploadAttempts;
                }
                // All changed rows are written in one SaveChanges.
                db.SaveChanges();
            }
        }



        /// <summary>
        /// Get the agent version this device is supposed to be
        /// </summary>
        /// <returns></returns>
        public AgentDataContracts.BelnoniaVersionModel GetBelnoniaVersion()
        {
            using (var db = new BelnoniaDBContext())
            {
                // Returns null when no version row exists.
                return db.BelnoniaVersionInfo.Select(v => new AgentDataContracts.BelnoniaVersionModel
                {
                    ConfigToolVersion = v.ConfigToolVersion,
                    DBVersion = v.DBVersion,
                    HealthSvcVersion = v.HealthSvcVersion,
                    MonitorSvcVersion = v.MonSvcVersion,
                }).FirstOrDefault();
            }
        }

        public void SetBelnoniaVersion(AgentDataContracts.BelnoniaVersionModel model)
        {
            using (var db = new BelnoniaDBContext())
            {
                // Single-row upsert: the first row is updated, or a row is inserted when none
                // exists.
                var current = db.BelnoniaVersionInfo.Select(v => v).FirstOrDefault();
                if (current == null)
                {
                    db.BelnoniaVersionInfo.Add(new BelnoniaVersionInfo
                    {
                        ConfigToolVersion = model.ConfigToolVersion,
                        DBVersion = model.DBVersion,
                        HealthSvcVersion = model.HealthSvcVersion,
                        MonSvcVersion = model.MonitorSvcVersion,
                    });
                }
                else
                {
                    current.ConfigToolVersion = model.ConfigToolVersion;
                    current.DBVersion = model.DBVersion;
                    current.HealthSvcVersion = model.HealthSvcVersion;
                    current.MonSvcVersion = model.MonitorSvcVersion;
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Get The number of monitor results waiting to be sent to the server
        /// </summary>
        /// <returns></returns>
        public int GetQueuedMonitorResultsCount()
        {
            var count = 0;
            using (var db = new BelnoniaDBContext ())
            {
                // Counts every queued row, including those marked as discontinued.
                count = db.MonitorResultQueue.Count();
            }
            return count;
        }


        public static void PurgeBadQueuedMonitorResults()
        {

            // For example, a run at 10:20 UTC removes rows whose CheckStarted is before 10:05,
            // plus every discontinued row regardless of age.
            using (var db = new BelnoniaDBContext())
            {
                //remove rows that cannot be sent due to being to old or more than 3 retries that did not succeed
                db.Database.ExecuteSqlCommand("DELETE FROM MonitorResultQueue WHERE CheckStarted < {0} OR DiscontinueUploadAttempts = 1", DateTime.UtcNow.AddMinutes(-15));
            }
            
        }

        /// <summary>
        /// Update the queued monitor results that failed to Upload
        /// </summary>
        /// <param name="queuedItems"></param>
        /// <param name="errorMessage"></param>
        public void UpdateQueuedMonitorResults(IList<Guid> queuedItems, string errorMessage)
        {
            if(queuedItems.Any())
            {
                LastDBQueuedResult = DateTime.UtcNow;
            }
            
            using (var db = new BelnoniaDBContext ())
            {
                var sb = new StringBuilder();
                // errorMessage is parameter 0, so the Guid placeholders start at {1}.
                var parameters = new List<object> { errorMessage };
                //gather the guids
                foreach (var qId in queuedItems)
                {
                    // For two Guids, sb ends as "{1},{2}," and parameters holds the message plus
                    // both Guids. EF turns each placeholder into a SQL parameter.
                    sb.AppendFormat("{{{0}}},", parameters.Count);
                    parameters.Add(qId);
                }

                // With no Guids, no SQL runs. In the UPDATE, the CASE reads UploadRetryCount as it
                // was before this statement's increment. A row at 4 becomes 5 and is discontinued,
                // a row at 3 becomes 4 and stays eligible, and a NULL count becomes 1 and stays
                // eligible.
                if (sb.Length > 0)
                {
                    //update all the ids, note that we do a manual increment on the retry count instead of using EF because using EF it will update the entire list of rows in its cache instead of using the IN clause
                    db.Database.ExecuteSqlCommand("UPDATE MonitorResultQueue SET UploadException = {0}, UploadRetryCount = ISNULL(UploadRetryCount, 0) + 1, DiscontinueUploadAttempts = CASE WHEN UploadRetryCount > 3 THEN 1 ELSE 0 END WHERE MonitorResultQueueguId IN (" + sb.ToString().TrimEnd(',') + ")", parameters.ToArray());
                }
            }
        }

        /// <summary>
        /// Remove all monitor results that were successfully sent to the server
        /// </summary>
        /// <param name="queuedItems"></param>
        public void DeleteQueuedMonitorResults(IList<Guid> queuedItems)
        {
            using (var db = new BelnoniaDBContext ())
            {
                var sb = new StringBuilder();
                var parameters = new List<object>();
                // Deletes in batches of 25 Guids, each with its own parameter list so the
                // placeholders restart at {0}. For example, 60 Guids run three statements of 25,
                // 25 and 10.
                int i = 0;
                foreach (var qId in queuedItems)
                {
                    i++;
                    sb.AppendFormat("{{{0}}},", parameters.Count);
                    parameters.Add(qId);

                    if (i%25 == 0)
                    {
                        if (sb.Length > 0)
                        {
                            db.Database.ExecuteSqlCommand("DELETE FROM MonitorResultQueue WHERE MonitorResultQueueguId IN (" + sb.ToString().TrimEnd(',') + ")", parameters.ToArray());
                        }
                        // New builders start the next batch, so earlier Guids are never sent
                        // twice.
                        sb = new StringBuilder();
                        parameters = new List<object>();
                    }
                }

                // Deletes the last partial batch. Nothing runs here when the count is a multiple
                // of 25 or the list is empty.
                if (sb.Length > 0)
                {
                    db.Database.ExecuteSqlCommand("DELETE FROM MonitorResultQueue WHERE MonitorResultQueueguId IN (" + sb.ToString().TrimEnd(',') + ")", parameters.ToArray());
                }
            }
        }

        /// <summary>
        /// Remove all monitor results that were successfully sent to the server
        /// </summary>
        /// <param name="queuedItems"></param>
        public void DeleteQueuedMonitorResults(IList<MonitorResultQueue> queuedItems)
        {
            // Same batching of 25 as the Guid overload, with each Guid read from the entity's
            // MonitorResultQueueGuid.
            using (var db = new BelnoniaDBContext ())
            {
                var sb = new StringBuilder();
                var parameters = new List<object>();
                int i = 0;
                foreach (var queued in queuedItems)
                {
                    i++;
                    sb.AppendFormat("{{{0}}},", parameters.Count);
                    parameters.Add(queued.MonitorResultQueueGuid);

                    // For example, 30 entities run one statement for the first 25, and the
                    // remaining 5 go in the final statement below.
                    if (i % 25 == 0)
                    {
                        if (sb.Length > 0)
                        {
                            db.Database.ExecuteSqlCommand("DELETE FROM MonitorResultQueue WHERE MonitorResultQueueguId IN (" + sb.ToString().TrimEnd(',') + ")", parameters.ToArray());
                        }
                        sb = new StringBuilder();
                        parameters = new List<object>();
                    }
                }

                if (sb.Length > 0)
                {
                    // Deletes the leftover entities that did not fill a batch of 25.
                    db.Database.ExecuteSqlCommand("DELETE FROM MonitorResultQueue WHERE MonitorResultQueueguId IN (" + sb.ToString().TrimEnd(',') + ")", parameters.ToArray());
                }
            }
        }



        /// <summary>
        /// Get the client info model
        /// </summary>
        /// <returns></returns>
        public ClientInfoModel GetClientInfoModel()
        {
            // Returns null when no AgentConfig row exists. The three IDs are read with .Value, so
            // each must be set; missing APM settings fall back to false and 0.
            var config = GetAgentConfig();
            if (config == null)
            {
                return null;
            }
            return new ClientInfoModel
            {
                ClientDeviceID = config.ClientDeviceID.Value,
                ClientAgentID = config.ClientAgentID.Value,
                ClientID = config.ClientID.Value,
                VaultIV = config.VaultIv,
                VaultKey = config.VaultKey,
                ClientServicePassword = config.ClientPassword,
                HideExceptionsInTraces = config.HideExceptionsInTraces ?? false,
                APMExceptionCollection = config.APMExceptionCollection ?? 0
            };
        }

        /// <summary>
        /// Shared logger for all instances.
        /// </summary>
        private static ILog log = LogManager.GetLogger(typeof(SqliteController));
        /// <summary>
        /// Static AgentConfig cache shared with UpdateAgentConfig. The entity it holds has outlived
        /// its context, so changes to it are not saved anywhere.
        /// </summary>
        private static AgentConfig _ClientAgentConfigCache = null;
        public AgentConfig GetAgentConfig()
        {
            // Once the cache is filled, this method never reads the database again.
            if (_ClientAgentConfigCache != null)
            {
                return _ClientAgentConfigCache;
            }
            AgentConfig val;
            try
            {
                using (var db = new BelnoniaDBContext())
                {
                    val = db.AgentConfig.Select(agentConfigs => agentConfigs).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                // The original exception is logged here; the ApplicationException thrown to
                // callers does not carry it as an inner exception.
                log.Error("Unable to get ClientInfo", ex);
                throw new ApplicationException("Unable to connect to the db to get the client info");
            }
            // When no row exists, val is null, so the cache stays empty and the next call queries
            // again.
            _ClientAgentConfigCache = val;
            return val;
        }


        /// <summary>
        /// Get all the clientMasks that are not deleted
        /// 
        /// </summary>
        /// <returns></returns>
        public List<AgentDataContracts.ClientMaskModel> GetClientMaskList()
        {

            List<AgentDataContracts.ClientMaskModel> masks = null;
            using (var db = new BelnoniaDBContext ())
            {
            
                // Rows with RecordStatus 2 are left out. MaskName and Notes are not copied into
                // the returned models.
                masks =
                    db.ClientMask.Where(mask => mask.RecordStatus != 2)
                        .Select(
                            mask => new AgentDataContracts.ClientMaskModel
                            {
                                ClientMaskID = mask.ClientMaskID,
                                FilePattern = mask.FilePattern,
                                RegexPattern = mask.RegexPattern,
                                SourceTypeID = mask.SourceTypeID,
                                MaskTypeID = mask.MaskTypeID,
                                RecordStatus = mask.RecordStatus
                            }).ToList();
            }
            return masks;
        }

        /// <summary>
        /// Per-instance cache of the client ID, filled by the first GetClientId call.
        /// </summary>
        private int? _clientId;
        /// <summary>
        /// Get the device's client ID
        /// </summary>
        /// <returns></returns>
        public int GetClientId()
        {
            if (!_clientId.HasValue)
            {
                using (var db = new BelnoniaDBContext())
                {
                    // -1 is stored when there is no row or ClientID is null. That -1 is cached
                    // too, so this instance will not query again.
                    _clientId = db.AgentConfig.Select(agentConfigs => agentConfigs.ClientID).FirstOrDefault() ?? -1;
                }
            }
                return _clientId.Value;
        }


        public string getMacAddress(IPAddress IP)
        {
            //In case when no NIC exists like during cable lock
            if (IP == null)
            {
                // A null IP returns null without calling SendARP.
                return null; 
            }
            //Start The Function
            byte[] mac = new byte[6];
            uint macLength = (uint)mac.Length;
            // IPAddress.Address gives the IPv4 address as a long, which is narrowed to int for the
            // native call.
            int destIp = (int)IP.Address;

            try
            {
                // If the first call throws, it is tried once more, and an exception from the
                // second call propagates to the caller.
                SendARP(destIp, 0, mac, ref macLength);
            }
            catch
            {
                SendARP(destIp, 0, mac, ref macLength);
            }
            // SendARP has set macLength to the number of bytes it wrote, so only that many bytes are
            // formatted.
            string[] hexPairs = new string[(int)macLength];const int len = 0x00000002;//Should Be A Const
            for (int i = 0; i < macLength; i++)
            {
                hexPairs[i] = mac[i].ToString("x" + len);
            }
            return String.Join(":", hexPairs).ToUpper();
        }


        /// <summary>
        /// Get The Azure Service info
        /// </summary>
        /// <returns></returns>
        public ServiceNamespace GetAzureNamespaceManager()
        {
            // Returns the first stored namespace entity, or null, no longer tracked once the
            // context is disposed.
            using (var db = new BelnoniaDBContext ())
            {
                return db.ServiceNamespace.Select(ns => ns).FirstOrDefault();
            }
        }

        /// <summary>
        /// Does the device that's asking for info match the machine name on file?
        /// This method is written so that it doesn't break anything that relied on the windows api
        /// by only being used in places where windows api was never called for.
        /// </summary>
        /// <param name="clientDeviceID"></param>
        /// <returns></returns>
        public static bool MatchesMachineNameOnFile(int clientDeviceID)
        {
            // Stays true unless one of the two checks fails. With no row for the ID and no row for
            // this machine name, the result is true.
            var matches = true;

            using (var db = new BelnoniaDBContext())
            {
                //Make sure DB does not name the device differently in the DB
                var clientWhere = db.ClientDevice.Where(x => x.ClientDeviceID == clientDeviceID);

                // The name comparison ignores case, so "SRV1" on file matches a machine named
                // "srv1".
                if (clientWhere.Any() &&
                    !clientWhere.First().DeviceName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    matches = false;
                }

                //Make sure there are not a duplicate
                var deviceNameWhere =
                    db.ClientDevice.Where(x => x.DeviceName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase));

                // Another device already holding this machine name makes the result false, even if
                // the first check passed.
                if (deviceNameWhere.Any() && deviceNameWhere.First().ClientDeviceID != clientDeviceID)
                {
                    matches = false;
                }
            }

            return matches;
        }

        /// <summary>
        /// Get an alternate address
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public string alternateAddress(string address)
        {
            // First looks up the input as an address and returns that device's name. Failing that,
            // it looks it up as a name and returns that device's address. For example, "SRV1"
            // matching no address but a device name returns that device's DeviceAddress; with no
            // match at all it returns an empty string.
            using (var db = new BelnoniaDBContext())
            {
                var d = db.ClientDevice.FirstOrDefault(device => device.DeviceAddress == address);
                if (d == null)
                {
                    d = db.ClientDevice.FirstOrDefault(device => device.DeviceName == address);
                    if (d == null)
                    {
                        return "";
                    }
                    return d.DeviceAddress;
                }
                return d.DeviceName;
            }
        }
    }
}
