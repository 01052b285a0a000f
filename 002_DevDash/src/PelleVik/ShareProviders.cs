/*
 * Defines where traces can be saved and listed: a local folder or an online upload endpoint.
 * ShareProviderFactory builds both provider descriptions on each call. GetProvider turns the one
 * matching an id into a FileSystemShare or an OnlineShare over its settings. Both shares list and
 * read traces from a SavedTraceCache folder; they differ in Save, which either writes to disk or
 * posts to the endpoint.
 */
using Newtonsoft.Json;
using Profiler.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace DevDash.PelleVik
{
    public static class ShareProviderFactory
    {
        public static List<ShareProvider> GetProviders()
        {
            // No separator is added before "Traces", so the local data folder is expected to end
            // in one.
            var traceDir = $@"{DevDash.Models.DataManager.GetLocalDataFolder()}Traces\";
            return new List<ShareProvider>
            {
                new ShareProvider
                {
                    Source= ShareSource.FileSystem,
                    Id = "MyDocuments",
                    Name = "My Documents",
                    Description = "Traces are stored in your My Documents/Stackify folder",
                    Settings = new Dictionary<string, string>
                    {
                        {"directory", traceDir}
                    }
                },
                new ShareProvider
                {
                    Source = ShareSource.Stackify,
                    Id = "Online",
                    Name = "Online",
                    Description = "Traces are shared online at traces.example",
                    Settings = new Dictionary<string, string>
                    {
                        {"uploadEndpoint", CLRProfiler.Configs.GetSetting("Uri.TraceUpload") ?? "https://traces.example/api/upload" }
                    }
                }
            };
        }

        /// <summary>
        /// Id matching ignores case. A blank id throws. An unknown id leaves provider null, no case
        /// matches, and null is returned.
        /// </summary>
        public static IShare GetProvider(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentNullException(nameof(id));
            var provider = GetProviders().FirstOrDefault(i => i.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            switch (provider?.Source)
            {
                case ShareSource.FileSystem:
                    return new FileSystemShare(provider.Settings);
                case ShareSource.Stackify:
                    return new OnlineShare(provider.Settings);
            }
            return null;
        }
    }

    public class FileSystemShare : ShareProviderBase
    {
        readonly SavedTraceCache cache;
        /// <summary>
        /// Fails at construction when the settings lack a directory, instead of failing at save
        /// time.
        /// </summary>
        public FileSystemShare(Dictionary<string, string> settings) : base(settings)
        {
            if (!Settings.ContainsKey("directory"))
                throw new KeyNotFoundException("'directory' was not found in the settings");
            cache = new SavedTraceCache(Settings["directory"]);
        }


        /// <summary>
        /// The name is cleaned of invalid file-name characters and rejected if nothing remains. The
        /// trace is written with overwrite set, and the resulting file path is returned.
        /// </summary>
        public override string Save(IProfileRequest trace, JSPerformanceTrace jtrace, string name, IDictionary<string, string> form)
        {
            if (trace == null) throw new ArgumentNullException(nameof(trace));
            name = name.CleanNameForFileSystem();
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));
            var savedTrace = trace.CreateSavedTrace(jtrace);
            cache.SaveToDisk(savedTrace, true);
            return cache.GetPath(savedTrace);
        }

        /// <summary>
        /// Lazy: files are listed and read only as the caller enumerates. Each top-level .trace
        /// file is deserialized as a summary. File and Created come from the file name without its
        /// extension and from its UTC creation time, and files that deserialize to null are
        /// skipped.
        /// </summary>
        public override IEnumerable<SavedTraceSummary> Traces(string filter = null)
        {
            var directory = new DirectoryInfo(cache.GetFolder());
            var files = directory.GetFiles("*.trace", SearchOption.TopDirectoryOnly);
            var serializer = new JsonSerializer();
            foreach (var file in files)
            {
                SavedTraceSummary summary;
                using (var reader = file.OpenText())
                {
                    summary = (SavedTraceSummary)serializer.Deserialize(reader, typeof(SavedTraceSummary));
                }
                if (summary != null)
                {
                    summary.File = Path.GetFileNameWithoutExtension(file.Name);
                    summary.Created = file.CreationTimeUtc;
                    yield return summary;
                }
            }
        }

        /// <summary>
        /// Looks the trace up by name in the same cache folder.
        /// </summary>
        public override SavedTrace Get(string name)
        {
            return cache.GetFromCache(name);
        }
    }

    public class OnlineShare : ShareProviderBase
    {
        readonly SavedTraceCache cache;
        /// <summary>
        /// Online traces are cached directly in the local data folder, not in the Traces subfolder
        /// used by the file-system provider.
        /// </summary>
        public static string GetCacheDirectory()
        {
            return DevDash.Models.DataManager.GetLocalDataFolder();
        }

        public OnlineShare(Dictionary<string, string> settings) : base(settings) {
            cache = new SavedTraceCache(GetCacheDirectory());
        }

        /// <summary>
        /// Blocks on the upload and on reading the reply. A non-success status throws
        /// HttpRequestException, while failures inside the waited tasks surface wrapped in
        /// AggregateException. The reply body is returned as text.
        /// </summary>
        public override string Save(IProfileRequest trace, JSPerformanceTrace jtrace, string name, IDictionary<string, string> form)
        {
            if (trace == null) throw new ArgumentNullException(nameof(trace));
            var savedTrace = trace.CreateSavedTrace(jtrace);
            // A form without a "screenshot" key sends a null screenshot.
            var screenshot = form != null && form.ContainsKey("screenshot") ? form["screenshot"] : null;
            // The endpoint is read only here, so a provider built without uploadEndpoint throws
            // KeyNotFoundException on save.
            var url = Settings["uploadEndpoint"];
            // Sends a JSON object with name, trace and screenshot properties.
            using var content = new StringContent(JsonConvert.SerializeObject(new { name, trace = savedTrace, screenshot }), Encoding.UTF8, "application/json");
            using var client = new HttpClient();
            var post = client.PostAsync(url, content);
            post.Wait();
            using var response = post.Result;
            response.EnsureSuccessStatusCode();
            var read = response.Content.ReadAsStringAsync();
            read.Wait();
            return read.Result;
        }

        /// <summary>
        /// Same listing rule as FileSystemShare, applied to the local data folder.
        /// </summary>
        public override IEnumerable<SavedTraceSummary> Traces(string filter = null)
        {
            var directory = new DirectoryInfo(cache.GetFolder());
            var files = directory.GetFiles("*.trace", SearchOption.TopDirectoryOnly);
            var serializer = new JsonSerializer();
            foreach (var file in files)
            {
                SavedTraceSummary summary;
                using (var reader = file.OpenText())
                {
                    summary = (SavedTraceSummary)serializer.Deserialize(reader, typeof(SavedTraceSummary));
                }
                if (summary != null)
                {
                    summary.File = Path.GetFileNameWithoutExtension(file.Name);
                    summary.Created = file.CreationTimeUtc;
                    yield return summary;
                }
            }
        }
        public override SavedTrace Get(string name)
        {
            return cache.GetFromCache(name);
        }
    }

    /// <summary>
    /// Common base: null settings are rejected, and subclasses read their configuration from
    /// Settings.
    /// </summary>
    public abstract class ShareProviderBase : IShare
    {
        protected readonly Dictionary<string, string> Settings;
        protected ShareProviderBase(Dictionary<string, string> settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));
            Settings = settings;
        }

        public abstract string Save(IProfileRequest request, JSPerformanceTrace jTrace, string name, IDictionary<string, string> form);

        public abstract IEnumerable<SavedTraceSummary> Traces(string filter = null);

        public abstract SavedTrace Get(string name);

    }
}
