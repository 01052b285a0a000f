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
        /// Configures logging, reads stackify.ini (creating it when missing), starts the web
        /// server on its port and the reading of the profiler logs.
        /// </summary>
        public static IDisposable Start()
        {
            XmlConfigurator.Configure();
            SettingsManager.RefreshSettings();
            string url = $"http://localhost:{SettingsManager.DashSettings.Port}/";
            IDisposable server = WebApp.Start<Startup>(url);
            // The profilers write their logs there, one folder per process.
            CLRProfiler.ProfileLogManager.Start($"{DevDash.Models.DataManager.GetLocalDataFolder()}ProfilerLogs");
            Log.Info($"Dashboard listening on {url}");
            return server;
        }
    }
}
