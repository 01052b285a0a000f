/*
 * Tests SqliteController, the agent's local SQLite store, covering agent config, configured
 * monitors, the monitor-result upload queue with its retry count and purge, and local copies of
 * devices, masks, the namespace, service URLs and device inventory. They also cover client
 * settings, saved positions in web-site logs, the version row, device logins decrypted with the
 * stored vault key and the machine-name check. Each test starts with the result queue emptied and
 * DeviceDataController's caches forgotten; other tables are emptied only where a test needs an
 * exact count. Several checks read through a new BelnoniaDBContext or a new controller, showing
 * that values reached the file and are not only held in memory.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using AgentDataContracts;
using Knock.Tools;
using Monitors.DAL;
using AgentInfo = Monitors.DAL.Models.AgentInfo;
using Xunit;

namespace MonitorsDAL.Tests
{
    /// <summary>
    /// The agent's local store (SqliteController), on a new SQLite file.
    /// </summary>
    public class SqliteControllerTests
    {
        /// <summary>
        /// Each test gets its own controller; the database file under TestStore.Folder is shared by
        /// all tests.
        /// </summary>
        private readonly SqliteController store = new SqliteController();

        /// <summary>
        /// The queue is emptied because several tests count its rows exactly, and the device caches
        /// are forgotten because one test reads inventory back through DeviceDataController.
        /// </summary>
        public SqliteControllerTests()
        {
            TestStore.Clear("MonitorResultQueue");
            TestStore.ForgetDeviceCaches();
        }

        /// <summary>
        /// A queued result with fixed offsets: it finishes one second after it starts and is next
        /// due one minute later; ResultNumeric 1.5m comes back as the double 1.5 in the upload
        /// batch.
        /// </summary>
        private static MonitorTaskResult Result(int monitorId, DateTimeOffset started) => new MonitorTaskResult
        {
            MonitorID = monitorId, CheckStarted = started, CheckFinished = started.AddSeconds(1),
            NextCheck = started.AddMinutes(1), ResultStatus = "OK", ResultText = "up", ResultNumeric = 1.5m
        };

        /// <summary>
        /// An agent for device 8 and client 9; the vault key and IV default to short strings, and
        /// the login test passes real Base64 values instead.
        /// </summary>
        private static AgentInfo Agent(int agentId, string vaultKey = "k", string vaultIv = "i") => new AgentInfo
        {
            agentId = agentId, deviceId = 8, clientId = 9, APMExceptionCollection = 2, HideExceptionsInTraces = true,
            clientInfo = new ClientInfoModel { ClientServicePassword = "pw", VaultKey = vaultKey, VaultIV = vaultIv }
        };

        [Fact]
        public void StoreIsAnSQLiteFileUnderTheDataDirectory()
        {
            // The first call opens the store, which creates belnonia.db in the folder that
            // TestStore set as DataDirectory; the count is 0 because the constructor emptied the
            // queue.
            Assert.Equal(0, store.GetQueuedMonitorResultsCount());
            Assert.True(File.Exists(Path.Combine(TestStore.Folder, "belnonia.db")));
        }

        [Fact]
        public void AgentConfig_FirstCallInsertsTheRow_NextUpdatesIt_ClientInfoReadsIt()
        {
            // Emptied so that the first update meets no row: it returns true when it inserts the
            // row and false when it updates the existing one.
            TestStore.Clear("AgentConfig");
            Assert.True(store.UpdateAgentConfig(Agent(7)));
            Assert.False(store.UpdateAgentConfig(Agent(70)));

            var info = store.GetClientInfoModel();
            // ClientAgentID 70 shows the second call overwrote the row in place, and the other
            // values come from the agent's fields and its clientInfo.
            Assert.Equal((9, 70, 8, "pw", "k", "i", true, (short)2),
                (info.ClientID, info.ClientAgentID, info.ClientDeviceID, info.ClientServicePassword, info.VaultKey, info.VaultIV, info.HideExceptionsInTraces, info.APMExceptionCollection));
            using (var db = new BelnoniaDBContext())
            {
                Assert.Equal(70, db.AgentConfig.Single().ClientAgentID);
            }
            // A new controller reads the client id from the stored row.
            Assert.Equal(9, new SqliteController().GetClientId());
        }

        [Fact]
        public void ConfiguredMonitors_ReplaceAll_DropUnscheduled_ReadBackPerDeviceAndType()
        {
            // This first list is replaced as a whole by the next call, so monitor 50 does not
            // survive.
            store.SetConfiguredMonitors(new List<MonitorRecord> { new MonitorRecord { MonitorID = 50, MonitorTypeID = 3, SimpleScheduleSeconds = 60 } });
            store.SetConfiguredMonitors(new List<MonitorRecord>
            {
                new MonitorRecord { MonitorID = 1, MonitorTypeID = 3, MonitorConfig = "c", SimpleScheduleSeconds = 60 },
                new MonitorRecord { MonitorID = 2, MonitorTypeID = 4, SimpleScheduleSeconds = 120, ThresholdsAreDescending = true },
                new MonitorRecord { MonitorID = 3, MonitorTypeID = 3 },
            });

            Assert.Equal(new[] { 1, 2 }, store.GetMonitorRecords().Select(m => m.MonitorID).OrderBy(id => id));
            // The device supplies the name, credentials and type copied onto each record it
            // returns.
            var device = new DeviceInfo { DeviceName = "web1", UserID = "u", Password = "p", DeviceTypeID = 5 };
            // Of the type-3 monitors only 1 is left, since 3 was dropped as unscheduled.
            var m1 = Assert.Single(store.GetMonitorRecords(device, 3));
            Assert.Equal((1, "c", 60, "web1", "u", "p", (short?)5), (m1.MonitorID, m1.MonitorConfig, m1.SimpleScheduleSeconds, m1.DeviceName, m1.Username, m1.Password, m1.DeviceTypeID));
        }

        [Fact]
        public void MonitorResults_QueueReadBatchMarkFailureDelete()
        {
            var now = DateTimeOffset.UtcNow;
            // Three results, each started a second earlier than the one before; monitor 99 has no
            // matching monitor record below.
            store.QueueMonitorResult(new[] { Result(1, now), Result(2, now.AddSeconds(-1)), Result(99, now.AddSeconds(-2)) });
            Assert.Equal(3, store.GetQueuedMonitorResultsCount());

            // A daily monitor: its interval does not fit a short.
            var monitors = new List<MonitorRecord> { new MonitorRecord { MonitorID = 1, MonitorTypeID = 3, SimpleScheduleSeconds = 86400, Z01_GroupMonitorID = 4 } };
            // At most 10 rows; each tuple pairs the queue guid with an upload item built from the
            // queued row and its monitor record.
            var batch = store.GetQueuedMonitorResults2(10, monitors);
            Assert.Equal(new[] { 1, 2, 99 }, batch.Select(t => t.Item2.MonitorID));
            var first = batch[0].Item2;
            // IntervalSeconds and MonitorTypeId come from the record, GroupMonitorID from
            // Z01_GroupMonitorID, and CheckStarted round-trips equal to the time that was queued.
            Assert.Equal(((int?)86400, 4, (int?)3, "up", (double?)1.5, now), (first.IntervalSeconds, first.GroupMonitorID, first.MonitorTypeId, first.ResultText, first.ResultNumeric, first.CheckStarted));
            // A result without a matching monitor record is still in the batch, with no type id.
            Assert.Null(batch[2].Item2.MonitorTypeId);

            var ids = batch.Select(t => t.Item1).ToList();
            // One failed upload: the retry count goes from 0 to 1 and the message is stored, but
            // retries go on.
            store.UpdateQueuedMonitorResults(new List<Guid> { ids[0] }, "timeout");
            var failed = store.GetQueuedMonitorResults(null).Single(q => q.MonitorResultQueueGuid == ids[0]);
            Assert.Equal((1, "timeout", false), (failed.UploadRetryCount, failed.UploadException, failed.DiscontinueUploadAttempts));

            // This deletes the other two rows, leaving only the row marked as failed.
            store.DeleteQueuedMonitorResults(ids.Skip(1).ToList());
            Assert.Equal(ids.Take(1), store.GetQueuedMonitorResults(null).Select(q => q.MonitorResultQueueGuid));
        }

        [Fact]
        public void MonitorResults_FifthFailedUploadStopsRetries_PurgeDropsThoseAndOldRowsOnly()
        {
            var now = DateTimeOffset.UtcNow;
            store.QueueMonitorResult(new[] { Result(1, now), Result(2, now), Result(3, now.AddHours(-1)) });
            var failing = store.GetQueuedMonitorResults(null).Single(q => q.MonitorId == 1).MonitorResultQueueGuid;
            // Five failures in a row on the same queue row.
            for (var i = 0; i < 5; i++)
            {
                store.UpdateQueuedMonitorResults(new List<Guid> { failing }, "down");
            }
            // Monitor 1 no longer reads back after its fifth failure, since rows marked to stop
            // retrying are left out of reads.
            Assert.Equal(new[] { 2, 3 }, store.GetQueuedMonitorResults(null).Select(q => q.MonitorId).OrderBy(id => id));

            // Purge removes the stopped row and also monitor 3, which started an hour ago; monitor
            // 2, started just now, stays.
            SqliteController.PurgeBadQueuedMonitorResults();
            Assert.Equal(new[] { 2 }, store.GetQueuedMonitorResults(null).Select(q => q.MonitorId));
            Assert.Equal(1, store.GetQueuedMonitorResultsCount());
        }

        [Fact]
        public void MonitorResults_LimitedReadTakesFewestRetriesFirst()
        {
            var now = DateTimeOffset.UtcNow;
            // Monitor 1 is the newer result; it then gets one failed upload, while monitor 2 has
            // none.
            store.QueueMonitorResult(new[] { Result(1, now), Result(2, now.AddMinutes(-1)) });
            var newest = store.GetQueuedMonitorResults(null).Single(q => q.MonitorId == 1).MonitorResultQueueGuid;
            store.UpdateQueuedMonitorResults(new List<Guid> { newest }, "down");

            // With a limit of 1 the older row with no retries comes first, ahead of the newer row
            // that has one retry.
            Assert.Equal(2, store.GetQueuedMonitorResults(1).Single().MonitorId);
        }

        [Fact]
        public void MonitorResults_DeleteWorksPastOneBatchOf25()
        {
            // Thirty rows, more than one batch of 25.
            store.QueueMonitorResult(Enumerable.Range(1, 30).Select(i => Result(i, DateTimeOffset.UtcNow)).ToList());
            var queued = store.GetQueuedMonitorResults(null);
            // This overload takes queue rows rather than guids; deleting 27 leaves 3, so the rows
            // after the first 25 are removed as well.
            store.DeleteQueuedMonitorResults(queued.Take(27).ToList());
            Assert.Equal(3, store.GetQueuedMonitorResultsCount());
        }

        [Fact]
        public void LocalCopies_DevicesMasksNamespaceUrls_ReplacedAndReadBack()
        {
            // The second device list replaces the first, so "gone" is no longer on file.
            store.UpdateLocalData(new[] { new DeviceInfo { ClientDeviceID = 1, DeviceName = "gone" } });
            store.UpdateLocalData(new[] { new DeviceInfo { ClientDeviceID = 2, DeviceName = "web2", DeviceAddress = "10.0.0.2" } });
            // alternateAddress maps an address to the device name and a name to the address, and
            // gives an empty string for an unknown device.
            Assert.Equal(("web2", "10.0.0.2", ""), (store.alternateAddress("10.0.0.2"), store.alternateAddress("web2"), store.alternateAddress("gone")));

            // The mask with RecordStatus 2 is left out of the list; mask 1 was sent with no status
            // and reads back with status 1.
            store.UpdateLocalData(new[]
            {
                new ClientMaskModel { ClientMaskID = 1, MaskName = "cards", RegexPattern = @"\d{16}" },
                new ClientMaskModel { ClientMaskID = 2, MaskName = "deleted", RecordStatus = 2 },
            });
            var mask = Assert.Single(store.GetClientMaskList());
            Assert.Equal((1, @"\d{16}", (int?)1), (mask.ClientMaskID, mask.RegexPattern, mask.RecordStatus));

            // ConnectionTypeID 0 is stored and read back as 1, both through the namespace manager
            // and through the static read.
            store.UpdateLocalData(new ServiceNamespaceModel { ServicenamespaceID = 4, Namespace = "ns", ConnectionTypeID = 0 });
            Assert.Equal(("ns", (short)1), (store.GetAzureNamespaceManager().Namespace, store.GetAzureNamespaceManager().ConnectionTypeId));
            Assert.Equal(1, SqliteController.GetSeviceNamespace().ConnectionTypeID);

            // The URL was sent with no type and reads back with ServiceUrlTypeID 0.
            store.UpdateLocalData(new[] { new ServiceUrlModel { ServiceUrlID = 3, Name = "api", Url = "http://127.0.0.1/" } });
            var url = Assert.Single(store.GetServiceUrls());
            Assert.Equal(("api", 0), (url.Name, url.ServiceUrlTypeID));
        }

        [Fact]
        public void LocalCopies_DeviceInventory_ReadBackThroughDeviceDataController()
        {
            // Most of these rows carry no ClientDeviceID, yet they come back when device 1 is
            // asked for below.
            store.UpdateLocalData(new[] { new DeviceServiceInfo { ClientDeviceServiceID = 11, Name = "w3svc", PathName = @"C:\svc.exe" } });
            store.UpdateLocalData(new[] { new DeviceDriveInfo { ClientDeviceDriveID = 12, DriveLocation = "C:", SizeGb = 100 } });
            store.UpdateLocalData(new[] { new DeviceNICInfo { ClientDeviceNicID = 13, ClientDeviceID = 1, Name = "eth0", Speed = 1000 } });
            // LastRun is DateTime.MinValue and comes back as SqlDateTime.MinValue.Value; NextRun
            // round-trips unchanged.
            store.UpdateLocalData(new[] { new DeviceTaskInfo { ClientDeviceTaskID = 14, Name = "backup", LastRun = DateTime.MinValue, NextRun = new DateTime(2030, 1, 2) } });
            store.UpdateLocalData(new[] { new DeviceWebAppInfo { ClientDeviceWebAppID = 15, SiteName = "site", CollectFullSQLQuery = 1 } });
            store.UpdateLocalData(new[] { new DeviceWebAppPoolInfo { ClientDeviceWebAppPoolID = 16, AppPoolName = "pool", WorkerProcesses = 2 } });
            store.UpdateLocalData(new[] { new DeviceProcessInfo { ClientDeviceProcessID = 17, ClientDeviceID = 1, Name = "w3wp", MemMB = 64, CPU = 2 } });

            // A new DeviceDataController reads the rows SqliteController wrote, with its caches
            // empty from the constructor.
            var dal = new DeviceDataController();
            Assert.Equal("w3svc", dal.GetDeviceServices(1).Single().Name);
            Assert.Equal(("C:", (short)100), (dal.GetDeviceDriveInfo(1).Single().DriveLocation, dal.GetDeviceDriveInfo(1).Single().SizeGb));
            Assert.Equal("eth0", dal.GetDeviceNicInfo(1).Single().Name);
            var task = dal.GetDeviceTasks(1).Single();
            Assert.Equal(("backup", SqlDateTime.MinValue.Value, new DateTime(2030, 1, 2)), (task.Name, task.LastRun, task.NextRun));
            Assert.Equal(("site", (int?)1), (dal.GetDeviceWebApps(1).Single().SiteName, dal.GetDeviceWebApps(1).Single().CollectFullSQLQuery));
            var pool = dal.GetDeviceWebAppPools(1).Single();
            // WebAppCount was never set and reads back as 0.
            Assert.Equal(("pool", (uint?)2, (uint?)0), (pool.AppPoolName, pool.WorkerProcesses, pool.WebAppCount));
            Assert.Equal(64m, dal.GetDeviceProcesses(1).Single().MemMB);
        }

        [Fact]
        public void ClientSettings_ReplaceAll()
        {
            store.UpdateClientSettings(new Dictionary<string, string> { { "a", "1" }, { "b", "2" } });
            // The second set replaces the first: "a" is dropped, "b" is updated to 3 and "c" is
            // added.
            store.UpdateClientSettings(new Dictionary<string, string> { { "b", "3" }, { "c", "4" } });
            using (var db = new BelnoniaDBContext())
            {
                Assert.Equal(new[] { "b=3", "c=4" }, db.ClientSettings.OrderBy(s => s.SettingName).ToList().Select(s => s.SettingName + "=" + s.SettingValue));
            }
        }

        [Fact]
        public void WebSiteLogStatus_SavedPerSite_ThenUpdated()
        {
            // A site with no saved status gives null.
            Assert.Null(store.GetWebSiteLogStatus(404));
            store.SaveWebSiteLogStatus(5, new WebSiteLogStatus { SiteID = 5, LastFile = "u_ex1.log", FilePosition = 10 });
            // A second save for site 5 updates the existing status, so the later file, position
            // and fields read back.
            store.SaveWebSiteLogStatus(5, new WebSiteLogStatus { SiteID = 5, LastFile = "u_ex2.log", FilePosition = 20, FileFields = "date time" });
            var status = store.GetWebSiteLogStatus(5);
            Assert.Equal(("u_ex2.log", 20L, "date time"), (status.LastFile, status.FilePosition, status.FileFields));
        }

        [Fact]
        public void VersionInfo_OneRow_AllFourColumnsUpdated()
        {
            store.SetBelnoniaVersion(new BelnoniaVersionModel { DBVersion = "1", MonitorSvcVersion = "2", HealthSvcVersion = "3", ConfigToolVersion = "4" });
            // A second set updates the single row instead of adding one, as the row count below
            // shows.
            store.SetBelnoniaVersion(new BelnoniaVersionModel { DBVersion = "5", MonitorSvcVersion = "6", HealthSvcVersion = "7", ConfigToolVersion = "8" });
            var v = store.GetBelnoniaVersion();
            Assert.Equal(("5", "6", "7", "8"), (v.DBVersion, v.MonitorSvcVersion, v.HealthSvcVersion, v.ConfigToolVersion));
            using (var db = new BelnoniaDBContext())
            {
                Assert.Equal(1, db.BelnoniaVersionInfo.Count());
            }
        }

        [Fact]
        public void DeviceLogin_DecryptedWithTheStoredVaultKey_EmptyWhenNoSuchAuth()
        {
            // The key and IV are stored through UpdateAgentConfig, and the login rows are
            // encrypted with the same pair so GetDeviceLogin can decrypt them.
            string key = Convert.ToBase64String(new byte[32]), iv = Convert.ToBase64String(new byte[16]);
            store.UpdateAgentConfig(Agent(7, key, iv));
            TestStore.Clear("ClientDeviceAuth");
            using (var db = new BelnoniaDBContext())
            {
                db.ClientDeviceAuth.Add(new ClientDeviceAuth { ClientDeviceAuthID = 3, EncUserName = Encryption.Encrypt("svc", key, iv), EnvPassword = Encryption.Encrypt("secret", key, iv) });
                db.SaveChanges();
            }
            Assert.Equal(new KeyValuePair<string, string>("svc", "secret"), store.GetDeviceLogin(3));
            // An auth id with no row gives a pair of empty strings and not null.
            Assert.Equal(new KeyValuePair<string, string>("", ""), store.GetDeviceLogin(4));
        }

        [Fact]
        public void MachineNameOnFile_FalseWhenTheDeviceHasAnotherName_OrThisNameBelongsToAnotherDevice()
        {
            // Device 1 is stored under this machine's own name, upper-cased.
            store.UpdateLocalData(new[]
            {
                new DeviceInfo { ClientDeviceID = 1, DeviceName = Environment.MachineName.ToUpperInvariant() },
                new DeviceInfo { ClientDeviceID = 2, DeviceName = "other" },
            });
            Assert.True(SqliteController.MatchesMachineNameOnFile(1));
            // Device 2 has a different name, and device 3 has no row while this machine's name
            // belongs to device 1, so both give false.
            Assert.False(SqliteController.MatchesMachineNameOnFile(2));
            Assert.False(SqliteController.MatchesMachineNameOnFile(3));
        }
    }
}
