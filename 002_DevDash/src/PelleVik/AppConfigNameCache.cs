/*
 * Disk cache of application configuration names for the signed-in user. Each item's Id is mapped
 * to a random GUID that serves as its storage key. The mapping lives in mapping.json inside the
 * user's Applications folder and is loaded once, then kept in memory.
 */
using DevDash.Models;
using Profiler.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace DevDash.PelleVik
{
    public class AppConfigName
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string PhysicalPath { get; set; }
        public string ApplicationType { get; set; }
    }

    public class AppConfigNameCache : DiskCache<AppConfigName>
    {
        private static AppConfigNameCache _instance;
        /// <summary>
        /// Keeps one shared instance per user. When the current account id (or "anonymous" with no
        /// account) differs from the cached instance's id, ignoring case, a fresh cache replaces
        /// it.
        /// </summary>
        public static AppConfigNameCache Instance
        {
            get
            {
                var user = AccountManager.GetAccountInfo();
                if (_instance != null)
                {
                    if (_instance._userid.Equals(user?.Id ?? "anonymous", StringComparison.OrdinalIgnoreCase))
                        return _instance;
                }
                _instance = new AppConfigNameCache(user?.Id ?? "anonymous");
                return _instance;
            }
        }

        string _userid;
        public string FolderPath = string.Empty;
        Dictionary<string, string> mapping = null;
        private AppConfigNameCache(string userid) : base(true, $"prefixuser_{userid}") {
            _userid = userid;
        }

        /// <summary>
        /// Computed once and then cached in FolderPath; the folder is created on first use.
        /// </summary>
        public override string GetFolder()
        {
            if (!string.IsNullOrWhiteSpace(FolderPath))
                return FolderPath;
            FolderPath = DataManager.GetUserDataFolder(_userid) + "\\Applications";
            if (!Directory.Exists(FolderPath))
                Directory.CreateDirectory(FolderPath);
            return FolderPath;
        }

        /// <summary>
        /// Reuses the GUID already mapped to item.Id. Otherwise it draws a new GUID not yet used as
        /// a value, records it and rewrites mapping.json. A null item.Id makes the dictionary
        /// lookup throw.
        /// </summary>
        public override string GetId(AppConfigName item)
        {
            if (item == null) throw new ArgumentNullException("item");
            var paths = GetPaths();

            if (paths.ContainsKey(item.Id))
                return paths[item.Id];

            var id = Guid.NewGuid().ToString();
            while (paths.ContainsValue(id))
                id = Guid.NewGuid().ToString();
            paths[item.Id] = id;
            SetPaths(paths);
            return id;
        }

        /// <summary>
        /// The id here is the item's own Id, translated to its GUID before the base class builds
        /// the path. An unmapped id yields null.
        /// </summary>
        protected override string GetItemPath(string id)
        {
            var map = GetPaths();
            if (!map.ContainsKey(id))
                return null;
            return base.GetItemPath(map[id]);
        }

        /// <summary>
        /// A null result from GetFromCache gives an empty map. The cached dictionary is the same
        /// object that GetId changes before saving it.
        /// </summary>
        private Dictionary<string, string> GetPaths()
        {
            if (mapping == null)
            {
                var file = Path.Combine(this.GetFolder(), "mapping.json");
                return this.mapping = this.GetFromCache<Dictionary<string, string>>(file, false) ?? new Dictionary<string, string>();
            }
            return mapping;
        }

        private void SetPaths(Dictionary<string, string> map)
        {
            var file = Path.Combine(GetFolder(), "mapping.json");
            this.SaveToDisk(map, file, false, true);
        }
    }
}
