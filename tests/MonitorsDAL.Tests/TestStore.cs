using System;
using System.IO;
using System.Reflection;
using Monitors.DAL;
using PrileRix.Core;
using Xunit;

// The tests share one database file and the controllers' static caches.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonitorsDAL.Tests
{
    /// <summary>
    /// Points |DataDirectory| at a new temporary folder, so the first context creates the store there.
    /// </summary>
    internal static class TestStore
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "monitors-dal-tests-" + Guid.NewGuid().ToString("N"));

        static TestStore()
        {
            Directory.CreateDirectory(Folder);
            AppDomain.CurrentDomain.SetData("DataDirectory", Folder);
        }

        public static void Clear(string table)
        {
            using (var db = new BelnoniaDBContext())
            {
                db.Database.ExecuteSqlCommand("DELETE FROM " + table);
            }
        }

        /// <summary>
        /// Forgets DeviceDataController's static lists and the profiler maps they feed, as in a new process.
        /// </summary>
        public static void ForgetDeviceCaches()
        {
            foreach (var name in new[] { "_CacheServiceApps", "_CachedDeviceApps", "_CachedWebApps", "_CachedTransactionSettings" })
            {
                typeof(DeviceDataController).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
            ProfilerSettings.CachedServiceApps.Clear();
            ProfilerSettings.CachedWebApps.Clear();
        }
    }
}
