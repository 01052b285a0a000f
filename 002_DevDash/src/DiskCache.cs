/*
 * Stores objects of one type as JSON files in a folder chosen by a subclass, one file per item,
 * named from the subclass's id with a .json extension, or .cache when RSA encryption is on. A
 * write serializes the item, then writes the JSON as is or encrypts it in chunks, each stored as
 * Base64 text followed by a space. Reads undo whichever form the constructor chose. Every read,
 * write and delete of a path runs under a per-path lock object from a static dictionary shared by
 * all instances of the same DiskCache<T>.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace DevDash
{
    /// <summary>
    /// Subclasses supply the folder and each item's id; the base class builds every path from them
    /// as folder, backslash, id and extension.
    /// </summary>
    public abstract class DiskCache<T> where T : class
    {
        /// <summary>
        /// Maps each file path to the object locked around that file's reads, writes and deletes.
        /// Being static in a generic class, there is one dictionary per closed type T.
        /// </summary>
        protected static Dictionary<string, object> lockers = new Dictionary<string, object>();

        protected readonly bool UseEncryption;
        protected readonly string ContainerName;
        protected readonly RSACryptoServiceProvider RsaProvider;

        /// <summary>
        /// The container name selects the CSP key container holding the RSA key, which is created
        /// there if absent. Files written under one container can be decrypted only by a provider
        /// opened on the same container.
        /// </summary>
        protected DiskCache(bool useEncryption = false, string containerName = null)
        {
            if (useEncryption && string.IsNullOrWhiteSpace(containerName))
                throw new ArgumentNullException(nameof(containerName), "Must be provided if using encryption");

            UseEncryption = useEncryption;
            ContainerName = containerName;
            // Returns before creating a provider, so RsaProvider is null whenever UseEncryption is
            // false.
            if (!useEncryption) return;
            CspParameters cspParams = new CspParameters { KeyContainerName = ContainerName };
            RsaProvider = new RSACryptoServiceProvider(cspParams);
        }

        public abstract string GetFolder();
        public abstract string GetId(T item);

        #region Math

        /// <summary>
        /// Reads the whole file under the path's lock and decrypts after releasing it. Each
        /// space-separated Base64 part is RSA-decrypted with PKCS#1 v1.5 padding (the false
        /// argument) and decoded as UTF-16. The parts are joined in order before deserializing, so
        /// chunks of 40, 40 and 20 chars come back as the 100-char JSON string.
        /// </summary>
        private TOut GetFromDiskEncrypted<TOut>(string path)
        {

            string json;
            lock (GetLocker(path))
            {
                using (FileStream fs = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                using (StreamReader sr = new StreamReader(fs)) json = sr.ReadToEnd();
            }

            // RemoveEmptyEntries drops the empty entry after the trailing space that every write
            // leaves.
            string[] encryptedParts = json.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            string result = string.Empty;
            result = encryptedParts.Aggregate(result,
                                      (current, part) => current + Encoding.Unicode.GetString(RsaProvider.Decrypt(Convert.FromBase64String(part), false)));

            return JsonConvert.DeserializeObject<TOut>(result);
        }

        /// <summary>
        /// Uses the path derived from the item's id and the instance's encryption setting.
        /// </summary>
        public void SaveToDisk(T item, bool overwrite = true)
        {
            SaveToDisk(item, GetItemPath(item), UseEncryption, overwrite);
        }

        /// <summary>
        /// A null item throws ArgumentNullException. When overwrite is false and the file exists,
        /// the method returns without writing. Serialization happens before the lock, so only the
        /// file work waits on other threads.
        /// </summary>
        protected void SaveToDisk<TIn>(TIn item, string path, bool useEncryption, bool overwrite)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));
            if (!overwrite && File.Exists(path)) return;
            string json = JsonConvert.SerializeObject(item);

            lock (GetLocker(path))
            {
                // Creates any missing directories before the file is opened.
                EnsurePath(new FileInfo(path).Directory);

                // FileMode.OpenOrCreate does not truncate, so deleting first keeps old, longer
                // content from surviving past the new text. When overwrite is false the file was
                // absent at the check above.
                if (overwrite)
                    File.Delete(path);

                if (useEncryption)
                {
                    using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                    using (StreamWriter sw = new StreamWriter(fs))
                        while (json.Length > 0)
                        {
                            // Plaintext goes in chunks of 40 chars, which is 80 bytes in UTF-16,
                            // small enough for one PKCS#1 v1.5 RSA block; a 100-char JSON string
                            // becomes blocks of 40, 40 and 20. A chunk takes 39 where the 40th char
                            // would split a surrogate pair, which each block must keep whole.
                            int take = json.Length > 40 && char.IsHighSurrogate(json[39]) ? 39 : Math.Min(40, json.Length);
                            string next40 = json.Substring(0, take);
                            json = json.Length > take ? json.Substring(take) : string.Empty;
                            // Each chunk is encrypted on its own and written as Base64 plus a
                            // space, the separator the read path splits on.
                            sw.Write(Convert.ToBase64String(RsaProvider.Encrypt(Encoding.Unicode.GetBytes(next40), false)) + " ");
                        }
                    // Skips the plain JSON write below.
                    return;
                }
                using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                using (StreamWriter sw = new StreamWriter(fs)) sw.Write(json);

                
            }
        }

        /// <summary>
        /// Recurses up to the first existing ancestor, then creates each missing directory on the
        /// way back down, parent before child.
        /// </summary>
        private void EnsurePath(DirectoryInfo directory)
        {
            if (directory.Exists) return;
            EnsurePath(directory.Parent);
            directory.Create();
        }

        /// <summary>
        /// A null, empty or whitespace id returns null without touching the disk.
        /// </summary>
        public T GetFromCache(string id)
        {
            return string.IsNullOrWhiteSpace(id) ? null : GetFromCache<T>(GetItemPath(id), UseEncryption);

        }

        /// <summary>
        /// A missing file yields default(TOut), which is null for reference types.
        /// </summary>
        protected TOut GetFromCache<TOut>(string path, bool useEncryption)
        {
            if (!File.Exists(path))
                return default(TOut);

            return !useEncryption ? GetFromDisk<TOut>(path) : GetFromDiskEncrypted<TOut>(path);
        }

        /// <summary>
        /// Runs under the path's lock. A missing file is not an error.
        /// </summary>
        public void DeleteFromCache(string id)
        {
            string path = GetItemPath(id);
            lock (GetLocker(path))
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
        }

        /// <summary>
        /// Deletes each item's file by its id. Items that have no file are passed over without
        /// error.
        /// </summary>
        public void PurgeDiskCache(IEnumerable<T> items)
        {
            foreach (T item in items)
                DeleteFromCache(GetId(item));
        }

        /// <summary>
        /// The predicate gets each item and its zero-based position. Matches are collected first
        /// and then deleted through the overload above. For example, the predicate (item, i) =&gt;
        /// i &gt;= 10 deletes the files of every item after the first ten.
        /// </summary>
        public void PurgeDiskCache(IEnumerable<T> items, Func<T, int, bool> dodelete)
        {
            List<T> toDelete = new List<T>();
            int i = 0;
            foreach (T item in items)
            {
                if (dodelete(item, i))
                    toDelete.Add(item);
                i++;
            }

            PurgeDiskCache(toDelete);
        }

        /// <summary>
        /// Lists only files with the current mode's extension, so files of the other mode are
        /// ignored. Directory.GetFiles throws if the folder is missing. doDelete sees each path
        /// with its index in the listing, and a match deletes the file without loading it. The
        /// index counts every file, deleted or loaded. onLoad runs for each item right after it is
        /// added to the result.
        /// </summary>
        public List<T> LoadCacheItems(Action<T> onLoad = null, Func<string, int, bool> doDelete = null)
        {
            List<T> result = new List<T>();

            string[] paths = Directory.GetFiles(GetFolder(), !UseEncryption ? "*.json" : "*.cache");

            int i = 0;
            foreach (string path in paths)
            {
                if (doDelete != null && doDelete(path, i))
                {
                    File.Delete(path);
                    i++;
                    continue;
                }

                T item = !UseEncryption ? GetFromDisk<T>(path) : GetFromDiskEncrypted<T>(path);

                result.Add(item);
                if (onLoad != null) onLoad(item);
                i++;
            }

            return result;
        }

        #endregion math

        #region staticmath

        /// <summary>
        /// Reads the full file under the path's lock and deserializes after releasing it.
        /// </summary>
        private static TOut GetFromDisk<TOut>(string path)
        {
            string json;
            lock (GetLocker(path))
            {
                using (FileStream fs = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                using (StreamReader sr = new StreamReader(fs)) json = sr.ReadToEnd();

            }

            return JsonConvert.DeserializeObject<TOut>(json);
        }

        /// <summary>
        /// Reads and adds under the lock, since the Dictionary is not safe to read while another
        /// thread adds to it; so every thread gets the one locker of a path.
        /// </summary>
        private static object GetLocker(string path)
        {
            lock (lockers)
            {
                if (!lockers.ContainsKey(path))
                    lockers.Add(path, new Object());
                return lockers[path];
            }
        }

        #endregion staticmath

        #region virtual methods

        /// <summary>
        /// Builds folder\id.json, or folder\id.cache with encryption on. For example, folder C:\c
        /// and id 42 give C:\c\42.cache. The id is inserted as given.
        /// </summary>
        protected virtual string GetItemPath(string id)
        {
            return $"{GetFolder()}\\{id}.{(!UseEncryption ? "json" : "cache")}";
        }

        /// <summary>
        /// Same shape as the id overload, with the id taken from GetId. Overriding one overload
        /// does not change the other.
        /// </summary>
        protected virtual string GetItemPath(T item)
        {
            return $"{GetFolder()}\\{GetId(item)}.{(!UseEncryption ? "json" : "cache")}";
        }

        #endregion virtual methods
    }
}
