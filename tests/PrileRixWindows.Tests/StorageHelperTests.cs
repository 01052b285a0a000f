/*
 * Calls SetFolderCompression twice on a missing nested temp folder and captures log4net events in
 * memory. It checks that the folder is created, the compression message is logged, and
 * StorageHelper logs a single Info event in all. On Mono, the failing WMI call must be logged as a
 * NotImplementedException, not thrown.
 */
using System;
using System.IO;
using System.Linq;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using PrileRix.Windows;
using Xunit;

namespace PrileRixWindows.Tests
{
    public class StorageHelperTests
    {
        [Fact]
        public void SetFolderCompression_CreatesFolderAsksWmiOnceAndSwallowsItsFailure()
        {
            var memory = new MemoryAppender();
            BasicConfigurator.Configure(memory);
            // A GUID-named parent keeps "profiles" absent at first, and the parent is what gets
            // deleted.
            string path = Path.Combine(Path.GetTempPath(), "compress-" + Guid.NewGuid().ToString("N"), "profiles");

            try
            {
                StorageHelper.SetFolderCompression(path);
                StorageHelper.SetFolderCompression(path);

                Assert.True(Directory.Exists(path));
                // Other loggers share the root appender, so only StorageHelper's events are kept.
                var events = memory.GetEvents().Where(x => x.LoggerName == typeof(StorageHelper).FullName).ToList();
                // the fresh folder is not taken for compressed: the WMI call is made, once
                Assert.Contains(events, x => x.RenderedMessage == "Setting folder to be compressed " + path);
                if (Type.GetType("Mono.Runtime") != null)
                {
                    // Mono's System.Management has no WMI: the error is logged, not thrown
                    var error = Assert.Single(events, x => x.Level == Level.Error);
                    Assert.IsType<NotImplementedException>(error.ExceptionObject);
                }
                Assert.Single(events, x => x.Level == Level.Info);
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(path), true);
            }
        }
    }
}
