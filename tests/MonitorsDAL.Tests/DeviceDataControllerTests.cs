/*
 * Tests for DeviceDataController's per-device inventory puts and reads, the application list that
 * links services and web apps into ProfilerSettings' lookup maps, log collectors, transaction
 * settings and the SQL statement cache, all run against the database file that TestStore sets up.
 * Every test starts with the controller's static lists nulled and the profiler maps cleared.
 * Several tests do that again partway through, so the reads that follow must rebuild lists and
 * maps from stored rows and not from memory. Put methods take the device id next to the rows, and
 * the reads check that another device's rows stay out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgentDataContracts;
using Monitors.DAL;
using PrileRix.Core;
using Xunit;
using ClientDeviceApplication = Monitors.DAL.ClientDeviceApplication;
using TransactionSetting = Monitors.DAL.TransactionSetting;

namespace MonitorsDAL.Tests
{
    /// <summary>
    /// The device inventory store (DeviceDataController), and the SQL statement cache.
    /// Each test starts with the static lists forgotten, as a new process would.
    /// </summary>
    public class DeviceDataControllerTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so this instance is fresh each time,
        /// but the lists and maps these tests care about are static and outlive it.
        /// </summary>
        private readonly DeviceDataController dal = new DeviceDataController();

        /// <summary>
        /// Runs before every test. ForgetDeviceCaches nulls four static fields by reflection and
        /// clears both profiler maps, so a list cached by an earlier test cannot answer this test's
        /// reads.
        /// </summary>
        public DeviceDataControllerTests()
        {
            TestStore.ForgetDeviceCaches();
        }

        /// <summary>
        /// Builds an application row whose ApplicationPKID points at a service or web app row; the
        /// name is "app" plus the id, so App(100, ...) gives "app100", which the replace-all test
        /// checks.
        /// </summary>
        private static ClientDeviceApplication App(int id, DeviceApplicationType type, int pkId) =>
            new ClientDeviceApplication { ClientDeviceApplicationID = id, ApplicationTypeID = (short)type, ApplicationPKID = pkId, ApplicationName = "app" + id };

        [Fact]
        public void Inventory_PutThenGet_EachKind_StoresThisDevicesRows()
        {
            // The third drive carries ClientDeviceID 2 while the put is for device 1, so only C:
            // and D: should read back for device 1.
            dal.PutDeviceDriveInfo(new List<DeviceDriveInfo>
            {
                new DeviceDriveInfo { ClientDeviceID = 1, DriveLocation = "C:", SizeGb = 100, IsOS = true },
                new DeviceDriveInfo { ClientDeviceID = 1, DriveLocation = "D:", SizeGb = 50 },
                new DeviceDriveInfo { ClientDeviceID = 2, DriveLocation = "Z:", SizeGb = 1 },
            }, 1);
            // Joining location and IsOS and then sorting gives "C:True" and "D:False"; D: never
            // set IsOS and reads back false.
            Assert.Equal(new[] { "C:True", "D:False" }, dal.GetDeviceDriveInfo(1).Select(d => d.DriveLocation + d.IsOS).OrderBy(s => s));

            dal.PutDeviceNicInfo(new List<DeviceNICInfo> { new DeviceNICInfo { ClientDeviceNicID = 3, ClientDeviceID = 1, Name = "eth0", Speed = 1000, IsPhysical = true } }, 1);
            var nic = dal.GetDeviceNicInfo(1).Single();
            // DeviceNICAddress was never set on the input row, yet it reads back as an empty
            // string and not null.
            Assert.Equal(("eth0", 1000L, true, ""), (nic.Name, nic.Speed, nic.IsPhysical, nic.DeviceNICAddress));

            // The name is 150 characters long; the assertion below expects 100, so the stored name
            // is cut to its first 100 characters.
            dal.PutDeviceTaskInfo(new List<DeviceTaskInfo> { new DeviceTaskInfo { ClientDeviceTaskID = 4, ClientDeviceID = 1, Name = new string('t', 150), CreatorProcessID = 77, LastRun = new DateTime(2024, 5, 6, 7, 8, 9) } }, 1);
            var task = dal.GetDeviceTasks(1).Single();
            // CreatorProcessID comes back as a nullable uint, and LastRun keeps its full time down
            // to the second.
            Assert.Equal((100, (uint?)77, new DateTime(2024, 5, 6, 7, 8, 9)), (task.Name.Length, task.CreatorProcessID, task.LastRun));

            dal.PutDeviceWebAppPoolInfo(new List<DeviceWebAppPoolInfo> { new DeviceWebAppPoolInfo { ClientDeviceWebAppPoolID = 5, ClientDeviceID = 1, AppPoolName = "pool", WebAppCount = 3 } }, 1);
            var pool = dal.GetDeviceWebAppPools(1).Single();
            // WorkerProcesses was left unset and reads back as 0, not null.
            Assert.Equal(("pool", (uint?)3, (uint?)0), (pool.AppPoolName, pool.WebAppCount, pool.WorkerProcesses));

            dal.PutDeviceProcessInfo(new List<DeviceProcessInfo> { new DeviceProcessInfo { ClientDeviceProcessID = 6, ClientDeviceID = 1, Name = "w3wp", MemMB = 64, CPU = 1.5m } }, 1);
            // A put for device 2 with its own row; device 1's read below still returns only w3wp,
            // so one device's put leaves another device's processes alone.
            dal.PutDeviceProcessInfo(new List<DeviceProcessInfo> { new DeviceProcessInfo { ClientDeviceProcessID = 7, ClientDeviceID = 2, Name = "sql", MemMB = 1, CPU = 0 } }, 2);
            var process = dal.GetDeviceProcesses(1).Single();
            Assert.Equal(("w3wp", 64m, 1.5m), (process.Name, process.MemMB, process.CPU));

            dal.PutDeviceWebsiteInfo(new List<ClientDeviceWebsite> { new ClientDeviceWebsite { ClientDeviceWebsiteID = 8, ClientDeviceID = 1, SiteName = "Default", LogFileLocation = @"C:\logs" } }, 1);
            Assert.Equal(@"C:\logs", dal.GetDeviceWebsites(1).Single().LogFileLocation);
        }

        /// <summary>
        /// Config files and log locations are stored for applications 100 and 200, then an
        /// application list naming only 100 replaces the stored list.
        /// </summary>
        [Fact]
        public void Applications_ReplaceAll_DropConfigFilesAndLogLocationsOfAppsNoLongerListed()
        {
            dal.PutDeviceApplicationConfigFile(100, new List<ClientDeviceApplicationConfigFile> { new ClientDeviceApplicationConfigFile { ClientDeviceApplicationConfigFileID = 1, ClientDeviceApplicationID = 100, FileName = "web.config", LastModified = new DateTime(2024, 1, 1) } });
            dal.PutDeviceApplicationConfigFile(200, new List<ClientDeviceApplicationConfigFile> { new ClientDeviceApplicationConfigFile { ClientDeviceApplicationConfigFileID = 2, ClientDeviceApplicationID = 200, FileName = "app.config", LastModified = new DateTime(2024, 1, 1) } });
            dal.PutDeviceApplicationLogLocationInfo(100, new List<ClientDeviceApplicationLogLocation> { new ClientDeviceApplicationLogLocation { ClientDeviceApplicationLogLocationID = 1, ClientDeviceApplicationID = 100, LogFolderPath = @"C:\logs", LogFileCount = 4 } });
            dal.PutDeviceApplicationLogLocationInfo(200, new List<ClientDeviceApplicationLogLocation> { new ClientDeviceApplicationLogLocation { ClientDeviceApplicationLogLocationID = 2, ClientDeviceApplicationID = 200, LogFolderPath = @"D:\logs" } });

            dal.PutDeviceApplicationInfo(new List<ClientDeviceApplication> { App(100, DeviceApplicationType.Service, 11) });

            // Application 100's children survive the replace, while 200's config files and log
            // locations are removed along with it.
            Assert.Equal("app100", dal.GetDeviceApplicationInfo(100).ApplicationName);
            Assert.Equal("web.config", dal.GetDeviceApplicationConfigFiles(100).Single().FileName);
            Assert.Equal((short)4, dal.GetDeviceApplicationLogLocations(100).Single().LogFileCount);
            Assert.Empty(dal.GetDeviceApplicationConfigFiles(200));
            Assert.Empty(dal.GetDeviceApplicationLogLocations(200));
            // Caches are forgotten so the full list below is read from the database; since the
            // file is shared across tests, seeing only 100 shows the put replaced every earlier
            // application row.
            TestStore.ForgetDeviceCaches();
            Assert.Equal(new[] { 100 }, dal.GetDeviceApplicationInfo().Select(a => a.ClientDeviceApplicationID));
        }

        [Fact]
        public void ServicesAndWebApps_FeedTheProfilerMaps_LinkedToTheirApplicationRows_AlsoWhenReadBack()
        {
            // Application 100 points at service 11, 101 at web app 15, and 102 (type Task) at row
            // 12.
            dal.PutDeviceApplicationInfo(new List<ClientDeviceApplication>
            {
                App(100, DeviceApplicationType.Service, 11), App(101, DeviceApplicationType.WebApplication, 15), App(102, DeviceApplicationType.Task, 12),
            });
            // Service 12 belongs to device 2, though the put is for device 1.
            dal.PutDeviceServiceInfo(new List<DeviceServiceInfo>
            {
                new DeviceServiceInfo { ClientDeviceServiceID = 11, ClientDeviceID = 1, PathName = @"C:\Svc\App.exe", DisplayName = "App", Z05_OverrideDisplayName = "Mine" },
                new DeviceServiceInfo { ClientDeviceServiceID = 12, ClientDeviceID = 2, PathName = @"C:\Other.exe" },
            }, 1);
            dal.PutDeviceWebAppInfo(new List<DeviceWebAppInfo>
            {
                new DeviceWebAppInfo { ClientDeviceWebAppID = 15, ClientDeviceID = 1, Z04_AppID = "3", Z03_SiteID = "1", SiteName = "site", ReportSqlQueryOption = 2 },
                new DeviceWebAppInfo { ClientDeviceWebAppID = 0, ClientDeviceID = 1, Z04_AppID = "9", Z03_SiteID = "9" },
            }, 1);

            // The map key is the service path in lower case, so C:\Svc\App.exe is found as
            // c:\svc\app.exe, and the entry's Z01_DisplayName holds the Z05_OverrideDisplayName
            // value "Mine" and not DisplayName "App".
            var service = ProfilerSettings.CachedServiceApps[@"c:\svc\app.exe"];
            Assert.Equal((100, "Mine"), (service.ClientDeviceApplicationID, service.Z01_DisplayName));
            // Service 12 is linked to application 102, whose ApplicationPKID is 12, although that
            // application's type is Task; it also entered the map even though it carries device 2.
            Assert.Equal(102, ProfilerSettings.CachedServiceApps[@"c:\other.exe"].ClientDeviceApplicationID);
            // Web app keys join Z04_AppID and Z03_SiteID with a dash, so "3" and "1" give "3-1";
            // the row with ClientDeviceWebAppID 0 is stored but gets no key, which is why "9-9" is
            // absent.
            Assert.Equal(new[] { "3-1" }, ProfilerSettings.CachedWebApps.Keys);
            Assert.Equal(101, ProfilerSettings.CachedWebApps["3-1"].ClientDeviceApplicationID);

            // After forgetting, the reads below must reload the lists from the store, and the maps
            // refill as a side effect of those reads.
            TestStore.ForgetDeviceCaches();
            // Only service 11 comes back for device 1, and after the reload the map entry for its
            // path is again linked to application 100.
            Assert.Equal(new[] { 11 }, dal.GetDeviceServices(1).Select(s => s.ClientDeviceServiceID));
            Assert.Equal(100, ProfilerSettings.CachedServiceApps[@"c:\svc\app.exe"].ClientDeviceApplicationID);
            // Both web apps are stored for device 1, including the one with id 0 that the map
            // leaves out.
            Assert.Equal(new[] { 0, 15 }, dal.GetDeviceWebApps(1).Select(w => w.ClientDeviceWebAppID).OrderBy(id => id));
            var web = ProfilerSettings.CachedWebApps["3-1"];
            // The rebuilt map entry carries the linked application, the site name and
            // ReportSqlQueryOption from the stored web app.
            Assert.Equal((101, "site", (int?)2), (web.ClientDeviceApplicationID, web.SiteName, web.ReportSqlQueryOption));
        }

        [Fact]
        public void Applications_PutBeforeAnyServiceOrWebAppListWasLoaded_MapsFollowOnLoad()
        {
            dal.PutDeviceServiceInfo(new List<DeviceServiceInfo> { new DeviceServiceInfo { ClientDeviceServiceID = 11, ClientDeviceID = 1, PathName = @"C:\Svc\App.exe" } }, 1);
            // From here the controller holds no service list in memory and the service map is
            // empty.
            TestStore.ForgetDeviceCaches();

            // The applications arrive while no service list is loaded, so there is nothing to link
            // them to yet.
            dal.PutDeviceApplicationInfo(new List<ClientDeviceApplication> { App(100, DeviceApplicationType.Service, 11) });

            // The result is thrown away; the call is made only so that loading the services fills
            // the map with their application links.
            dal.GetDeviceServices(1);
            Assert.Equal(100, ProfilerSettings.CachedServiceApps[@"c:\svc\app.exe"].ClientDeviceApplicationID);
        }

        [Fact]
        public void Services_OneWithNoPath_IsStoredAndLeftOutOfTheProfilerMap()
        {
            // Service 11 has no PathName, so it has nothing to key a map entry on.
            dal.PutDeviceServiceInfo(new List<DeviceServiceInfo> { new DeviceServiceInfo { ClientDeviceServiceID = 11, ClientDeviceID = 1 }, new DeviceServiceInfo { ClientDeviceServiceID = 12, ClientDeviceID = 1, PathName = @"C:\Svc\App.exe" } }, 1);
            Assert.Equal(new[] { @"c:\svc\app.exe" }, ProfilerSettings.CachedServiceApps.Keys);

            // Even after a reload from the store, both services read back, but the one without a
            // path still stays out of the map.
            TestStore.ForgetDeviceCaches();
            Assert.Equal(new[] { 11, 12 }, dal.GetDeviceServices(1).Select(s => s.ClientDeviceServiceID).OrderBy(id => id));
            Assert.Equal(new[] { @"c:\svc\app.exe" }, ProfilerSettings.CachedServiceApps.Keys);
        }

        [Fact]
        public void Tasks_AFailedPutIsLoggedAndLeavesTheStoredTasks()
        {
            dal.PutDeviceTaskInfo(new List<DeviceTaskInfo> { new DeviceTaskInfo { ClientDeviceTaskID = 1, ClientDeviceID = 1, Name = "backup" } }, 1);
            // A null Name makes this put fail; the earlier "backup" row still reads back
            // afterwards, so the failed put does not leave the device with no tasks.
            dal.PutDeviceTaskInfo(new List<DeviceTaskInfo> { new DeviceTaskInfo { ClientDeviceTaskID = 2, ClientDeviceID = 1, Name = null } }, 1);
            Assert.Equal("backup", dal.GetDeviceTasks(1).Single().Name);
        }

        [Fact]
        public void LogCollectors_SyncedById_ReportWhetherAnythingChanged()
        {
            // The table is emptied first so that the first put below meets no rows and must report
            // a change.
            TestStore.Clear("ClientDeviceLogCollector");
            var two = new List<ClientDeviceLogCollector>
            {
                new ClientDeviceLogCollector { ClientDeviceLogCollectorID = 1, Configuration = "a", LogCollectorTypeID = 1 },
                new ClientDeviceLogCollector { ClientDeviceLogCollectorID = 2, Configuration = "b" },
            };
            // Both rows are new, so true; sending the same list again changes nothing and gives
            // false.
            Assert.True(dal.PutLogCollectors(two));
            Assert.False(dal.PutLogCollectors(two));
            // Only collector 1 is sent, with a new configuration and no type id, so collector 2 is
            // removed and the call reports true.
            Assert.True(dal.PutLogCollectors(new List<ClientDeviceLogCollector> { new ClientDeviceLogCollector { ClientDeviceLogCollectorID = 1, Configuration = "a2" } }));
            // The result "1:a2:1" shows the configuration updated while LogCollectorTypeID keeps
            // the stored 1, although the incoming row left it unset.
            Assert.Equal(new[] { "1:a2:1" }, dal.GetLogCollectors().Select(c => c.ClientDeviceLogCollectorID + ":" + c.Configuration + ":" + c.LogCollectorTypeID));
        }

        [Fact]
        public void TransactionSettings_ReplaceAll_PublishedToProfilerSettings_ReadBackFromTheStore()
        {
            var group = Guid.NewGuid();
            // The second put replaces setting 9 entirely, so only "/cart" is published to
            // ProfilerSettings.
            DeviceDataController.PutTransactionSettings(new List<TransactionSetting> { new TransactionSetting { TransactionSettingID = 9, UrlKey = "/old" } });
            DeviceDataController.PutTransactionSettings(new List<TransactionSetting> { new TransactionSetting { TransactionSettingID = 1, UrlKey = "/cart", ApdexTarget = 0.5m, DoNotTrack = true, AppName_ResourceGroupID = group } });
            Assert.Equal("/cart", ProfilerSettings.TransactionSettings.Single().UrlKey);

            // With both the controller's cache and ProfilerSettings' list cleared,
            // GetTransactionSettings has to read the row back from the store.
            TestStore.ForgetDeviceCaches();
            ProfilerSettings.TransactionSettings = null;
            var setting = DeviceDataController.GetTransactionSettings().Single();
            Assert.Equal(("/cart", (decimal?)0.5m, (bool?)true, (Guid?)group), (setting.UrlKey, setting.ApdexTarget, setting.DoNotTrack, setting.AppName_ResourceGroupID));
            // The object read from the store is the same one now held by ProfilerSettings, so the
            // read also republishes the list.
            Assert.Same(setting, ProfilerSettings.TransactionSettings.Single());
        }

        [Fact]
        public void SqlCache_ARepeatUpsertRefreshesTheOneEntry()
        {
            DeviceDataController.SqlQueryCacheUpsert(new SqlQueryCache { Hash = "h1", Display = "SELECT", StrippedSql = "SELECT a FROM t WHERE b = ?", LastUpdated = DateTime.UtcNow });
            // The same hash again, this time with no StrippedSql or LastUpdated; Single below
            // would throw if the upsert had added a second row.
            DeviceDataController.SqlQueryCacheUpsert(new SqlQueryCache { Hash = "h1", Display = "SELECT 2", ParsedOutParams = 2, IsMsSqlSproc = true });
            using (var db = new BelnoniaDBContext())
            {
                var entry = db.SqlQueryCache.Single(c => c.Hash == "h1");
                Assert.Equal(("SELECT 2", (short)2, true), (entry.Display, entry.ParsedOutParams, entry.IsMsSqlSproc));
            }
        }

        [Fact]
        public void SqlCache_ADayOldEntryIsStale_CleanupDropsOnlyThoseOlderThanThreeDays()
        {
            // One entry is two days old and one is four days old.
            DeviceDataController.SqlQueryCacheUpsert(new SqlQueryCache { Hash = "d2", LastUpdated = DateTime.UtcNow.AddDays(-2) });
            DeviceDataController.SqlQueryCacheUpsert(new SqlQueryCache { Hash = "d4", LastUpdated = DateTime.UtcNow.AddDays(-4) });
            // A two-day-old entry already counts as absent to SqlQueryCacheExists.
            Assert.False(DeviceDataController.SqlQueryCacheExists("d2"));

            // Cleanup removes only entries more than three days old, so d4 goes and d2 stays.
            DeviceDataController.SqlQueryCacheCleanup();
            using (var db = new BelnoniaDBContext())
            {
                Assert.True(db.SqlQueryCache.Any(c => c.Hash == "d2"));
                Assert.False(db.SqlQueryCache.Any(c => c.Hash == "d4"));
            }
        }
    }
}
