/*
 * Serves the custom configuration editor. Its Web API endpoints list and register applications,
 * scan directories for web apps and executables, run an external assembly mapper, and read or save
 * per-application method mappings. Long work runs on background tasks and reports back through the
 * SignalHub context. Replies go to the caller's connection id from the form data, or to every
 * client when none is given. Assembly analysis either replays JSON cached under MapperOutputPath
 * when it is under an hour old, or runs the mapper and forwards each file it reports over a named
 * pipe. Mapping edits read the list through GetConfig, change it, and write it back through
 * SaveConfig.
 */
namespace DevDash.Controllers
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Http;

    using Microsoft.AspNet.SignalR;

    using Models;

    using Newtonsoft.Json;

    using NamedPipeWrapper;

    using PrileRix.Core;
    using PrileRix.Core.Models;

    using PelleVik;
    using static CLRProfiler.Configs;

    public class CustomConfigController : _ApiController
    {
        /// <summary>
        /// Folder the mapper writes its JSON into (it is the mapper's first argument) and that
        /// GetApplicationCache scans. It is fixed from the process's current directory when the
        /// type is first initialized.
        /// </summary>
        private static readonly string MapperOutputPath = $"{Directory.GetCurrentDirectory()}\\Data\\Assemblies";

        [HttpGet, Route("config", Order = 999), NotDemoAuthorize, PremiumAuthorize]
        public HttpResponseMessage Config()
        {
            CustomConfigTokens tokens = new CustomConfigTokens();
            // The page view is recorded, then the editor page is returned, built from
            // pages\customconfig.html with the token set.
            EventTracker.TrackPageView("Custom Config Editor");
            return StaticController.GetFile("pages\\customconfig.html", tokens);
        }

        [HttpPost, Route("config/applications"), NotDemoAuthorize, PremiumAuthorize]
        public HttpResponseMessage GetApplications()
        {
            // The connection id stays empty when the form omits connId or sends null, and an empty
            // id means the reply is broadcast to every client.
            string connId = string.Empty;
            Dictionary<string, string> data = this.Request.ReadAsFormData();
            if (data.ContainsKey("connId")) connId = data["connId"] ?? connId;
            dynamic hub = GlobalHost.ConnectionManager.GetHubContext<SignalHub>();
            dynamic connection = string.IsNullOrWhiteSpace(connId) ? hub.Clients.All : hub.Clients.Client(connId);

            // The null-conditional operator skips the whole chain when no cache instance exists,
            // so nothing is sent. Otherwise each cached application is pushed to the client before
            // the 202 is returned.
            AppConfigNameCache.Instance?.LoadCacheItems().ForEach(i => { connection.registerApplication(new { Id = i.Id, Path = i.PhysicalPath, Name = i.Name, AppType = i.ApplicationType }); });

            return new HttpResponseMessage(HttpStatusCode.Accepted);
        }

        [HttpPost, Route("~/config/applications/{appid}"), NotDemoAuthorize, PremiumAuthorize]
        public HttpResponseMessage LoadApplication(string appid)
        {
            string connId = string.Empty;
            Dictionary<string, string> data = this.Request.ReadAsFormData();
            if (data.ContainsKey("connId")) connId = data["connId"] ?? connId;

            // A blank id gets a 404 with no toast and nothing queued.
            if (string.IsNullOrWhiteSpace(appid))
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            AppConfigNameCache cache = AppConfigNameCache.Instance;
            AppConfigName app = cache.GetFromCache(appid);

            if (cache == null || app == null)
            {
                DataManager.SendToastMessage("Application not found", ToastLevel.Error, connId);
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            string path = app.PhysicalPath;

            // Analysis runs on a background task so the request returns 202 at once; progress and
            // assemblies reach the client over SignalR.
            Task.Factory.StartNew(() => { AnalyzePath(path, connId, appid); });
            return new HttpResponseMessage(HttpStatusCode.Accepted);
        }

        [HttpPost, Route("~/config/path/{*path}"), NotDemoAuthorize, PremiumAuthorize]
        public HttpResponseMessage LoadPath(string path)
        {
            string connId = string.Empty;
            Dictionary<string, string> data = this.Request.ReadAsFormData();
            if (data.ContainsKey("connId")) connId = data["connId"] ?? connId;

            if (string.IsNullOrWhiteSpace(path))
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            // The catch-all route passes the path as typed. An empty appId makes AnalyzePath list
            // its results under '*'.
            Task.Factory.StartNew(() => { AnalyzePath(path, connId, string.Empty); });
            return new HttpResponseMessage(HttpStatusCode.Accepted);
        }

        [HttpGet, Route("~/config/current"), NotDemoAuthorize, PremiumAuthorize]
        public List<ConfigMap> GetDefaultConfig()
        {
            // A null app id selects the default configuration, the one SaveConfig reports as
            // "Default Custom Configuration".
            return GetConfig(null);
        }

        [HttpGet, Route("~/config/current/{appid}"), NotDemoAuthorize, PremiumAuthorize]
        public List<ConfigMap> GetConfig(string appid)
        {
            ConfigCache cache = new ConfigCache(appid);
            // A cache miss yields an empty list rather than null, so AddMapping and RemoveMapping
            // can call list methods on the result.
            return cache.GetFromCache(appid) ?? new List<ConfigMap>();
        }

        [HttpPost, Route("~/config/current"), NotDemoAuthorize, PremiumAuthorize]
        public HttpResponseMessage SaveDefaultMap(List<ConfigMap> value)
        {
            return SaveMap(value, null);
        }

        [HttpPost, Route("~/config/current/{appid}"), NotDemoAuthorize, PremiumAuthorize]
        public HttpResponseMessage SaveMap(List<ConfigMap> value, string appid)
        {
            // Only a missing body is rejected; an empty list is passed on to SaveConfig as it is.
            if (value == null)
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest)
                {
                    ReasonPhrase = "Mapping is missing"
                };
            }
            SaveConfig(value, appid);
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        [HttpPost, Route("~/config/current/mapping/{appid}"), NotDemoAuthorize, PremiumAuthorize]
        public HttpResponseMessage AddMapping(ConfigMap value, string appid)
        {
            List<ConfigMap> config = this.GetConfig(appid);

            // Class plus Method identify a mapping. A duplicate is answered with 302 Found and
            // nothing is saved.
            if (config.Any(i => i.Method == value.Method && i.Class == value.Class))
            {
                return new HttpResponseMessage(HttpStatusCode.Found);
            }

            config.Add(value);

            SaveConfig(config, appid);
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        [HttpDelete, Route("~/config/current/mapping/{appid}"), NotDemoAuthorize, PremiumAuthorize]
        public HttpResponseMessage RemoveMapping(ConfigMap value, string appid)
        {
            List<ConfigMap> config = this.GetConfig(appid);

            // Keeps every entry that differs in Method or Class, so only entries matching both are
            // dropped. When none match, the unchanged list is still saved and 200 returned.
            SaveConfig(config.Where(i => i.Method != value.Method || i.Class != value.Class).ToList(), appid);

            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        [HttpPost, Route("~/config/find/{*pattern}"), NotDemoAuthorize, PremiumAuthorize]
        public HttpResponseMessage DirectorySelector(string pattern)
        {
            string connId = string.Empty;
            Dictionary<string, string> data = this.Request.ReadAsFormData();
            if (data.ContainsKey("connId")) connId = data["connId"] ?? connId;
            // Results are pushed only to this one connection, so a caller with no id is refused.
            if (string.IsNullOrWhiteSpace(connId))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest)
                {
                    ReasonPhrase = "A Connection Id is required"
                };
            }

            // The pattern and id travel as task state in a two-element array; two empty strings
            // stand in if the state is not a string array.
            Task.Factory.StartNew(state =>
            {
                string[] args = state as string[] ?? new[] { String.Empty, String.Empty };
                string path = (args[0] ?? "").Replace("/", "\\").Replace("\\\\", "\\");
                string targetConnId = args[1];
                dynamic hub = GlobalHost.ConnectionManager.GetHubContext<SignalHub>();
                dynamic connection = hub.Clients.Client(targetConnId);
                if (path.EndsWith("\\"))
                {
                    path = path.Substring(0, path.Length - 1);
                }

                // A bare drive gets a root suffix: 'C' becomes 'C:\', and 'C:' becomes 'C::\',
                // which the '::' collapse turns into 'C:\'. 'C:/Apps/' has already become
                // 'C:\Apps' above.
                if (!path.Contains(":\\") && !path.Contains("\\"))
                {
                    path += ":\\";
                }

                path = path.Replace("::", ":");

                // Every exit sends done = true with the original pattern so the client can match
                // the reply and stop waiting.
                if (!Directory.Exists(path))
                {
                    DataManager.SendToastMessage($"Directory {path} not found", ToastLevel.Error, targetConnId);
                    connection.directoryFound(new { pattern = args[0], done = true });
                    return;
                }

                try
                {
                    // FindApps is lazy, so directory errors surface while it is enumerated here
                    // inside the try. Each hit is sent as its own message with a one-element apps
                    // array.
                    FindApps(path).ForEach((i) => { connection.directoryFound(new { pattern = args[0], apps = new[] { i } }); });
                    connection.directoryFound(new { pattern = args[0], done = true });
                }
                catch
                {
                    // Results already sent stay on the client; the catch only reports the failure
                    // and closes the search.
                    DataManager.SendToastMessage($"Path {path} is invalid", ToastLevel.Error, targetConnId);
                    connection.directoryFound(new { pattern = args[0], done = true });
                }

            }, new[] { pattern, connId });

            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        [HttpPut, Route("~/config/applications/{*path}"), NotDemoAuthorize, PremiumAuthorize]
        public HttpResponseMessage AddApplication(string path)
        {
            string connId = string.Empty;
            Dictionary<string, string> data = this.Request.ReadAsFormData();
            if (data.ContainsKey("connId")) connId = data["connId"] ?? connId;

            // The new application is announced only to this connection, so an id is required.
            if (string.IsNullOrWhiteSpace(connId))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest)
                {
                    ReasonPhrase = "A Connection Id is required"
                };
            }
            // Forward slashes from the route become backslashes and doubled ones collapse.
            path = path.Replace("/", "\\").Replace("\\\\", "\\");

            DirectoryInfo info = new DirectoryInfo(path);

            if (!info.Exists)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    ReasonPhrase = $"Could not find an application at {path}"
                };
            }
            // Same web-app test as FindApps: at least one .dll anywhere under bin plus a
            // web.config at the top level.
            bool hasBin = Directory.Exists(Path.Combine(path, "bin")) && info.EnumerateFiles("bin/*.dll", SearchOption.AllDirectories).Any();
            bool hasConfig = info.EnumerateFiles("web.config", SearchOption.TopDirectoryOnly).Any();

            if (hasBin && hasConfig)
            {
                string appName = info.Name;
                string env = string.Empty;
                string appType = "IIS Express";
                try
                {
                    // Opens web.config as a mapped configuration file to read appSettings. Any
                    // failure is swallowed and the folder name stays the app name.
                    Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(path, "web.config") }, ConfigurationUserLevel.None);
                    if (configuration.AppSettings != null)
                    {
                        foreach (KeyValueConfigurationElement setting in configuration.AppSettings.Settings)
                        {
                            // Keys are compared ignoring case, and a matching name key replaces
                            // the folder name.
                            if (setting.Key.Equals("Stackify.AppName", StringComparison.CurrentCultureIgnoreCase)) appName = setting.Value;
                            else if (setting.Key.Equals("Stackify.Environment", StringComparison.CurrentCultureIgnoreCase)) env = setting.Value;
                        }
                    }
                }
                catch { }
                // The id comes only from the path, so adding the same folder again yields the same
                // id.
                string appId = GetPathId(path);

                AppConfigNameCache cache = AppConfigNameCache.Instance;
                AppConfigName name = new AppConfigName() { Name = appName, ApplicationType = appType, Id = appId, PhysicalPath = path };
                cache.SaveToDisk(name, true);

                var res = new { Id = appId, Path = path, Name = appName, AppType = name.ApplicationType };

                // The new entry is pushed to the caller over SignalR and also returned as JSON in
                // the response body.
                dynamic hub = GlobalHost.ConnectionManager.GetHubContext<SignalHub>();
                dynamic connection = hub.Clients.Client(connId);
                connection.registerApplication(res);

                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(res), Encoding.UTF8, "application/json")
                };
            }
            // Reached when the folder is not a web app. The first .exe not ending in .vshost.exe
            // is registered whether or not it has a .config, and the method returns on it.
            List<FileInfo> executables = info.EnumerateFiles("*.exe").ToList();

            foreach (FileInfo executable in executables)
            {
                if (!executable.FullName.EndsWith(".vshost.exe"))
                {
                    bool hasConfigFile;
                    try
                    {
                        // An error while checking for the config file skips this executable.
                        hasConfigFile = new FileInfo(string.Format("{0}.config", executable.FullName)).Exists;
                    }
                    catch { continue; }

                    string appName = Path.GetFileNameWithoutExtension(executable.FullName);
                    string env = string.Empty;
                    string appType = "Executable";
                    if (hasConfigFile)
                    {
                        try
                        {
                            // OpenExeConfiguration takes the executable path and reads the .config
                            // beside it.
                            Configuration configuration = ConfigurationManager.OpenExeConfiguration(executable.FullName);
                            if (configuration.AppSettings != null)
                            {
                                foreach (KeyValueConfigurationElement setting in configuration.AppSettings.Settings)
                                {
                                    if (setting.Key.Equals("Stackify.AppName", StringComparison.CurrentCultureIgnoreCase)) appName = setting.Value;
                                    else if (setting.Key.Equals("Stackify.Environment", StringComparison.CurrentCultureIgnoreCase)) env = setting.Value;
                                }
                            }
                        }
                        catch { }
                    }
                    // The id is built from the folder path, not the executable name, as for web
                    // apps.
                    string appId = GetPathId(path);

                    AppConfigNameCache cache = AppConfigNameCache.Instance;
                    AppConfigName name = new AppConfigName() { Name = appName, ApplicationType = appType, Id = appId, PhysicalPath = path };
                    cache.SaveToDisk(name, true);

                    var res = new { Id = appId, Path = path, Name = appName, AppType = name.ApplicationType };

                    dynamic hub = GlobalHost.ConnectionManager.GetHubContext<SignalHub>();
                    dynamic connection = hub.Clients.Client(connId);
                    connection.registerApplication(res);

                    return new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content = new StringContent(JsonConvert.SerializeObject(res), Encoding.UTF8, "application/json")
                    };
                }
            }


            // No web app and no qualifying executable was found in the folder.
            return new HttpResponseMessage(HttpStatusCode.NotFound)
            {
                ReasonPhrase = $"Could not find an application at {path}"
            };
        }

        /// <summary>
        /// Walks the tree depth first as a lazy iterator. C# forbids yield return inside a try with
        /// a catch, so each risky step assigns inside its own try and the branch ends quietly on
        /// failure. Results already yielded are kept. A folder can yield one web-app result and one
        /// executable result per .exe with a .config, all with the same path. Its subfolders are
        /// searched either way.
        /// </summary>
        private static IEnumerable<SearchResult> FindApps(string path)
        {
            // Ignored system folders end this branch before any disk access.
            if (IgnorePath(path)) yield break;
            bool exists;
            try { exists = Directory.Exists(path); }
            catch { yield break; }
            if (!exists) yield break;

            DirectoryInfo info;
            try { info = new DirectoryInfo(path); }
            catch { yield break; }

            bool isApp;
            try { isApp = Directory.Exists(Path.Combine(path, "bin")) && info.EnumerateFiles("bin/*.dll", SearchOption.AllDirectories).Any(); }
            catch { yield break; }

            if (isApp)
            {
                bool isWeb;
                try { isWeb = info.EnumerateFiles("web.config", SearchOption.TopDirectoryOnly).Any(); }
                catch { yield break; }
                if (isWeb)
                {
                    // The trailing backslash is trimmed so results compare alike; a drive root
                    // 'C:\' is reported as 'C:'.
                    string appPath = path;
                    if (appPath.EndsWith("\\"))
                    {
                        appPath = appPath.Substring(0, appPath.Length - 1);
                    }
                    yield return new SearchResult
                    {
                        path = appPath,
                        webApp = true
                    };
                }
            }

            List<FileInfo> executables;
            bool isExe;
            try
            {
                executables = info.EnumerateFiles("*.exe").ToList();
                isExe = executables.Any();
            }
            catch { yield break; }

            if (isExe)
            {
                foreach (FileInfo executable in executables)
                {
                    // .vshost.exe helpers are skipped, and only executables with a matching
                    // '.exe.config' count.
                    if (!executable.FullName.EndsWith(".vshost.exe"))
                    {
                        bool hasConfigFile;
                        try { hasConfigFile = new FileInfo(string.Format("{0}.config", executable.FullName)).Exists; }
                        catch { continue; }
                        if (hasConfigFile)
                        {
                            string appPath = path;
                            if (appPath.EndsWith("\\"))
                            {
                                appPath = appPath.Substring(0, appPath.Length - 1);
                            }
                            yield return new SearchResult
                            {
                                path = appPath,
                                executable = true
                            };
                        }
                    }
                }
            }

            IEnumerable<DirectoryInfo> dirs;
            try { dirs = info.EnumerateDirectories(); }
            catch { yield break; }

            foreach (DirectoryInfo dir in dirs)
            {
                IEnumerable<SearchResult> apps;
                // Recursion: each subfolder's results are yielded in turn.
                try { apps = FindApps(dir.FullName); }
                catch { continue; }
                foreach (SearchResult app in apps)
                {
                    yield return app;
                }
            }
        }

        /// <summary>
        /// Uses exact, case-insensitive comparisons with the Windows, CD burning and internet cache
        /// special folders, and also skips any path ending in $Recycle.Bin. A path inside one of
        /// those folders does not match these checks.
        /// </summary>
        private static bool IgnorePath(string path)
        {
            if (path.EndsWith("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)) return true;
            if (Environment.GetFolderPath(Environment.SpecialFolder.Windows).Equals(path, StringComparison.OrdinalIgnoreCase)) return true;
            if (Environment.GetFolderPath(Environment.SpecialFolder.CDBurning).Equals(path, StringComparison.OrdinalIgnoreCase)) return true;
            if (Environment.GetFolderPath(Environment.SpecialFolder.InternetCache).Equals(path, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Writes the list to the ConfigCache for the app id and tells the user with a success
        /// toast. It requests an IIS restart for the default configuration and for apps of type
        /// 'iis'. Other apps only get a message asking for a manual restart.
        /// </summary>
        private static void SaveConfig(List<ConfigMap> config, string appid)
        {
            AppConfigNameCache appcache = AppConfigNameCache.Instance;
            string message = "Default Custom Configuration has been saved";
            bool needsRestart = false;

            AppConfigName app = appcache.GetFromCache(appid);
            ConfigCache cache = new ConfigCache(appid);

            // A blank id, or one unknown to the app cache, is handled as the default
            // configuration.
            if (appcache == null || String.IsNullOrWhiteSpace(appid) || app == null)
            {
                needsRestart = true;
            }
            else
            {
                message = $"Custom Configuration for {app.Name} has been saved";
                if (app.ApplicationType.Equals("iis", StringComparison.OrdinalIgnoreCase))
                {
                    needsRestart = true;
                }
                else
                {
                    message = $"Custom Configuration for {app.Name} has been saved, Please restart the application.";
                }
            }
            // The save and the toast both happen before the restart handler is invoked.
            cache.SaveToDisk(config, true);
            DataManager.SendToastMessage(message, ToastLevel.Success, null);

            // The restart happens only when a handler is registered on
            // PrefixEventManager.RestartIIS.
            if (needsRestart && PrefixEventManager.RestartIIS != null)
            {
                PrefixEventManager.RestartIIS.Invoke();
            }
        }

        /// <summary>
        /// Reports progress through analyzationProgress: 1 and 2 while checking the cache, then
        /// percentages from the mapper or the cache replay, and 0 when finished. force = true skips
        /// the cache check.
        /// </summary>
        private static void AnalyzePath(string path, string connId, string appId, bool force = false)
        {
            dynamic hub = GlobalHost.ConnectionManager.GetHubContext<SignalHub>();
            dynamic connection = string.IsNullOrWhiteSpace(connId) ? hub.Clients.All : hub.Clients.Client(connId);
            connection.analyzationProgress(new { progress = 1 });

            Dictionary<string, DateTime> files = GetApplicationCache(path);
            connection.analyzationProgress(new { progress = 2 });

            if (files.Count > 0)
            {
                // The newest contents.json decides. For example, a file last written at 10:30 UTC
                // is reused until 11:30 UTC, after which the mapper runs again.
                DateTime last = files.Max(i => i.Value);
                if (!force && last.AddHours(1) >= DateTime.UtcNow)
                {
                    LoadApplicationCache(connId, appId, files);
                    connection.analyzationProgress(new { progress = 0 });
                    return;
                }
            }

            string appName = "--";

            AppConfigNameCache cache = AppConfigNameCache.Instance;
            AppConfigName app = cache.GetFromCache(appId);
            // A blank app id is listed under '*' with the name '--'. An id unknown to the cache
            // uses the id itself as its name.
            if (String.IsNullOrWhiteSpace(appId))
            {
                appId = "*";
            }
            else if (cache == null || app == null)
            {
                appName = appId;
            }
            else
            {
                appName = app.Name;
            }

            // Settings can override the mapper executable, its argument template and the pipe
            // name; a null setting falls back to the default.
            string mapper = GetSetting("AssemblyMapper") ?? "AssemblyMapper.exe";
            string mapperArgs = GetSetting("AssemblyMapperArgs") ?? "-d \"{0}\" \"{1}\"";
            string pipeline = GetSetting("AssemblyMapperPipeline") ?? "StackifyAssemblyMapper";

            // A value with no ':' is taken as relative, so 'AssemblyMapper.exe' becomes the tools
            // folder of the current directory plus that name.
            if (!mapper.Contains(":")) mapper = $"{Directory.GetCurrentDirectory()}\\tools\\{mapper}";

            NamedPipeServer<Tuple<int, string>> pipe = null;
            try
            {
                // The pipe server starts before the mapper process. Each message carries a
                // progress value and the path of a JSON file the mapper has written.
                pipe = new NamedPipeServer<Tuple<int, string>>(pipeline);
                pipe.Error += PrileRix.Core.Log.Error;
                pipe.ClientMessage += (conn, message) =>
                {
                    try
                    {
                        // Each reported file is parsed and forwarded to the client; errors in one
                        // message are swallowed so later messages are still handled.
                        if (new FileInfo(message.Item2).Exists)
                        {
                            EvaluateAssembly(appId, message.Item2, connection, appName);
                        }
                        connection.analyzationProgress(new { progress = message.Item1, status = "Loading Assemblies..." });
                    }
                    catch { }
                };
                pipe.Start();

                // Both paths are escaped because the default template wraps each placeholder in
                // double quotes.
                string args = String.Format(mapperArgs, EscapeArgument(MapperOutputPath), EscapeArgument(path));
                PrileRix.Core.Log.Info($"Mapping Assemblies => {mapper} {args}");

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    Arguments = args,
                    ErrorDialog = false,
                    FileName = mapper,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // A null process means none was started: the user is warned and the pipe stopped.
                Process process = Process.Start(psi);
                if (process == null)
                {
                    DataManager.SendToastMessage("Error analyzing assemblies for app", ToastLevel.Error, connId);
                    pipe.Stop();
                    return;
                }
                // Blocks this background thread until the mapper exits; pipe messages are handled
                // meanwhile through ClientMessage, and progress 0 then marks completion.
                process.WaitForExit();
                process.Dispose();
                connection.analyzationProgress(new { progress = 0 });
            }
            catch (Exception ex)
            {
                PrileRix.Core.Log.Error($"Error analyzing assemblies {path}", ex);
                DataManager.SendToastMessage("Error analyzing assemblies for app", ToastLevel.Error, connId);
            }
            finally
            {
                // The finally block stops the pipe on every path, including the early return and
                // exceptions.
                pipe?.Stop();
            }
        }

        /// <summary>
        /// Escapes a value for a double-quoted Windows command-line argument. Backslashes before a
        /// quote are doubled and the quote itself is escaped. Other backslashes stay as they are,
        /// and trailing backslashes are doubled so they cannot escape the closing quote.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(value)) return value;
            StringBuilder sb = new StringBuilder();
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Before a quote, n backslashes become 2n+1, so a\"b with one backslash becomes
                // a\\\"b; elsewhere the run is copied as counted.
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // The trailing run is doubled: C:\a b\ ends as C:\a b\\, so the closing quote of the
            // template stays a quote.
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        /// <summary>
        /// Replays cached mapper output without running the mapper. The display name comes from
        /// ProfilerSettings.CachedWebApps, not from the app cache that AnalyzePath uses.
        /// </summary>
        private static void LoadApplicationCache(string connId, string appId, Dictionary<string, DateTime> files)
        {
            string appName = "--";

            ConcurrentDictionary<string, DeviceAppInfo> data = ProfilerSettings.CachedWebApps;

            if (String.IsNullOrWhiteSpace(appId))
            {
                appId = "*";
            }
            else if (data == null || !data.ContainsKey(appId))
            {
                appName = appId;
            }
            else
            {
                appName = data[appId].Z01_DisplayName;
            }

            IHubContext context = GlobalHost.ConnectionManager.GetHubContext<SignalHub>();
            dynamic connection = String.IsNullOrWhiteSpace(connId) ? context.Clients.All : context.Clients.Client(connId);

            double loaded = 0;
            // Progress counts every entry, including one whose file has gone, so the 3rd of 4
            // files reports 75. It is sent only after an assembly loads successfully.
            double total = files.Count;
            foreach (var file in files)
            {
                loaded++;
                if (new FileInfo(file.Key).Exists)
                {
                    if (!(EvaluateAssembly(appId, file.Key, connection, appName) == false))
                    {
                        connection.analyzationProgress(new { progress = Convert.ToInt32((loaded / total) * 100), status = "Loading Assemblies..." });
                    }
                }
            }
        }

        /// <summary>
        /// Parses one mapper JSON file, whose path is in contents, into an AssemblyMap and sends it
        /// to the client: first the assembly with its type count, then its types. Returns false and
        /// sends nothing when the file cannot be read or parsed or holds null.
        /// </summary>
        private static bool EvaluateAssembly(string appId, string contents, dynamic connection, string appName)
        {
            AssemblyMap map;
            try
            {
                using (StreamReader reader = File.OpenText(contents))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    map = (AssemblyMap)serializer.Deserialize(reader, typeof(AssemblyMap));
                }
            }
            catch
            {
                return false;
            }

            if (map == null) return false;

            connection.registerAssembly(new { appId, map.name, map.fullname, map.version, appName, map.path, map.dependencies, types = map.types.Length });

            // Types go through InSetsOf(50), and each resulting chunk is sent as one registerType
            // call.
            var chunks = map.types.Select(i => new { appId, assembly = map.fullname, type = i.name, methods = i.methods, inheritance = i.inheritance, interfaces = i.interfaces }).InSetsOf(50);
            foreach (var chunk in chunks)
            {
                connection.registerType(chunk);
            }

            return true;
        }

        /// <summary>
        /// Finds cached mapper output for every folder under appFolder, including appFolder itself,
        /// and returns each contents.json path with its last write time in UTC. An empty result,
        /// from a missing folder or no cache, makes AnalyzePath run the mapper.
        /// </summary>
        private static Dictionary<string, DateTime> GetApplicationCache(string appFolder)
        {
            Dictionary<string, DateTime> files = new Dictionary<string, DateTime>();
            if (!Directory.Exists(appFolder)) return files;
            // Creates the output folder first so the file search below does not fail on the first
            // run.
            Directory.CreateDirectory(MapperOutputPath);
            List<string> dirs;
            // A subfolder that cannot be read yields an empty result too, so the mapper runs
            // inside AnalyzePath's try and any error reaches the user.
            try { dirs = Directory.EnumerateDirectories(appFolder, "*", SearchOption.AllDirectories).ToList(); }
            catch (UnauthorizedAccessException) { return files; }
            dirs.Add(appFolder);

            string hashName;
            foreach (string path in dirs)
            {
                // Cache files are matched by a suffix built from the hash of the lowercased folder
                // path, with '-' replaced. A hash of -123 gives '._123', and a file X._123.json
                // then points to X._123\contents.json in the same folder.
                hashName = $".{path.ToLower().GetHashCode()}".Replace("-", "_");

                List<string> folderFiles = Directory.EnumerateFiles(MapperOutputPath, $"*{hashName}.json").ToList();
                foreach (string folderFile in folderFiles)
                {
                    string file = $"{Path.GetDirectoryName(folderFile)}\\{Path.GetFileNameWithoutExtension(folderFile)}\\contents.json";
                    FileInfo info = new FileInfo(file);
                    // Only entries whose contents.json exists are returned.
                    if (info.Exists)
                    {
                        files.Add(file, info.LastWriteTimeUtc);
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// The drive separator becomes '~', other backslashes become '_', then the result is
        /// lowercased; C:\Apps\Site gives c~apps_site.
        /// </summary>
        private static string GetPathId(string path)
        {
            return path.Replace(":\\", "~").Replace("\\", "_").ToLower();
        }

        /// <summary>
        /// Payload of each directoryFound hit, with lowercase property names as the client receives
        /// them. webApp marks a bin-plus-web.config folder, and executable marks an .exe with a
        /// .config.
        /// </summary>
        private class SearchResult
        {
            public string path { get; set; }
            public bool webApp { get; set; }
            public bool executable { get; set; }
        }

    }
}
