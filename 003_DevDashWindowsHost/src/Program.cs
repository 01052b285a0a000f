using System;
using System.Threading;
using DevDash;
using log4net.Config;
using Microsoft.Owin.Hosting;
using PrileRix.Core;

namespace DevDashWindowsHost
{
    /// <summary>
    /// The host's start: serves the dashboard until Ctrl+C or the end of the process.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // stackify.ini, tools\ and Data\ are read relative to the install folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            using (Start())
                stop.WaitOne();
        }

        /// <summary>
        /// Joins this host's Windows facilities to the dashboard (PrefixEventListener), configures
        /// logging, reads stackify.ini (creating it when missing), starts the web server on its
        /// port, the reading of the profiler logs and the resource tracker's timers.
        /// </summary>
        public static IDisposable Start()
        {
            new PrefixEventListener();
            // The dashboard parses SQL and switches the profiler in prefix mode.
            ProfilerSettings.PrefixMode = true;
            XmlConfigurator.Configure();
            SettingsManager.RefreshSettings();
            string url = $"http://localhost:{SettingsManager.DashSettings.Port}/";
            IDisposable server = WebApp.Start<Startup>(url);
            // The profilers write their logs there, one folder per process.
            CLRProfiler.ProfileLogManager.Start($"{DevDash.Models.DataManager.GetLocalDataFolder()}ProfilerLogs");
            var tracker = SystemResourceTracker.Instance;
            Log.Info($"Dashboard listening on {url}");
            return server;
        }
    }
}
