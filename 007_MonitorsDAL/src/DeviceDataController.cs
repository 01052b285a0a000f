/*
 * Keeps the agent's local copy of host inventory in a database through Entity Framework, along
 * with a hash-keyed cache of parsed SQL queries. Most Put methods replace a whole table in one
 * SaveChanges: they delete every stored row and add the input rows that carry the given device ID.
 * Processes and websites are replaced per device, log locations and config files per application,
 * and log collectors by a diff. Services, web apps and transaction settings each keep the first
 * list loaded or stored until a Put swaps it. Services and web apps are linked to application IDs,
 * so storing applications rebuilds both ProfilerSettings maps.
 */
using AgentDataContracts;
using log4net;
using PrileRix.Core;
using PrileRix.Core.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;

namespace Monitors.DAL
{
    /// <summary>
    /// Persists and reads the agent's local snapshot of host inventory (drives, NICs, services,
    /// tasks, applications, web apps, pools, processes, sites, config files, log locations, log
    /// collectors, transaction settings) and the SQL query cache. Every method opens its own
    /// BelnoniaDBContext and disposes it before returning. Services, applications, web apps and
    /// transaction settings are also held in static in-memory lists shared by all instances, and
    /// those lists feed ProfilerSettings.
    /// </summary>
    public class DeviceDataController
    {
        #region Constructors and destructors

        /// <summary>
        /// Static, so every instance and the static methods share one logger. Entries are written
        /// under the SqliteController logger name, because that type is the one passed here.
        /// </summary>
        private static ILog log = log4net.LogManager.GetLogger(typeof(SqliteController));

        public DeviceDataController()
        {

        }

        #endregion

        #region Public methods

        /// <summary>
        /// Opens a context and materialises the AgentConfig table, then discards the rows. Its only
        /// effect is the first-use work of the context, such as building the model, plus one round
        /// trip to the database.
        /// </summary>
        public static void Init()
        {
            using(var ctx = new BelnoniaDBContext())
            {
                ctx.AgentConfig.ToList();
            }
        }

        /// <summary>
        /// Deletes cache rows last refreshed more than three days ago, measured in UTC to match the
        /// timestamps SqlQueryCacheUpsert writes. Any failure is logged and swallowed, so a failed
        /// cleanup leaves the rows for the next call.
        /// </summary>
        public static void SqlQueryCacheCleanup()
        {
            try
            {
                using (var ctx = new BelnoniaDBContext())
                {
                    // ExecuteSqlCommand sends {0} as a SQL parameter rather than splicing the date
                    // into the text.
                    ctx.Database.ExecuteSqlCommand("DELETE FROM SqlQueryCache WHERE LastUpdated < {0}", DateTime.UtcNow.AddDays(-3));
                }
            }
            catch (Exception ex)
            {
                log.Error("Error cleaning up sql cache", ex);
            }
        }

        /// <summary>
        /// Answers only for fresh entries: a row counts if its hash matches and it was updated
        /// within the last 24 hours. For example, a row updated 30 hours ago returns false but
        /// stays in the table until cleanup removes it after 72 hours. A later upsert refreshes it.
        /// Any query error is logged, and the method returns false.
        /// </summary>
        public static bool SqlQueryCacheExists(string hash)
        {
            try
            {
                var cutoff = DateTime.UtcNow.AddDays(-1);
                using (var ctx = new BelnoniaDBContext())
                {
                    // Projects to Hash before Any, so the database only checks for existence and
                    // no full row is loaded.
                    return ctx.SqlQueryCache.Where(entry => entry.Hash == hash && entry.LastUpdated > cutoff).Select(entry => entry.Hash).Any();
                }
               
            }
            catch (Exception ex)
            {
                log.Error("Error querying sql cache", ex);
            }

            return false;

        }
        /// <summary>
        /// Matches on Hash alone. On an update it overwrites the parsed fields and sets LastUpdated
        /// to the current UTC time, whatever the input's LastUpdated holds. On an insert the item
        /// is added as given, so its own LastUpdated decides when it counts as fresh. Errors are
        /// logged and not rethrown.
        /// </summary>
        public static void SqlQueryCacheUpsert(SqlQueryCache item)
        {
            try
            {
                using (var ctx = new BelnoniaDBContext())
                {
                    var existingSqlCache = ctx.SqlQueryCache.Where(entry => entry.Hash == item.Hash).FirstOrDefault();
                    if (existingSqlCache != null)
                    {
                        // Refreshing the timestamp here makes the entry count again in
                        // SqlQueryCacheExists for the next 24 hours.
                        existingSqlCache.LastUpdated = DateTime.UtcNow;
                        existingSqlCache.Display = item.Display;
                        existingSqlCache.IsMsSqlSproc = item.IsMsSqlSproc;
                        existingSqlCache.ParsedOutParams = item.ParsedOutParams;
                        existingSqlCache.StrippedSql = item.StrippedSql;
                    }
                    else
                    {
                        // The caller's object is attached to this context. After SaveChanges it
                        // holds any key values the store generated.
                        ctx.SqlQueryCache.Add(item);
                    }

                    ctx.SaveChanges();
                }

            }
            catch (Exception ex)
            {
                log.Error("Error updating sql cache", ex);
            }

        }



        #region Device Drive
        /// <summary>
        /// Reads every row in the table without filtering, and stamps each result with the deviceId
        /// passed in instead of a stored device column. SizeGB is narrowed to short inside the
        /// query.
        /// </summary>
        public List<DeviceDriveInfo> GetDeviceDriveInfo(int deviceId)
        {
            using (var ctx = new BelnoniaDBContext())
            {
                return
                    ctx.ClientDeviceDrive.Select(
                        dev =>
                        new DeviceDriveInfo() {
                            ClientDeviceDriveID = dev.ClientDeviceDriveID,
                            ClientDeviceID = deviceId,
                            DriveLocation = dev.DriveLocation,
                            SizeGb = (short)dev.SizeGB,
                            IsOS = dev.IsOS
                        }).ToList();
            }
        }

        /// <summary>
        /// Replaces the whole drive table. Input drives whose ClientDeviceID differs from deviceId
        /// are dropped, but their old rows are still deleted, and an empty list empties the table.
        /// New rows get no ClientDeviceDriveID from the input. A null IsOS is stored as false.
        /// </summary>
        public void PutDeviceDriveInfo(List<DeviceDriveInfo> drives, int deviceId)
        {
            using (var ctx = new BelnoniaDBContext())
            {
                // The Select is lazy. The new entities are only built when AddRange enumerates it
                // below.
                var ClientDeviceDrives =
              drives.Where(drive => drive.ClientDeviceID == deviceId).Select(
                  drive =>
                  new ClientDeviceDrive
                  {
                      DriveLocation = drive.DriveLocation,
                      SizeGB = drive.SizeGb,
                      IsOS = drive.IsOS ?? false
                  });

                var oldEntries = ctx.ClientDeviceDrive;

                // Enumerating the DbSet loads every row, and RemoveRange marks each one deleted.
                // The delete and the inserts below are sent in the same SaveChanges.
                ctx.ClientDeviceDrive.RemoveRange(oldEntries);

                ctx.ClientDeviceDrive.AddRange(ClientDeviceDrives);

                ctx.SaveChanges();
            }
        }

        #endregion

        #region Device NIC
        /// <summary>
        /// Returns all NIC rows with their stored ClientDeviceID. deviceId is not used here. A null
        /// DeviceAddress comes back as an empty string.
        /// </summary>
        public List<DeviceNICInfo> GetDeviceNicInfo(int deviceId)
        {
            using (var ctx = new BelnoniaDBContext())
            {
                return
              ctx.ClientDeviceNIC.Select(
                  nic =>
                  new DeviceNICInfo()
                  {
                      ClientDeviceNicID = nic.ClientDeviceNICID,
                      ClientDeviceID = nic.ClientDeviceID,
                      ClientID = nic.ClientID,
                      Name = nic.Name,
                      Speed = nic.Speed,
                      ProductName = nic.ProductName,
                      OscOnnectionID = nic.OSConnectionID,
                      NicaDapterTypeID = nic.NICAdapterTypeID,
                      IsPhysical = nic.IsPhysical,
                      MACAddress = nic.MacAddress,
                      DeviceNICAddress = nic.DeviceAddress ?? ""
                  }).ToList();
            }
        }

        /// <summary>
        /// Whole-table replace, like the drives. Here the input's ClientDeviceNicID is copied, so
        /// the caller's IDs become the stored keys. A null address is stored as an empty string.
        /// </summary>
        public void PutDeviceNicInfo(List<DeviceNICInfo> NICs, int deviceId)
        {
            using (var ctx = new BelnoniaDBContext())
            {
                var ClientDeviceNICs =
              NICs.Where(NIC => NIC.ClientDeviceID == deviceId).Select(
                  NIC =>
                  new ClientDeviceNIC()
                  {
                      ClientDeviceNICID = NIC.ClientDeviceNicID,
                      ClientDeviceID = NIC.ClientDeviceID,
                      ClientID = NIC.ClientID,
                      Name = NIC.Name,
                      Speed = NIC.Speed,
                      ProductName = NIC.ProductName,
                      OSConnectionID = NIC.OscOnnectionID,
                      NICAdapterTypeID = NIC.NicaDapterTypeID,
                      IsPhysical = NIC.IsPhysical,
                      MacAddress = NIC.MACAddress,
                      DeviceAddress = NIC.DeviceNICAddress ?? ""
                  });

                var oldEntries = ctx.ClientDeviceNIC;

                ctx.ClientDeviceNIC.RemoveRange(oldEntries);

                ctx.ClientDeviceNIC.AddRange(ClientDeviceNICs);

                ctx.SaveChanges();
            }
        }
        #endregion

        #region Device Services

        /// <summary>
        /// Guards reads and writes of _CacheServiceApps, the shared service list. The list's
        /// contents and the ProfilerSettings map are rebuilt outside this lock.
        /// </summary>
        private static object _CachedServiceAppsLock = new object();
        /// <summary>
        /// Null means not yet loaded. Once set, it holds whatever list GetDeviceServices loaded or
        /// PutDeviceServiceInfo stored last.
        /// </summary>
        private static List<DeviceServiceInfo> _CacheServiceApps = null;
        /// <summary>
        /// Returns the shared cached list once one exists, whatever deviceID is passed, so callers
        /// see the same list object. On the first call it loads every service row, stamps deviceID
        /// on each, publishes the list, and then rebuilds ProfilerSettings.CachedServiceApps from
        /// it.
        /// </summary>
        public List<DeviceServiceInfo> GetDeviceServices(int deviceID)
        {
            lock (_CachedServiceAppsLock)
            {
                if(_CacheServiceApps != null)
                {
                    return _CacheServiceApps;
                }
            }

            using (var ctx = new BelnoniaDBContext())
            {
                var ClientDeviceServices =
              ctx.ClientDeviceService.Select(
                  service => new DeviceServiceInfo()
                  {
                      ClientDeviceServiceID = service.ClientDeviceServiceID,
                      ClientDeviceID = deviceID,
                      Name = service.Name,
                      DisplayName = service.DisplayName,
                      PathName = service.PathName,
                      StartMode = service.StartMode,
                      StartName = service.StartName,
                      IsDisplayed = service.IsDisplayed,
                      State = service.State,
                      Z01_AppTypeID = service.AppTypeID,
                      Z03_AppMonitorProfiles  = service.AppMonitorProfiles,
                      Z04_EnvironmentSetting = service.EnvironmentSetting,
                      Z05_OverrideDisplayName = service.OverrideDisplayName,
                      Z02_DiscoveryStateID = (short?)service.DiscoveryStateID
                  }).ToList();

                // Two callers that both miss the cache can each load and publish. The one that
                // publishes last wins.
                lock (_CachedServiceAppsLock)
                {
                    _CacheServiceApps = ClientDeviceServices;
                }

                // This rebuild also loads the device application list through
                // GetDeviceApplicationInfo if that list is not cached yet.
                SetCachedServices();

                return _CacheServiceApps;
            }
        }

        /// <summary>
        /// Rebuilds the profiler's service map from _CacheServiceApps. Each service is linked to
        /// the first device application of type Service or Task whose ApplicationPKID equals the
        /// service's ID. It reads the field directly, so it needs the list to be non-null: every
        /// caller sets it first or checks it.
        /// </summary>
        private void SetCachedServices()
        {
            // Clearing first means services missing from the current list also disappear from the
            // map.
            ProfilerSettings.CachedServiceApps.Clear();
            foreach(var service in _CacheServiceApps)
            {
                var appInfo = ConvertToAppInfo(service);

                // GetDeviceApplicationInfo is called once per service. After its first load it
                // returns the cached application list, so later calls make no database trip.
                var deviceapps = this.GetDeviceApplicationInfo().Where(x => (x.ApplicationTypeID == (short)AgentConstants.AppType.Service || x.ApplicationTypeID == (short)AgentConstants.AppType.Task) && x.ApplicationPKID == service.ClientDeviceServiceID).ToList();

                if (deviceapps.Any())
                    appInfo.ClientDeviceApplicationID = deviceapps.First().ClientDeviceApplicationID;

                // Keys are lower-cased, so paths that differ only in case collide. TryAdd keeps
                // the first entry and drops later duplicates. A service with no PathName has no key.
                if (appInfo.PhysicalPath != null)
                    ProfilerSettings.CachedServiceApps.TryAdd(appInfo.PhysicalPath.ToLower(), appInfo);
            }
        }

        /// <summary>
        /// Builds the profiler's view of a service. PathName fills both ApplicationPath and
        /// PhysicalPath. The override display name wins whenever it is non-null, even when it is
        /// empty.
        /// </summary>
        public static DeviceAppInfo ConvertToAppInfo(DeviceServiceInfo service)
        {
            return new DeviceAppInfo()
            {
                ApplicationPath = service.PathName,
                PhysicalPath = service.PathName,
                Z01_DisplayName = service.Z05_OverrideDisplayName != null ? service.Z05_OverrideDisplayName : service.DisplayName,
                Z02_DiscoveryStateID = service.Z02_DiscoveryStateID,
                EnvironmentSetting = service.Z04_EnvironmentSetting,
                ClientDeviceServiceID = service.ClientDeviceServiceID
            };
        }

        /// <summary>
        /// The order matters: the shared list and the profiler map are updated before the database
        /// write. If the save fails, memory still reflects the new list. The cache keeps every
        /// service passed in, but only those whose ClientDeviceID equals deviceId reach the table.
        /// </summary>
        public void PutDeviceServiceInfo(List<DeviceServiceInfo> Services, int deviceId)
        {
            lock (_CachedServiceAppsLock)
            {
                _CacheServiceApps = Services;
            }

            SetCachedServices();

            // Only entity validation errors are caught and logged. Any other database exception
            // reaches the caller after the in-memory state has already changed.
            try
            {
                using (var ctx = new BelnoniaDBContext())
                {
                    var ClientDeviceServices =
                  Services.Where(service => service.ClientDeviceID == deviceId).Select(
                      service =>
                      new ClientDeviceService()
                      {
                          ClientDeviceServiceID = service.ClientDeviceServiceID,
                          Name = service.Name,
                          DisplayName = service.DisplayName,
                          Description = service.Description,
                          PathName = service.PathName,
                          StartMode = service.StartMode,
                          StartName = service.StartName,
                          IsDisplayed = service.IsDisplayed,
                          State = service.State,
                          AppTypeID = service.Z01_AppTypeID,
                          AppMonitorProfiles = service.Z03_AppMonitorProfiles,
                          EnvironmentSetting = service.Z04_EnvironmentSetting,
                          OverrideDisplayName = service.Z05_OverrideDisplayName,
                          DiscoveryStateID = service.Z02_DiscoveryStateID != null ? (int?)service.Z02_DiscoveryStateID.Value : null
                      });

                    var oldEntries = ctx.ClientDeviceService;

                    // Deletes every stored service row, for any device, before the inserts in the
                    // same SaveChanges.
                    ctx.ClientDeviceService.RemoveRange(oldEntries);

                    ctx.ClientDeviceService.AddRange(ClientDeviceServices);

                    ctx.SaveChanges();
                }
            }catch(System.Data.Entity.Validation.DbEntityValidationException ex) {
                log.Error(ex);
            }
        }
        #endregion

        #region Device Tasks
        /// <summary>
        /// ToList runs before the projection, so the unsigned and date conversions below run in
        /// memory rather than being translated to SQL. deviceId is stamped on each result.
        /// </summary>
        public List<DeviceTaskInfo> GetDeviceTasks(int deviceId)
        {
            // SqlDateTime.MinValue is 1753-01-01, the earliest value the SQL datetime type
            // accepts. Null run times come back as this date, not DateTime.MinValue.
            DateTime zero = SqlDateTime.MinValue.Value;
            using (var ctx = new BelnoniaDBContext())
            {
                return
                    ctx.ClientDeviceTask.ToList().Select(
                        task => new DeviceTaskInfo()
                        {
                            ClientDeviceTaskID = task.ClientDeviceTaskID,
                            ClientDeviceID = deviceId,
                            Name =  task.Name,
                            State = task.State,
                            LastRun = task.LastRun ?? zero,
                            NextRun = task.NextRun ?? zero,
                            LastTaskResult = task.LastTaskResult,
                            CreatorProcessID = task.CreatorProcessID != null ? (uint?)task.CreatorProcessID.Value : null,
                            Path = task.path,
                            TaskIdentity = task.TaskIdentity,
                            AppTypeID = task.AppTypeID,
                            EnvironmentSetting = task.EnvironmentSetting,
                            OverrideDisplayName = task.OverrideDisplayName,
                            AppMonitorProfiles = task.AppMonitorProfiles
                        }).ToList();
            }
        }

        /// <summary>
        /// Whole-table replace of scheduled tasks. Any exception, including one thrown while
        /// building an entity, is logged and swallowed, and the table keeps its old rows, because
        /// the delete and insert share one SaveChanges.
        /// </summary>
        public void PutDeviceTaskInfo(List<DeviceTaskInfo> tasks, int deviceId)
        {
            try
            {
                using (var ctx = new BelnoniaDBContext())
                {
                    var ClientDeviceTasks =
                     tasks.Where(task => task.ClientDeviceID == deviceId).Select(
                         task =>
                         new ClientDeviceTask
                         {
                             ClientDeviceTaskID = task.ClientDeviceTaskID,
                             Name = task.Name.Length > 100 ? task.Name.Substring(0, 100) : task.Name,
                             State = task.State,
                             LastRun = DateTime.MinValue == task.LastRun ? SqlDateTime.MinValue.Value : task.LastRun,
                             NextRun = DateTime.MinValue == task.NextRun ? SqlDateTime.MinValue.Value : task.NextRun,
                             LastTaskResult = task.LastTaskResult,
                             CreatorProcessID = task.CreatorProcessID != null ? (int?)task.CreatorProcessID : null,
                             path = task.Path,
                             TaskIdentity = task.TaskIdentity,
                             AppTypeID = task.AppTypeID,
                             OverrideDisplayName = task.OverrideDisplayName,
                             EnvironmentSetting = task.EnvironmentSetting,
                             AppMonitorProfiles = task.AppMonitorProfiles
                         });

                    var oldEntries = ctx.ClientDeviceTask;

                    ctx.ClientDeviceTask.RemoveRange(oldEntries);

                    ctx.ClientDeviceTask.AddRange(ClientDeviceTasks);

                    ctx.SaveChanges();
                }
            }
            catch(Exception ex)
            {
                log.Error(ex);
            }
        }
        #endregion

        #region Device Applications
        /// <summary>
        /// Stores the caller's list object itself as the shared cache, then replaces the
        /// application table. In the same SaveChanges it deletes config files and log locations
        /// whose application ID is no longer in the list. Afterwards it rebuilds whichever profiler
        /// maps are already loaded, so service and web app links point at the new application IDs.
        /// There is no catch, so a failed save leaves the cache updated.
        /// </summary>
        public void PutDeviceApplicationInfo(List<ClientDeviceApplication> applications)
        {
            lock (_CachedDeviceAppsLock)
            {
                _CachedDeviceApps = applications;
            }

            using (var ctx = new BelnoniaDBContext())
            {
                var oldEntries = ctx.ClientDeviceApplication;
                ctx.ClientDeviceApplication.RemoveRange(oldEntries);
                ctx.ClientDeviceApplication.AddRange(applications);
                // The cleanup below compares against the IDs on the input objects, so orphans are
                // judged by the new list, not by keys the store might assign.
                var appIds = applications.Select(a => a.ClientDeviceApplicationID).ToList();

               // Both child tables are loaded whole and filtered in memory, because the Contains
               // check runs against the local appIds list.
               var toRemove = ctx.ClientDeviceApplicationConfigFile.ToList()
                    .Where(cfg => !appIds.Contains(cfg.ClientDeviceApplicationID));
                ctx.ClientDeviceApplicationConfigFile.RemoveRange(toRemove);

                var toRemoveAppLog = ctx.ClientDeviceApplicationLogLocation.ToList()
                    .Where(log => !appIds.Contains(log.ClientDeviceApplicationID));
                ctx.ClientDeviceApplicationLogLocation.RemoveRange(toRemoveAppLog);

                ctx.SaveChanges();
            }

            // A list never loaded or stored yet has no map to rebuild; its first load builds it.
            if (_CacheServiceApps != null) SetCachedServices();
            if (_CachedWebApps != null) SetCachedWebApps();
        }

        /// <summary>
        /// Guards the shared application list. Only GetDeviceApplicationInfo and
        /// PutDeviceApplicationInfo write it.
        /// </summary>
        private static object _CachedDeviceAppsLock = new object();
        /// <summary>
        /// Null until the first load or store. After that it is the list used to link services and
        /// web apps to application IDs.
        /// </summary>
        private static List<ClientDeviceApplication> _CachedDeviceApps = null;

        /// <summary>
        /// Returns the cached application list once it exists, and otherwise loads the whole table
        /// and caches it. The cached list is returned by reference, so every caller shares the same
        /// entity objects.
        /// </summary>
        public List<ClientDeviceApplication> GetDeviceApplicationInfo()
        {
            lock (_CachedDeviceAppsLock)
            {
                if (_CachedDeviceApps != null)
                {
                    return _CachedDeviceApps;
                }
            }

            using (var ctx = new BelnoniaDBContext())
            {
                var list = ctx.ClientDeviceApplication.ToList();

                lock (_CachedDeviceAppsLock)
                {
                    _CachedDeviceApps = list;
                }

                return list;
            }
        }

        /// <summary>
        /// Searches the cached list, loading it first if needed. Returns null when no application
        /// has that ID.
        /// </summary>
        public ClientDeviceApplication GetDeviceApplicationInfo(int applicationId)
        {
            return GetDeviceApplicationInfo().FirstOrDefault(a => a.ClientDeviceApplicationID == applicationId);
        }
        #endregion

        /// <summary>
        /// Replaces the log locations of one application only. The new entries are added as given;
        /// their ClientDeviceApplicationID is not checked against the argument.
        /// </summary>
        public void PutDeviceApplicationLogLocationInfo(int clientDeviceApplicationId, List<ClientDeviceApplicationLogLocation> ApplicationLogLocations)
        {
            using (var ctx = new BelnoniaDBContext())
            {
                var oldEntries = ctx.ClientDeviceApplicationLogLocation.Where(l => l.ClientDeviceApplicationID == clientDeviceApplicationId);
                ctx.ClientDeviceApplicationLogLocation.RemoveRange(oldEntries);
                ctx.ClientDeviceApplicationLogLocation.AddRange(ApplicationLogLocations);
                ctx.SaveChanges();
            }
        }

        /// <summary>
        /// Reads fresh from the database on every call. Log locations are not cached.
        /// </summary>
        public List<ClientDeviceApplicationLogLocation> GetDeviceApplicationLogLocations(int clientDeviceApplicationId)
        {
            using (var ctx = new BelnoniaDBContext())
            {
                return ctx.ClientDeviceApplicationLogLocation.Where(l => l.ClientDeviceApplicationID == clientDeviceApplicationId).ToList();
            }
        }


        /// <summary>
        /// Static and cached like the other lists. On the first load it copies every row into the
        /// core model type, caches the copies, and publishes them to
        /// ProfilerSettings.TransactionSettings. Later calls return the cached list without
        /// touching the database or ProfilerSettings, which PutTransactionSettings keeps in step.
        /// </summary>
        public static List<PrileRix.Core.Models.TransactionSetting> GetTransactionSettings() {
            lock (_CachedTransactionSettingsLock)
            {
                if (_CachedTransactionSettings != null)
                {
                    return _CachedTransactionSettings;
                }
            }
            using (var ctx = new BelnoniaDBContext())
            {
                var records = ctx.TransactionSetting.Select(x =>  new PrileRix.Core.Models.TransactionSetting() {
                    ApdexTarget = x.ApdexTarget,
                    AppEnv_ResourceGroupID = x.AppEnv_ResourceGroupID,
                    AppName_ResourceGroupID = x.AppName_ResourceGroupID,
                    DoNotCollectErrors = x.DoNotCollectErrors,
                    DoNotTrack = x.DoNotTrack,
                    ExcludeFromAppTotals = x.ExcludeFromAppTotals,
                    TransactionSettingID = x.TransactionSettingID,
                    UrlKey = x.UrlKey
                }).ToList();
                lock (_CachedTransactionSettingsLock)
                {
                    _CachedTransactionSettings = records;
                }
                // Publishes the cached field, which may differ from records if another caller
                // stored settings in the meantime.
                ProfilerSettings.TransactionSettings = _CachedTransactionSettings;
                return records;
            }
        }
        
        #region Web Applications
        /// <summary>
        /// Guards reads and writes of _CachedWebApps.
        /// </summary>
        private static object _CachedWebAppsLock = new object();
        /// <summary>
        /// Shared web app list. Its objects are mutated in place when ClientDeviceApplicationID
        /// links are refreshed.
        /// </summary>
        private static List<AgentDataContracts.DeviceWebAppInfo> _CachedWebApps = null;
        /// <summary>
        /// Null until loaded or stored. Once set, it is handed out as-is and assigned to
        /// ProfilerSettings.TransactionSettings.
        /// </summary>
        private static List<PrileRix.Core.Models.TransactionSetting> _CachedTransactionSettings = null;
        private static object _CachedTransactionSettingsLock = new object();


        /// <summary>
        /// Same caching pattern as GetDeviceServices: a cached list is returned whatever
        /// clientDeviceID is passed. On a miss, every row is loaded, stamped with clientDeviceID,
        /// cached, and the profiler map is rebuilt.
        /// </summary>
        public List<DeviceWebAppInfo> GetDeviceWebApps(int clientDeviceID)
        {
            lock (_CachedWebAppsLock)
            {
                if (_CachedWebApps != null)
                {
                    return _CachedWebApps;
                }
            }

            using (var ctx = new BelnoniaDBContext())
            {
                var ClientDeviceWebApps =
                  ctx.ClientDeviceWebApp.Select(
                      app => new DeviceWebAppInfo()
                      {
                          ClientDeviceWebAppID = app.ClientDeviceWebAppID,
                          ClientDeviceID = clientDeviceID,
                          SiteName = app.SiteName,
                          AppPoolName = app.AppPoolName,
                          ApplicationPath = app.ApplicationPath,
                          PhysicalPath = app.PhysicalPath,
                          AppUrl = app.ApplicationUrl,
                          Z03_SiteID = app.SiteID,
                          Z04_AppID = app.AppID,
                          Z05_LogLevel = app.LogLevel,
                          Z06_LogSettings = app.LogSettings,
                          Z07_OtherSettingsJson = app.OtherSettingsJson,
                          Z08_AppTypeID = app.AppTypeID,
                          AppMonitorProfiles = app.AppMonitorProfiles,
                          EnvironmentSetting = app.EnvironmentSetting,
                          Z01_DisplayName = app.DisplayName,
                          Z02_DiscoveryStateID = (short?)app.DiscoveryStateID,
                          ApdexTarget = app.ApdexTarget,
                          AppName_ResourceGroupID = app.AppName_ResourceGroupID,
                          AppEnv_ResourceGroupID = app.AppEnv_ResourceGroupID,
                          CollectFullSQLQuery = app.CollectFullSQLQuery,
                          ReportSqlQueryOption = app.ReportSqlQueryOption
                      }).ToList();

                lock (_CachedWebAppsLock)
                {
                    _CachedWebApps = ClientDeviceWebApps;
                }

                SetCachedWebApps();

                return _CachedWebApps;
            }
        }

        /// <summary>
        /// First links each cached web app to the first device application of type IIS or
        /// IISExpress whose ApplicationPKID equals the web app's ID. Then it rebuilds the profiler
        /// map. The links are written onto the shared objects, so GetDeviceWebApps callers see them
        /// too.
        /// </summary>
        private void SetCachedWebApps()
        {
            foreach(var webApp in _CachedWebApps)
            {
                var deviceapps = this.GetDeviceApplicationInfo().Where(x => (x.ApplicationTypeID == (short)AgentConstants.AppType.IIS || x.ApplicationTypeID == (short)AgentConstants.AppType.IISExpress) && x.ApplicationPKID == webApp.ClientDeviceWebAppID).ToList();

                if(deviceapps.Any())
                    webApp.ClientDeviceApplicationID = deviceapps.First().ClientDeviceApplicationID;
            }

            ProfilerSettings.CachedWebApps.Clear();

            // Only web apps with a positive ID enter the map. The key is AppID, a hyphen, then
            // SiteID, so AppID "3" on SiteID "1" gives "3-1". A null part concatenates as empty,
            // giving for example "-1". TryAdd keeps the first web app for a repeated key.
            _CachedWebApps.Where(x => x.ClientDeviceWebAppID > 0).ToList().ForEach(x =>
            {
                ProfilerSettings.CachedWebApps.TryAdd(x.Z04_AppID + "-" + x.Z03_SiteID, ConvertToAppInfo(x));
            });
        }

        /// <summary>
        /// Copies the web app fields one for one into the profiler's app view, including the
        /// ClientDeviceApplicationID that SetCachedWebApps just linked.
        /// </summary>
        public static DeviceAppInfo ConvertToAppInfo(DeviceWebAppInfo webApp)
        {
            return new DeviceAppInfo()
            {
                AppVersion = webApp.AppVersion,
                Z07_OtherSettingsJson = webApp.Z07_OtherSettingsJson,
                AppPoolName = webApp.AppPoolName,
                ApdexTarget = webApp.ApdexTarget,
                AppEnv_ResourceGroupID = webApp.AppEnv_ResourceGroupID,
                AppInsightsKey = webApp.AppInsightsKey,
                AppMonitorProfiles = webApp.AppMonitorProfiles,
                AppName_ResourceGroupID = webApp.AppName_ResourceGroupID,
                AppUrl = webApp.AppUrl,
                ApplicationPath = webApp.ApplicationPath,
                ApplicationServerConnectionId =webApp.ApplicationServerConnectionId,
                ClientDeviceApplicationID = webApp.ClientDeviceApplicationID,
                ClientDeviceID = webApp.ClientDeviceID,
                ClientDeviceWebAppID = webApp.ClientDeviceWebAppID,
                ClientEnvironmentID = webApp.ClientEnvironmentID,
                ClientID = webApp.ClientID,
                CurrentPIDs = webApp.CurrentPIDs,
                EnvironmentSetting = webApp.EnvironmentSetting,
                PhysicalPath = webApp.PhysicalPath,
                SiteName = webApp.SiteName,
                Z01_DisplayName = webApp.Z01_DisplayName,
                Z02_DiscoveryStateID = webApp.Z02_DiscoveryStateID,
                Z03_SiteID = webApp.Z03_SiteID,
                Z04_AppID = webApp.Z04_AppID,
                Z05_LogLevel = webApp.Z05_LogLevel,
                Z06_LogSettings = webApp.Z06_LogSettings,
                Z08_AppTypeID = webApp.Z08_AppTypeID,
                ReportSqlQueryOption = webApp.ReportSqlQueryOption,
                CollectFullSQLQuery = webApp.CollectFullSQLQuery
            };
        }

        #endregion

        /// <summary>
        /// Reads all log collector rows fresh on each call. There is no cache.
        /// </summary>
        public List<ClientDeviceLogCollector> GetLogCollectors()
        {
            using (var ctx = new BelnoniaDBContext())
            {                
                return ctx.ClientDeviceLogCollector.ToList();
            }
        }

        /// <summary>
        /// Replaces the stored settings with the entity objects passed in, then caches separate
        /// copies in the core model type and publishes them to ProfilerSettings. An exception in
        /// the save skips the cache update, so memory keeps the previous settings.
        /// </summary>
        public static void PutTransactionSettings(List<TransactionSetting> records)
        {
            using (var ctx = new BelnoniaDBContext())
            {
                var oldEntries = ctx.TransactionSetting.ToList();
                ctx.TransactionSetting.RemoveRange(oldEntries);
                ctx.TransactionSetting.AddRange(records);
                ctx.SaveChanges();
            }
            lock (_CachedTransactionSettingsLock)
            {
                _CachedTransactionSettings = records.Select(x => new PrileRix.Core.Models.TransactionSetting()
                {
                    ApdexTarget = x.ApdexTarget,
                    AppEnv_ResourceGroupID = x.AppEnv_ResourceGroupID,
                    AppName_ResourceGroupID = x.AppName_ResourceGroupID,
                    DoNotCollectErrors = x.DoNotCollectErrors,
                    DoNotTrack = x.DoNotTrack,
                    ExcludeFromAppTotals = x.ExcludeFromAppTotals,
                    TransactionSettingID = x.TransactionSettingID,
                    UrlKey = x.UrlKey
                }).ToList();
            }
            ProfilerSettings.TransactionSettings = _CachedTransactionSettings;
        }

        /// <summary>
        /// Syncs stored log collectors to records by ID and reports whether anything changed. For
        /// example, with stored IDs {1,2} and records {2 with new config, 3}, row 1 is removed, row
        /// 2 gets the new configuration, 3 is added, and the method returns true. Identical input
        /// returns false and skips SaveChanges.
        /// </summary>
        public bool PutLogCollectors(List<ClientDeviceLogCollector> records)
        {
            var cachedids = records.Select(x => x.ClientDeviceLogCollectorID).ToList();
            bool changed = false;
            using (var ctx = new BelnoniaDBContext())
            {
                var oldEntries = ctx.ClientDeviceLogCollector.ToList();
                List<ClientDeviceLogCollector> oldEntriesToRemove = new List<ClientDeviceLogCollector>();
                foreach (var item in oldEntries)
                {
                    // The old-rows pass collects deletions and updates only Configuration. A
                    // stored row keeps its LogCollectorTypeID even if the record differs.
                    if(!cachedids.Contains(item.ClientDeviceLogCollectorID))
                    {
                        //remove old no longer configured options
                        oldEntriesToRemove.Add(item);
                    }
                    else
                    {
                        //existing need to update config
                        var newconfig = records.First(x => x.ClientDeviceLogCollectorID == item.ClientDeviceLogCollectorID).Configuration;
                        if(item.Configuration != newconfig)
                        {
                            item.Configuration = newconfig;
                            changed = true;
                        }

                    }
                }

                // Copies the incoming records into new entities rather than attaching the caller's
                // objects to this context.
                foreach(var item in records)
                {
                    if(!oldEntries.Any(x => x.ClientDeviceLogCollectorID == item.ClientDeviceLogCollectorID))
                    {
                        //add new options
                        var newitem = new ClientDeviceLogCollector();
                        newitem.ClientDeviceLogCollectorID = item.ClientDeviceLogCollectorID;
                        newitem.Configuration = item.Configuration;
                        newitem.LogCollectorTypeID = item.LogCollectorTypeID;
                        ctx.ClientDeviceLogCollector.Add(newitem);
                        changed = true;
                    }
                }


                foreach (var item in oldEntriesToRemove)
                {
                    ctx.ClientDeviceLogCollector.Remove(item);
                    changed = true;
                }

                if(changed) {
                    ctx.SaveChanges();
                }
            }
            return changed;
        }

        /// <summary>
        /// The order matters: it stores the full list as the shared cache, links and rebuilds the
        /// profiler map with the same steps as SetCachedWebApps, and only then writes to the
        /// database. The debug count covers the whole list, but only web apps whose ClientDeviceID
        /// equals deviceId are stored. There is no catch, so a failed save leaves memory already
        /// updated.
        /// </summary>
        public void PutDeviceWebAppInfo(List<DeviceWebAppInfo> WebApps, int deviceId)
        {
            lock (_CachedWebAppsLock)
            {
                _CachedWebApps = WebApps;
            }

            foreach (var webApp in _CachedWebApps)
            {
                var deviceapps = this.GetDeviceApplicationInfo().Where(x => (x.ApplicationTypeID == (short)AgentConstants.AppType.IIS || x.ApplicationTypeID == (short)AgentConstants.AppType.IISExpress) && x.ApplicationPKID == webApp.ClientDeviceWebAppID).ToList();

                if (deviceapps.Any())
                    webApp.ClientDeviceApplicationID = deviceapps.First().ClientDeviceApplicationID;
            }

            ProfilerSettings.CachedWebApps.Clear();

            _CachedWebApps.Where(x => x.ClientDeviceWebAppID > 0).ToList().ForEach(x =>
            {
                ProfilerSettings.CachedWebApps.TryAdd(x.Z04_AppID + "-" + x.Z03_SiteID, ConvertToAppInfo(x));
            });

            log.Debug("Saving PutDeviceWebAppInfo " + WebApps.Count.ToString() + " records");

            using (var ctx = new BelnoniaDBContext())
            {
                var ClientDeviceWebApps =
                  WebApps.Where(app => app.ClientDeviceID == deviceId)
                  .Select(
                      app =>
                      new ClientDeviceWebApp()
                      {
                          ClientDeviceWebAppID = app.ClientDeviceWebAppID,
                          SiteName = app.SiteName,
                          AppPoolName = app.AppPoolName,
                          ApplicationPath = app.ApplicationPath,
                          PhysicalPath = app.PhysicalPath,
                          ApplicationUrl = app.AppUrl,
                          SiteID = app.Z03_SiteID != null ? app.Z03_SiteID : "",
                          AppID = app.Z04_AppID != null ? app.Z04_AppID : "",
                          LogLevel = app.Z05_LogLevel != null ? app.Z05_LogLevel : 0,
                          LogSettings = app.Z06_LogSettings != null ? app.Z06_LogSettings : "",
                          OtherSettingsJson = app.Z07_OtherSettingsJson != null ? app.Z07_OtherSettingsJson : "",
                          AppTypeID = app.Z08_AppTypeID,
                          AppMonitorProfiles  = app.AppMonitorProfiles,
                          EnvironmentSetting = app.EnvironmentSetting,
                          DiscoveryStateID = app.Z02_DiscoveryStateID != null ? (int?)app.Z02_DiscoveryStateID.Value : null,
                          DisplayName = app.Z01_DisplayName,
                          ApdexTarget = app.ApdexTarget,
                          AppEnv_ResourceGroupID = app.AppEnv_ResourceGroupID,
                          AppName_ResourceGroupID = app.AppName_ResourceGroupID,
                          CollectFullSQLQuery = app.CollectFullSQLQuery,
                          ReportSqlQueryOption = app.ReportSqlQueryOption
                      });

                var oldEntries = ctx.ClientDeviceWebApp;

                // Deletes every stored web app row, for any device, before the inserts in the same
                // SaveChanges.
                ctx.ClientDeviceWebApp.RemoveRange(oldEntries);

                ctx.ClientDeviceWebApp.AddRange(ClientDeviceWebApps);

                ctx.SaveChanges();
            }

        }


        #endregion

        #region Device Web App Pool

        /// <summary>
        /// Materialises the rows first, then converts in memory. Null worker-process and web-app
        /// counts come back as 0, not null, and deviceId is stamped on each result.
        /// </summary>
        public List<DeviceWebAppPoolInfo> GetDeviceWebAppPools(int deviceId)
        {
            using (var ctx = new BelnoniaDBContext())
            {
                return
              ctx.ClientDeviceWebAppPool.ToList().Select(
                  WebAppPool => new DeviceWebAppPoolInfo()
                  {
                      ClientDeviceWebAppPoolID = WebAppPool.ClientDeviceWebAppPoolID,
                      ClientDeviceID = deviceId,
                      AppPoolName = WebAppPool.AppPoolName,
                      WorkerProcesses = (uint?)(WebAppPool.WorkerProcesses != null ? WebAppPool.WorkerProcesses.Value : 0),
                      FrameworkVersion = WebAppPool.FrameworkVersion,
                      IdentityAccount = WebAppPool.IdentityAccount,
                      WebAppCount = (uint?)(WebAppPool.WebAppCount != null ? WebAppPool.WebAppCount.Value : 0),
                      Status = WebAppPool.Status
                  }).ToList();
            }
        }

        /// <summary>
        /// Whole-table replace of app pools. Unsigned counts are narrowed to short, so values above
        /// 32767 wrap under the default unchecked conversion, while nulls stay null.
        /// </summary>
        public void PutDeviceWebAppPoolInfo(List<DeviceWebAppPoolInfo> appPools, int deviceId)
        {
            using (var ctx = new BelnoniaDBContext())
            {
                var ClientDeviceWebAppPools =
              appPools.Where(pool => pool.ClientDeviceID == deviceId).Select(
                  pool =>
                  new ClientDeviceWebAppPool()
                  {
                      ClientDeviceWebAppPoolID = pool.ClientDeviceWebAppPoolID,
                      AppPoolName = pool.AppPoolName,
                      WorkerProcesses = pool.WorkerProcesses != null ? (short?)pool.WorkerProcesses : null,
                      FrameworkVersion = pool.FrameworkVersion,
                      IdentityAccount = pool.IdentityAccount,
                      WebAppCount = pool.WebAppCount != null ? (short?)pool.WebAppCount : null,
                      Status = pool.Status
                  });

                var oldEntries = ctx.ClientDeviceWebAppPool;

                ctx.ClientDeviceWebAppPool.RemoveRange(oldEntries);

                ctx.ClientDeviceWebAppPool.AddRange(ClientDeviceWebAppPools);

                ctx.SaveChanges();
            }
        }
        #endregion

        #region Device Processes
        /// <summary>
        /// Unlike most Put methods here, this replaces only rows belonging to deviceId. Other
        /// devices' processes stay in the table.
        /// </summary>
        public void PutDeviceProcessInfo(List<DeviceProcessInfo> Processes, int deviceId)
        {
            using (var ctx = new BelnoniaDBContext())
            {
                var ClientDeviceProcesses = Processes.Where(Process => Process.ClientDeviceID == deviceId).Select(
                      Process =>
                      new ClientDeviceProcess()
                      {
                          ClientDeviceProcessID = Process.ClientDeviceProcessID,
                          ClientDeviceID = Process.ClientDeviceID,
                          ClientID = Process.ClientID,
                          Name = Process.Name,
                          MemMB = Process.MemMB,
                          CPU = Process.CPU,
                      });

                var oldEntries = ctx.ClientDeviceProcess.Where(d => d.ClientDeviceID == deviceId);

                ctx.ClientDeviceProcess.RemoveRange(oldEntries);

                ctx.ClientDeviceProcess.AddRange(ClientDeviceProcesses);

                ctx.SaveChanges();
            }
        }

        /// <summary>
        /// Filtered by deviceId in the query. The ID is cast to int and memory and CPU to decimal
        /// inside the projection.
        /// </summary>
        public List<DeviceProcessInfo> GetDeviceProcesses(int deviceId)
        {
            using (var ctx = new BelnoniaDBContext())
            {
                return
              ctx.ClientDeviceProcess.Where(
                  Process => Process.ClientDeviceID == deviceId).Select(
                  Process =>
                  new DeviceProcessInfo()
                  {
                      ClientDeviceProcessID = Process.ClientDeviceProcessID,
                      ClientDeviceID = (int)Process.ClientDeviceID,
                      Name = Process.Name,
                      MemMB = (decimal)Process.MemMB,
                      CPU = (decimal)Process.CPU,
                  }).ToList();
            }
        }
        #endregion

        #region Device Websites Info
        /// <summary>
        /// Replaces only this device's website rows. It adds fresh copies, so the caller's objects
        /// are not attached to the context.
        /// </summary>
        public void PutDeviceWebsiteInfo(List<ClientDeviceWebsite> Websites, int deviceId)
        {
            using (var ctx = new BelnoniaDBContext())
            {
                var ClientDeviceWebsites = Websites.Where(Website => Website.ClientDeviceID == deviceId).Select(
                      Website =>
                      new ClientDeviceWebsite()
                      {
                          ClientDeviceWebsiteID = Website.ClientDeviceWebsiteID,
                          ClientDeviceID = Website.ClientDeviceID,
                          SiteName = Website.SiteName,
                          LogFileLocation = Website.LogFileLocation,
                      });

                var oldEntries = ctx.ClientDeviceWebsite.Where(d => d.ClientDeviceID == deviceId);

                ctx.ClientDeviceWebsite.RemoveRange(oldEntries);

                ctx.ClientDeviceWebsite.AddRange(ClientDeviceWebsites);

                ctx.SaveChanges();
            }
        }

        public List<ClientDeviceWebsite> GetDeviceWebsites(int deviceId)
        {
            using (var ctx = new BelnoniaDBContext())
            {
                // AsEnumerable moves the projection into memory, because Entity Framework does not
                // construct a mapped entity type inside a query. The results are plain copies that
                // no context tracks.
                return ctx.ClientDeviceWebsite.Where(Website => Website.ClientDeviceID == deviceId).AsEnumerable().Select(
                  Website =>
                  new ClientDeviceWebsite()
                  {
                      ClientDeviceWebsiteID = Website.ClientDeviceWebsiteID,
                      ClientDeviceID = Website.ClientDeviceID,
                      SiteName = Website.SiteName,
                      LogFileLocation = Website.LogFileLocation,
                  }).ToList();
            }
        }
        #endregion

        #region Device Application Config Files

        /// <summary>
        /// Replaces the config files of one application only. The new entries are added as given,
        /// without checking that their application ID matches the argument.
        /// </summary>
        public void PutDeviceApplicationConfigFile(int clientDeviceApplicationId, List<ClientDeviceApplicationConfigFile> configFiles)
        {
            using (var ctx = new BelnoniaDBContext())
            {
                var oldEntries = ctx.ClientDeviceApplicationConfigFile.Where(cfg => cfg.ClientDeviceApplicationID == clientDeviceApplicationId);
                ctx.ClientDeviceApplicationConfigFile.RemoveRange(oldEntries);
                ctx.ClientDeviceApplicationConfigFile.AddRange(configFiles);
                ctx.SaveChanges();
            }
        }

        /// <summary>
        /// Reads fresh from the database on each call, filtered to the one application.
        /// </summary>
        public List<ClientDeviceApplicationConfigFile> GetDeviceApplicationConfigFiles(int clientDeviceApplicationId)
        {
            using (var ctx = new BelnoniaDBContext())
            {
                return ctx.ClientDeviceApplicationConfigFile.Where(cfg => cfg.ClientDeviceApplicationID == clientDeviceApplicationId).ToList();
            }
        }

        #endregion
    }
}
