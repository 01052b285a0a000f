/*
 * Discovers the IIS applications on this machine through the IIS administration API and turns each
 * site application into a DeviceAppInfo, filled from Stackify-prefixed appSettings, the app pool,
 * the virtual path, the physical folder and a W3SVC-style id. While it looks at each app's bin
 * folder it also sets three static flags that record whether any app ships log4net, NLog or
 * StackifyLib, and this class never resets them. A second group of members watches
 * applicationHost.config: the file location is computed once and cached, and change detection
 * checks the last write time before it hashes the file with MD5. Errors are logged and give empty
 * or partial results rather than being thrown.
 */
using log4net;
using Microsoft.Web.Administration;
using PrileRix.Core;
using PrileRix.Core.Models;
using PrileRix.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Management;
using System.IO;
using System.Security.Cryptography;

namespace DevDashWindowsHost
{
    public class IISAppDiscovery
    {
        private static ILog log = LogManager.GetLogger(typeof(IISAppDiscovery));

        /// <summary>
        /// These three flags are shared by every call and every discovered app: each turns true as
        /// soon as any app's bin folder holds the matching DLL, and after that the search for that
        /// DLL is skipped for all later apps.
        /// </summary>
        public static bool UsingStackifyLib = false;
        public static bool UsingNLog = false;
        public static bool UsingLog4Net = false;

        /// <summary>
        /// Returns an empty list, never null, when the IIS7 check fails or opening the server
        /// manager throws; the ServerManager is disposed before the list is returned.
        /// </summary>
        public static List<DeviceAppInfo> GetApplicationsByAPI()
        {
            List<DeviceAppInfo> deviceAppInfos = new List<DeviceAppInfo>();
            if (IISConfig.IsIIS7())
            {
                try
                {
                    using (ServerManager iisManager = ServerManager.OpenRemote("localhost"))
                    {
                        deviceAppInfos = GetApplicationsByAPI(iisManager);
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }

            return deviceAppInfos;
        }

        /// <summary>
        /// Walks every application of every site but adds an app only when its Path is non-empty.
        /// An exception outside the per-app try blocks, for example while reading virtual
        /// directories, ends the whole walk, and the apps collected so far are returned.
        /// </summary>
        public static List<DeviceAppInfo> GetApplicationsByAPI(ServerManager sm)
        {
            List<DeviceAppInfo> deviceAppInfos = new List<DeviceAppInfo>();
            try
            {
                foreach (Site site in sm.Sites)
                {
                    foreach (Microsoft.Web.Administration.Application application in site.Applications)
                    {
                        DeviceAppInfo app = new DeviceAppInfo();
                        app.ClientDeviceID = 0;
                        app.ClientID = 0;
                        app.Z03_SiteID = site.Id.ToString();

                        string id;

                        // A failure while reading the app's web configuration does not drop the
                        // app: a COMException is ignored, anything else is logged, and the app
                        // keeps any settings read before the failure.
                        try
                        {
                            Configuration appHostConfig = application.GetWebConfiguration();
                            if (appHostConfig != null)
                            {
                                ConfigurationSection appSettingsSection = null;
                                try
                                {
                                    // A missing config file or folder leaves the section null, so
                                    // the app is kept without custom settings.
                                    appSettingsSection = appHostConfig.GetSection("appSettings");
                                }
                                catch (System.IO.FileNotFoundException)
                                {
                                    //suppress this and just leave it null
                                }
                                catch (System.IO.DirectoryNotFoundException)
                                {
                                    //suppress this and just leave it null
                                }

                                if (appSettingsSection != null)
                                {
                                    var appSettingsCollection = appSettingsSection.GetCollection();
                                    if (appSettingsCollection != null)
                                    {
                                        foreach (ConfigurationElement element in appSettingsCollection)
                                        {
                                            // Keys are matched case-insensitively against four
                                            // Stackify settings, and empty values are ignored; if
                                            // a key appears more than once, the last non-empty
                                            // value wins.
                                            object key = element.Attributes["key"].Value;
                                            if (key != null
                                                && key.ToString().Equals("Stackify.AppName", StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                object value = element.Attributes["value"].Value;
                                                if (value != null
                                                    && value.ToString().Length > 0)
                                                {
                                                    app.Z01_DisplayName = value.ToString();
                                                }
                                            }
                                            else if (key != null
                                                && key.ToString().Equals("Stackify.Environment", StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                object value = element.Attributes["value"].Value;
                                                if (value != null
                                                    && value.ToString().Length > 0)
                                                {
                                                    app.EnvironmentSetting = value.ToString();
                                                }
                                            }
                                            else if (key != null
                                                && key.ToString().Equals("Stackify.AppVersion", StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                object value = element.Attributes["value"].Value;
                                                if (value != null
                                                    && value.ToString().Length > 0)
                                                {
                                                    app.AppVersion = value.ToString();
                                                }
                                            }
                                            else if (key != null
                                               && key.ToString().Equals("Stackify.AppInsightsKey", StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                object value = element.Attributes["value"].Value;
                                                if (value != null
                                                    && value.ToString().Length > 0)
                                                {
                                                    app.AppInsightsKey = value.ToString();
                                                }
                                            }
                                        }
                                        appSettingsCollection = null;
                                    }
                                    appSettingsSection = null;
                                }
                                appHostConfig = null;
                            }
                        }
                        catch (System.Runtime.InteropServices.COMException)
                        {
                            //this happens for web sites that have a broken reference in the application host file - we should just ignore these
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error reading appSettings via IIS admin", ex);
                        }

                        if (!String.IsNullOrEmpty(application.ApplicationPoolName))
                        {
                            app.AppPoolName = application.ApplicationPoolName;
                        }
                        if (!String.IsNullOrEmpty(application.Path))
                        {
                            app.ApplicationPath = application.Path;

                            // Example: site 2 with path /shop/api gives W3SVC_2_ROOT_shop_api,
                            // while the root path / gives just W3SVC_2_ROOT.
                            id = $"W3SVC_{site.Id}_ROOT";
                            if (app.ApplicationPath != "/")
                            {
                                id += "_" + (app.ApplicationPath ?? "").Trim('/').Replace("/", "_");
                            }
                            app.Z04_AppID = id;
                            if (!String.IsNullOrEmpty(site.Name))
                            {
                                app.SiteName = site.Name;
                            }
                            // With a single virtual directory its physical path is used. Otherwise
                            // the one mapped at / is chosen, and if there is none, PhysicalPath
                            // stays null, which later skips the bin scan. Environment variables in
                            // the stored path are expanded.
                            if (application.VirtualDirectories.Count == 1)
                            {
                                app.PhysicalPath = Environment.ExpandEnvironmentVariables(application.VirtualDirectories[0].PhysicalPath);
                            }
                            else
                            {
                                List<VirtualDirectory> vDirs = application.VirtualDirectories.Where(x => x.Path == "/").ToList();
                                if (vDirs.Count > 0)
                                {
                                    app.PhysicalPath = Environment.ExpandEnvironmentVariables(vDirs.First().PhysicalPath);
                                }
                            }

                            // The log settings always start empty here, and nothing later in this
                            // method fills them.
                            app.Z06_LogSettings = "";
                            try
                            {
                                // Only the top level of bin is searched. A failure here is logged,
                                // and the app is still added.
                                if (app.PhysicalPath != null
                                    && Directory.Exists(app.PhysicalPath + @"\bin"))
                                {
                                    if (!UsingLog4Net)
                                    {
                                        List<FileData> files = PrileRix.Windows.FastDirectoryEnumerator.EnumerateFiles(app.PhysicalPath + @"\bin", "log4net.dll", SearchOption.TopDirectoryOnly).ToList();
                                        if (files.Count > 0)
                                        {
                                            UsingLog4Net = true;
                                        }
                                    }
                                    if (!UsingNLog)
                                    {
                                        List<FileData> files = PrileRix.Windows.FastDirectoryEnumerator.EnumerateFiles(app.PhysicalPath + @"\bin", "nlog.dll", SearchOption.TopDirectoryOnly).ToList();
                                        if (files.Count > 0)
                                        {
                                            UsingNLog = true;
                                        }
                                    }
                                    if (!UsingStackifyLib)
                                    {
                                        List<FileData> files = PrileRix.Windows.FastDirectoryEnumerator.EnumerateFiles(app.PhysicalPath + @"\bin", "stackifylib.dll", SearchOption.TopDirectoryOnly).ToList();
                                        if (files.Count > 0)
                                        {
                                            UsingStackifyLib = true;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Error("Error looking at app path " + app.PhysicalPath, ex);
                            }
                            // This is the fallback when no Stackify.AppName was found: site
                            // Default Web Site with path /shop becomes Default Web Site/shop, and
                            // the root app becomes Default Web Site/.
                            if (String.IsNullOrEmpty(app.Z01_DisplayName)
                                && !String.IsNullOrEmpty(app.ApplicationPath)
                                && !String.IsNullOrEmpty(site.Name))
                            {
                                app.Z01_DisplayName = site.Name + app.ApplicationPath;
                            }

                            deviceAppInfos.Add(app);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            return deviceAppInfos;
        }
        /// <summary>
        /// Caches the config path, so it is computed once per process.
        /// </summary>
        private static string _GetApplicationHostFileLocation = null;
        public static string GetApplicationHostFileLocation()
        {
            if (_GetApplicationHostFileLocation != null)
            {
                return _GetApplicationHostFileLocation;
            }

            string winDirPath = Path.Combine(Environment.ExpandEnvironmentVariables("%windir%"), "system32");

            // A 32-bit process on 64-bit Windows is redirected from system32 to SysWOW64. The
            // sysnative alias reaches the real 64-bit system32, where the inetsrv config lives.
            if (Environment.Is64BitOperatingSystem == true
                && Environment.Is64BitProcess == false)
            {
                winDirPath = Path.Combine(Environment.ExpandEnvironmentVariables("%windir%"), "sysnative");
            }

            return _GetApplicationHostFileLocation = winDirPath + @"\inetsrv\config\applicationHost.config";
        }

        /// <summary>
        /// This state persists between calls of HasApplicationHostChanged and is the baseline each
        /// call compares against.
        /// </summary>
        private static string _ApplicationHostChecksum = null;
        private static DateTime? _ApplicationHostLastModified = null;
        /// <summary>
        /// Returns true only when the write time has moved and the MD5 hash differs from the stored
        /// one. The first call just records the write time and returns false. The first time a new
        /// write time is seen, the stored hash is still null, so that call returns true. Errors
        /// such as a missing file are logged and give false.
        /// </summary>
        public static bool HasApplicationHostChanged()
        {
            bool result = false;
            try
            {
                string path = GetApplicationHostFileLocation();
                FileInfo fInfo = new FileInfo(path);

                if (_ApplicationHostLastModified == null)
                {
                    _ApplicationHostLastModified = fInfo.LastWriteTimeUtc;
                }
                // Both times pass through Truncate with one second, so sub-second differences are
                // ignored. A touch that does not change the content updates the stored time but
                // returns false, because the hash still matches.
                if (_ApplicationHostLastModified.Value.Truncate(TimeSpan.FromSeconds(1)) != fInfo.LastWriteTimeUtc.Truncate(TimeSpan.FromSeconds(1)))
                {
                    //set new values
                    _ApplicationHostLastModified = fInfo.LastWriteTimeUtc;

                    //has the file changed?
                    string checkSum = GetFileCheckSum(path);

                    //the files checksum has changed and we want to load the web apps
                    if (checkSum != _ApplicationHostChecksum
                            || _ApplicationHostChecksum == null)
                    {
                        log.Debug("ApplicationHost changed");
                        result = true;
                    }

                    //save the new checksum
                    _ApplicationHostChecksum = checkSum;
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }

            return result;
        }

        /// <summary>
        /// Returns the MD5 digest as 32 lowercase hex characters: 16 bytes rendered as
        /// dash-separated pairs, with the dashes removed. FileShare.ReadWrite lets the read succeed
        /// while another process has the file open for writing. Exceptions reach the caller.
        /// </summary>
        public static string GetFileCheckSum(string filename)
        {
            string result = null;
            using (var md5 = MD5.Create())
            {
                using (var stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    result = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
                }
            }
            return result;
        }
    }
}
