/*
 * Provides shared helpers: key-based diffing of two collections into added, deleted and modified
 * entries, and an in-place merge that maps items of an update type onto a List of the source type.
 * Version strings are ordered through System.Version, with SNAPSHOT builds ranked below releases.
 * IP addresses get byte-wise ordering and inclusive range checks, including for the addresses the
 * local host name resolves to. Configuration settings are read through a singleton backed by a
 * process-wide cache, and two client-context providers keep identity either in the logical call
 * context or from a decoded link token. The comparers keep their delegates between calls,
 * MergeDelta changes the list it is given, and a StringWriter subclass forwards written text to
 * log4net at Debug level.
 */
namespace Knock.Tools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using AgentDataContracts;

    /// <summary>
    /// Diffs two collections of one type: items are paired by the key the selector returns, and
    /// paired items are checked by the content comparer. Each lookup is a linear scan, so GetDelta
    /// does work proportional to the product of the two sizes.
    /// </summary>
    public class CollectionComparer<TData> where TData : new()
    {
        /// <summary>
        /// Both delegates are required and kept for the life of the instance; a null one throws
        /// ArgumentNullException naming the parameter.
        /// </summary>
        public CollectionComparer(Func<TData, object> sourceCollectionKeySelector, Func<TData, TData, bool> contentComparer)
        {

            if (sourceCollectionKeySelector == null)
            {
                throw new ArgumentNullException("sourceCollectionKeySelector");
            }

            if (contentComparer == null)
            {
                throw new ArgumentNullException("contentComparer");
            }

            this._keySelector = sourceCollectionKeySelector;
            this._dataComparer = contentComparer;
        }

        /// <summary>
        /// The result holds Added entries for update items whose key has no match in
        /// primaryCollection, then Deleted entries for primary items with no match in updateSource,
        /// then Modified entries for pairs the content comparer reports as different. Example:
        /// primary keys {1,2}, update keys {2,3}, item 2 changed: the result is Added 3, Deleted 1,
        /// Modified 2. Each collection is enumerated once per item of the other, so a lazily
        /// generated sequence is regenerated on every scan.
        /// </summary>
        public CollectionItemChangeSet<TData> GetDelta(IEnumerable<TData> primaryCollection, IEnumerable<TData> updateSource)
        {

            if (primaryCollection == null)
            {
                throw new ArgumentNullException("primaryCollection");
            }

            if (updateSource == null)
            {
                throw new ArgumentNullException("updateSource");
            }

            CollectionItemChangeSet<TData> changeSet = new CollectionItemChangeSet<TData>();

            // The query is deferred; it scans primaryCollection for each update item only when it
            // is enumerated.
            IEnumerable<CollectionItemChange<TData>> newItems =
                updateSource.Where(
                    mod =>
                    primaryCollection.FirstOrDefault(item => this.KeysAreEqual(item, mod)) == null).Select(
                        mod => new CollectionItemChange<TData> { Item = mod, ChangeType = ItemDeltaType.Added });

            changeSet.AddRange(newItems);

            IEnumerable<CollectionItemChange<TData>> deletedItems =
                primaryCollection.Where(
                    item =>
                    updateSource.FirstOrDefault(mod => this.KeysAreEqual(item, mod)) == null).Select(
                        item => new CollectionItemChange<TData> { Item = item, ChangeType = ItemDeltaType.Deleted });

            changeSet.AddRange(deletedItems);

            foreach (TData item in primaryCollection)
            {
                // Only the first update item with a matching key is compared; later update items
                // with the same key produce no entry, because they are neither unmatched nor
                // compared.
                TData mod = updateSource.FirstOrDefault(m => this.KeysAreEqual(item, m));
                if (mod != null && !_dataComparer(item, mod))
                {
                    // The Modified entry carries the update item, not the primary one, so the
                    // caller receives the new content.
                    changeSet.Add(new CollectionItemChange<TData> { ChangeType = ItemDeltaType.Modified, Item = mod });
                }
            }

            return changeSet;
        }

        /// <summary>
        /// Keys are compared with object.Equals on the boxed values, so 5 and 5 as int match, but
        /// an int 5 and a long 5 do not. A primary item with a null key matches nothing: GetDelta
        /// then reports it as Deleted and never compares its content.
        /// </summary>
        private bool KeysAreEqual(TData item, TData mod)
        {
            var isEqual = false;

            if (_keySelector(item) != null)
                isEqual = _keySelector(item).Equals(_keySelector(mod));

            return isEqual;
        }

        private Func<TData, TData, bool> _dataComparer;
        private Func<TData, object> _keySelector;
    }


}
namespace Knock.Tools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using AgentDataContracts;

    /// <summary>
    /// Merges an update sequence of a different type into a List of the source type in place: items
    /// are paired by two key selectors, changed pairs are overwritten through the content mapper,
    /// unmatched update items become new source items, and unmatched source items are removed.
    /// </summary>
    public class CollectionComparer<TSource, TUpdate> where TSource : new()
    {
        /// <summary>
        /// All four delegates are required; any null one throws ArgumentNullException. The mapper
        /// copies content from an update item onto a source item and is used both for changed items
        /// and for building new ones.
        /// </summary>
        public CollectionComparer(Func<TSource, object> sourceCollectionKeySelector, Func<TUpdate, object> modifyingCollectionKeySelector, Func<TSource, TUpdate, bool> contentComparer, Action<TSource, TUpdate> contentMapper)
        {

            if (sourceCollectionKeySelector == null)
            {
                throw new ArgumentNullException("sourceCollectionKeySelector");
            }

            if (modifyingCollectionKeySelector == null)
            {
                throw new ArgumentNullException("modifyingCollectionKeySelector");
            }

            if (contentComparer == null)
            {
                throw new ArgumentNullException("contentComparer");
            }

            if (contentMapper == null)
            {
                throw new ArgumentNullException("contentMapper");
            }

            this._dataMapper = contentMapper;
            this._origKeySelector = sourceCollectionKeySelector;
            this._modKeySelector = modifyingCollectionKeySelector;
            this._dataComparer = contentComparer;
        }

        /// <summary>
        /// primaryCollection is modified: matched items are changed in place, new items are
        /// appended and unmatched items removed. The returned list holds Modified entries first,
        /// then Added, then Deleted. Example: primary keys {1,2}, update keys {2,3} with item 2
        /// differing: item 2 is mapped and reported Modified, a new item for key 3 is created and
        /// reported Added, item 1 is reported Deleted, and the list ends holding items 2 and 3.
        /// </summary>
        public List<CollectionItemChange<TSource>> MergeDelta(List<TSource> primaryCollection, IEnumerable<TUpdate> updateSource)
        {
            if (primaryCollection == null)
            {
                throw new ArgumentNullException("primaryCollection");
            }

            if (updateSource == null)
            {
                throw new ArgumentNullException("updateSource");
            }

            // The field is protected and not readonly, so a derived class can clear it after
            // construction; this throws before anything is changed.
            if (this._dataMapper == null)
            {
                throw new InvalidOperationException("Data mapper is not defined");
            }

            List<CollectionItemChange<TSource>> itemChanges = new List<CollectionItemChange<TSource>>();

            // Evaluated once, so the items reported as added are the ones put into primaryCollection.
            var newItems =
                updateSource.Where(
                    mod =>
                        primaryCollection.FirstOrDefault(item => KeysAreEqual(item, mod)) == null)
                    .Select(mod => new CollectionItemChange<TSource> { Item = this.NewItemMapper(mod), ChangeType = ItemDeltaType.Added }).ToList();

            // This query is deferred and reads primaryCollection when enumerated. At the
            // removal step it runs after the new items have been added. Those items still have no
            // match in the update source only if their keys are absent there.
            var deletedItems =
                primaryCollection.Where(
                    item =>
                    updateSource.FirstOrDefault(mod => KeysAreEqual(item, mod)) == null).Select(
                        item => new CollectionItemChange<TSource> { Item = item, ChangeType = ItemDeltaType.Deleted });

            // Runs before new items are appended, so only pre-existing items are compared and
            // mapped. Because the mapper runs here first, the later Deleted query reads keys as
            // they are after mapping.
            foreach (TSource item in primaryCollection)
            {
                TUpdate mod = updateSource.FirstOrDefault(m => KeysAreEqual(item, m));
                if (mod != null && !_dataComparer(item, mod))
                {
                    // The existing instance is updated rather than replaced, so references callers
                    // already hold see the new content.
                    _dataMapper(item, mod);

                    itemChanges.Add(new CollectionItemChange<TSource> { ChangeType = ItemDeltaType.Modified, Item = item });
                }
            }

            itemChanges.AddRange(newItems);
            // This first enumeration of the deferred query happens before new items are appended,
            // so the recorded Deleted entries cover only pre-existing items.
            itemChanges.AddRange(deletedItems);

            primaryCollection.AddRange(newItems.Select(i => i.Item));
            // ToList takes a snapshot before removing; enumerating the query over
            // primaryCollection while Remove changes the list would throw
            // InvalidOperationException.
            foreach (TSource source in deletedItems.Select(i => i.Item).ToList())
            {
                // List.Remove drops the first element equal to the item by the type's Equals,
                // which for a reference type without an override means the same instance.
                primaryCollection.Remove(source);
            }

            return itemChanges;
        }

        /// <summary>
        /// Builds the source item for an unmatched update item. For a reference type
        /// default(TSource) is null, so a new instance comes from the parameterless constructor the
        /// new() constraint guarantees; for a value type the zero default is used as it is. The
        /// mapper then fills it from the update item.
        /// </summary>
        private TSource NewItemMapper(TUpdate mod)
        {
            TSource result = default(TSource) != null ? default(TSource) : Activator.CreateInstance<TSource>();

            _dataMapper(result, mod);

            return result;
        }

        /// <summary>
        /// There is no null check here: a null source key makes the Equals call throw
        /// NullReferenceException. Boxed keys compare by value only when their runtime types match,
        /// so an int key from one side never matches a long key from the other.
        /// </summary>
        private bool KeysAreEqual(TSource item, TUpdate mod)
        {
            return _origKeySelector(item).Equals(_modKeySelector(mod));

        }

        /// <summary>
        /// The four delegates are protected so derived classes can read or replace them; the
        /// constructor sets all of them.
        /// </summary>
        protected Action<TSource, TUpdate> _dataMapper;
        protected Func<TSource, TUpdate, bool> _dataComparer;

        protected Func<TSource, object> _origKeySelector;
        protected Func<TUpdate, object> _modKeySelector;
    }
}
namespace Knock.Tools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Orders version strings through System.Version; strings that Version cannot parse make these
    /// methods throw.
    /// </summary>
    public class Compare
    {
        /// <summary>
        /// Returns the higher value version of the two provided
        /// </summary>
        /// <param name="version1">A string representation of a version number to be compared with version2.</param>
        /// <param name="version2">A string representation of a version number to be compared with version1.</param>
        public string GreaterVersion(string version1, string version2)
        {
            //create a new version object with the major minor and build version from version1
            Version v1 = new Version(version1);
            // Parsing compares components numerically: for 1.10 and 1.9 the minor parts 10 and 9
            // make 1.10 greater, while an ordinal string comparison would pick 1.9.
            Version v2 = new Version(version2);

            // Ties return version2. A missing component counts as lower than zero, so 1.0 is less
            // than 1.0.0 and 1.0.0 is returned.
            if (v1 <= v2)
                return version2;

            // return the largest value
            return version1;
        }

        /// <summary>
        /// Compares two version, using the 4 digit method of 
        /// comparison from the Version class
        /// </summary>
        /// <param name="version1">The current version</param>
        /// <param name="version2">The version to compared version1 to</param>
        /// <returns>1 if version1 is greater than version2, -1 if version1 is less than version2, or 0 if the 2 versions are equal</returns>
        public int CompareVersions(string version1, string version2)
        {
            //typical entry level snashot, snapshot entries are always 
            //less than production ready releases
            if(version1.Contains("SNAPSHOT") && !version2.Contains("SNAPSHOT"))
                return -1;

            // A release outranks a SNAPSHOT regardless of the numbers, so 2.0-SNAPSHOT against 1.9
            // gives -1. When both or neither contain SNAPSHOT, the numeric parts decide.
            if (version2.Contains("SNAPSHOT") && !version1.Contains("SNAPSHOT"))
                return 1;

            // check if a version has extra info like SNAPSHOT in the version, if so
            // only take the true build portion of the string as just a string comparison
            // would consider SNAPSHOT versions as greater, when they should be less
            // than the production ones

            string ver1 = version1.Contains('-') ? version1.Substring(0, version1.IndexOf('-')) : version1;
            // Everything from the first hyphen on is dropped, so 1.2.3-SNAPSHOT becomes 1.2.3. A
            // suffix joined without a hyphen stays in the string and makes the Version constructor
            // throw.
            string ver2 = version2.Contains('-') ? version2.Substring(0, version2.IndexOf('-')) : version2;

            //create a new version object with the major minor and build version from version1
            Version v1 = new Version(ver1);
            // Two SNAPSHOT builds with the same numeric part, such as 1.2-SNAPSHOT and
            // 1.2-SNAPSHOT-b, compare as equal here.
            Version v2 = new Version(ver2);

            //compare the two objects and get an integer indicating which is greater
            return v1.CompareTo(v2);
        }

        /// <summary>
        /// Sorts the caller's list in place with CompareVersions and returns its last element, so
        /// the argument's order is changed. An empty list makes Last throw
        /// InvalidOperationException, and among equal-ranking entries any one may end last because
        /// List.Sort is not stable.
        /// </summary>
        public string MaxVersion(List<string> sVersions)
        {
            sVersions.Sort(CompareVersions);
            return sVersions.Last();
        }
    }
}
namespace System.Net
{
    using System;

    /// <summary>
    /// Adds ordering to IPAddress by comparing the raw address bytes, which lets callers test
    /// whether an address lies in an inclusive range.
    /// </summary>
    public class ComparibleIPAddress : System.Net.IPAddress
    {
        public ComparibleIPAddress(byte[] address) : base(address) { }
        /// <summary>
        /// The long constructor builds an IPv4 address, as the base IPAddress(long) does.
        /// </summary>
        public ComparibleIPAddress(long address)   : base(address) { }
        public ComparibleIPAddress(byte[] address, long scopeid) : base(address, scopeid) { }

        public int CompareTo(ComparibleIPAddress value)
        {
            int result = 0;
            if (this.AddressFamily == value.AddressFamily)
            {
                byte[] currentAddress = this.GetAddressBytes();
                byte[] valueAddress = value.GetAddressBytes();

                for (int i = 0; i < currentAddress.Length; i++)
                {
                    if (currentAddress[i] < valueAddress[i])
                    {
                        //less than
                        result = -1;
                        break;
                    }

                    if (currentAddress[i] > valueAddress[i])
                    {
                        //greater than
                        result = 1;
                        break;
                    }
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException("value", "Cannot compare two addresses not in the same Address Family.");
            }

            return result;
        }

        public bool IsInRange(ComparibleIPAddress rangeStartAddress, ComparibleIPAddress rangeEndAddress)
        {
            bool result = false;
            // The bounds must share a family, and that family must match this address; either
            // mismatch throws ArgumentOutOfRangeException rather than returning false.
            if (rangeStartAddress.AddressFamily != rangeEndAddress.AddressFamily)
            {
                throw new ArgumentOutOfRangeException("rangeStartAddress", string.Format("The Start Range type {0} and End Range type {1} are not compatible ip address families.",
                    rangeStartAddress.AddressFamily.ToString(),
                    rangeEndAddress.AddressFamily.ToString()));
            }

            if (rangeStartAddress.AddressFamily == this.AddressFamily)
            {
                result = this.CompareTo(rangeStartAddress) >= 0 && this.CompareTo(rangeEndAddress) <= 0;
            }
            else
            {
                throw new ArgumentOutOfRangeException("rangeStartAddress", string.Format("The range type {0} and current value type {1} are not compatible ip address families",
                    rangeStartAddress.AddressFamily.ToString(),
                    this.AddressFamily.ToString()));
            }

            return result;
        }

        /// <summary>
        /// Resolves this machine's host name through DNS on each call, so the list can hold both
        /// IPv4 and IPv6 addresses and DNS failures surface as exceptions. Rebuilding each address
        /// from its bytes drops any IPv6 scope id.
        /// </summary>
        public static ComparibleIPAddress[] GetLocalAddresses()
        {
            var hostName = System.Net.Dns.GetHostName();
            IPHostEntry ipHostInfo = Dns.GetHostEntry(hostName);
            System.Collections.Generic.List<ComparibleIPAddress> returnList = new System.Collections.Generic.List<ComparibleIPAddress>();

            foreach (var ip in ipHostInfo.AddressList)
            {
                returnList.Add(new ComparibleIPAddress(ip.GetAddressBytes()));
            }

            return returnList.ToArray();
        }

        /// <summary>
        /// True if any address of this host lies in the range. Addresses of the other family are
        /// passed over.
        /// </summary>
        public static bool IsLocalAddressInRange(ComparibleIPAddress rangeStartAddress, ComparibleIPAddress rangeEndAddress)
        {
            bool result = false;
            // Checking the family first keeps IsInRange from throwing for local addresses of the
            // other family; a start and end of different families still throw once a local address
            // matches the start's family.
            foreach (var localAddress in GetLocalAddresses())
            {
                if (localAddress.AddressFamily == rangeStartAddress.AddressFamily && localAddress.IsInRange(rangeStartAddress, rangeEndAddress))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }
    }
}
namespace Knock.Tools
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    using Microsoft.Azure;

    using log4net;

    /// <summary>
    /// Exposes configuration settings through one shared instance; every getter funnels into the
    /// static GetStaticConfig, which reads CloudConfigurationManager and caches results for the
    /// life of the process.
    /// </summary>
    public class Configs : IConfig
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Configs));
        private static readonly Configs _instance = new Configs();
        /// <summary>
        /// Shared by all threads and never cleared; a cached non-null value is reread only when
        /// refresh is requested.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _CachedConfigItems = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Names already warned about as null, so each missing setting is logged once per process;
        /// guarded by a lock because List is not thread-safe.
        /// </summary>
        private static List<string> _WarnedList = new List<string>();
        private static bool? _IsRoleEnvironment;
        private static bool? _IsEmulatedRoleEnvironment;

        /// <summary>
        /// Private, so the static Current property is the only instance.
        /// </summary>
        private Configs()
        {
        }

        public static Configs Current
        {
            get
            {
                return _instance;
            }
        }

        public string GetConfig(string configName)
        {
            return GetStaticConfig(configName);
        }

        /// <summary>
        /// A whitespace-only value counts as missing when isRequired is true.
        /// </summary>
        public string GetConfig(string configName, bool isRequired)
        {
            var configValue = GetStaticConfig(configName);

            if (isRequired && string.IsNullOrWhiteSpace(configValue))
            {
                throw new System.Configuration.ConfigurationErrorsException("Configuration value is missing or empty: " + configName);
            }

            return configValue;
        }

        public bool GetBoolean(string settingName, bool refresh = false)
        {
            string settingValue = GetStaticConfig(settingName, refresh);
            // Only the text true, in any letter case, gives true; 1, yes, a missing setting or a
            // failed read give false.
            return bool.TrueString.Equals(settingValue, StringComparison.InvariantCultureIgnoreCase);
        }

        public decimal GetDecimal(string settingName)
        {
            string settingValue = GetStaticConfig(settingName);
            decimal result;

            // Parsing uses the current culture; a missing or unparsable value gives 0, which
            // cannot be told apart from a configured zero. GetDecimalNullable returns null
            // instead.
            if (!decimal.TryParse(settingValue, out result))
                return 0.0m;

            return result;
        }

        public int GetInt(string settingName)
        {
            string settingValue = GetStaticConfig(settingName);
            int result;

            // int.TryParse rejects a decimal point, so a value such as 12.0 gives 0.
            if (!int.TryParse(settingValue, out result))
                return 0;

            return result;
        }

        public decimal? GetDecimalNullable(string settingName)
        {
            string settingValue = GetStaticConfig(settingName);
            decimal result;

            if (!decimal.TryParse(settingValue, out result))
                return null;

            return result;
        }

        public int? GetIntNullable(string settingName)
        {
            string settingValue = GetStaticConfig(settingName);
            int result;

            if (!int.TryParse(settingValue, out result))
                return null;

            return result;
        }

        public static string GetStaticConfig(string configName)
        {
            return GetStaticConfig(configName, false);
        }

        /// <summary>    Gets static configuration, with default and refresh parameters. </summary>
        /// <param name="configName">   Name of the configuration. </param>
        /// <param name="refresh">      true to refresh. </param>
        /// <returns>   The configuration as a string. </returns>
        public static string GetStaticConfig(string configName, bool refresh)
        {
            // A null, empty or whitespace name throws ArgumentNullException.
            if (string.IsNullOrWhiteSpace(configName))
            {
                throw new ArgumentNullException("configName");
            }

            string configValue = null;

            // A key can be cached with a null value after a failed or empty read. Such an entry
            // falls through to a fresh load below, so missing settings are looked up again on
            // every call.
            if (_CachedConfigItems != null && _CachedConfigItems.ContainsKey(configName))
            {
                _CachedConfigItems.TryGetValue(configName, out configValue);
                if (configValue != null)
                {
                    if (refresh)
                    {
                        //Refresh the config if refresh is true
                        try
                        {
                            string refreshedConfig = CloudConfigurationManager.GetSetting(configName);
                            // TryUpdate replaces the entry only if it still holds the value read
                            // above; if another thread changed it in between, the cache keeps that
                            // thread's value while this call returns the refreshed one.
                            _CachedConfigItems.TryUpdate(configName, refreshedConfig, configValue);
                            configValue = refreshedConfig;
                        }
                        catch (Exception ex)
                        {
                            Configs.Logger.Error("Error refreshing cloud config for " + configName, ex);
                        }
                    }
                }
            }

            if (configValue == null)
            {
                try
                {
                    configValue = CloudConfigurationManager.GetSetting(configName);
                    // When the key already holds a cached null, TryAdd leaves that entry
                    // unchanged, so a setting that appears later is returned but not cached, and
                    // is read again next time.
                    _CachedConfigItems.TryAdd(configName, configValue);
                }
                catch (Exception ex)
                {
                    Configs.Logger.Error("Error loading cloud config for " + configName, ex);
                    // A failed read is cached as null, which the check above treats as a miss on
                    // the next call.
                    _CachedConfigItems.TryAdd(configName, null);
                }
            }

            if (configValue == null)
            {
                lock (_WarnedList)
                {
                    if (!_WarnedList.Contains(configName))
                    {
                        _WarnedList.Add(configName);
                        Configs.Logger.Warn(string.Format("Config key returned null [{0}]", configName));
                    }
                }
            }

            return configValue;
        }

        /// <summary>
        /// Setting-name constants grouped by area, for passing to the getters above instead of
        /// literal strings.
        /// </summary>
        public class Keys
        {
            #region General
            public class General
            {
                public const string EnableTransientFaultHandling = "EnableTransientFaultHandling";

                public const string ClientTrimDataBatchSize = "ClientTrimDataBatchSize";

                public const string SandboxUsername = "SandboxUsername";

                public const string ChargifyFreeHandle = "ChargifyFreeHandle";
                public const string ChargifyBetaHandle = "ChargifyBetaHandle";

                public const string ChargifyUrl = "ChargifyURL";
                public const string ChargifySkip = "ChargifySkip";
                public const string ChargifySharedSiteKey = "ChargifySharedSiteKey";

                public const string EmailHippo = "EmailHippo";

                public const string DefaultProdMessageRateLimit = "MsgRateLimit.Default.Prod";
                public const string DefaultNonProdMessageRateLimit = "MsgRateLimit.Default.NonProd";

                public const string SignalrRedisBackplane = "Stackify.SignalR.Redis.Connection";
                public const string SignalrRedisDatabaseInstance = "Stackify.SignalR.Redis.DatabaseInstance";
            }
            #endregion

            #region Database
            public class Database
            {
                public const string MasterConnectionString = "masterDatabaseConnection";
                public const string MasterSecondaryConnectionString = "masterDatabaseConnection_Secondary";

                public const string FailOverMaster = "failOverMasterDb";

                public const string DevSignalRScaleoutConnectionString = "DevSignalRScaleoutDb";
            }
            #endregion

            #region Prefix
            public class Prefix
            {
                public const string DemoAuthToken = "Prefix.DemoToken";
                public const string TrialLengthDays = "Prefix.TrialLengthDays";
                public const string MaxTrialsOnDevice = "Prefix.MaxTrialsOnDevice";
                public const string MaxTrialsForUser = "Prefix.MaxTrialsForUser";
                public const string BypassEmailValidation = "Prefix.BypassEmailValidation";
            }
            #endregion
        }
    }
}
namespace Knock.Tools.ContextProvider
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Runtime.Remoting.Messaging;
    using System.IO;

    using Knock.Enums;

    /// <summary>
    /// Keeps the user and client identity in the logical call context instead of in fields. Values
    /// set by the constructor are read back through any instance on the same logical flow,
    /// including async continuations, and a newer provider constructed on that flow overwrites what
    /// every instance reports.
    /// </summary>
    public class CallContextProvider : IClientContextProvider, IAuthorizatonProvider
    {

        /// <summary>
        /// Defaults to a non-super-user with no source IP address.
        /// </summary>
        public CallContextProvider(int userid, int clientid)
            : this(userid, clientid, false, null)
        {
        }

        public CallContextProvider(int userid, int clientid, bool isSuperUser, string ipAddress)
        {
            this.UserId = userid;
            this.ClientId = clientid;
            this.IsSuperUser = isSuperUser;
            this.SourceIpAddress = ipAddress;
        }

        public int ClientId
        {
            get
            {
                // A missing entry gives 0, and a non-int value stored under the same key makes the
                // cast throw InvalidCastException.
                object id = CallContext.LogicalGetData(Keys.ClientId);
                if (id == null)
                    return 0;

                return (int)id;
            }
            private set
            {
                CallContext.LogicalSetData(Keys.ClientId, value);
            }
        }

        public int UserId
        {
            get
            {
                object id = CallContext.LogicalGetData(Keys.UserId);
                if (id == null)
                    return 0;

                return (int)id;
            }
            private set
            {
                CallContext.LogicalSetData(Keys.UserId, value);
            }
        }

        public bool IsSuperUser
        {
            get
            {
                // A missing entry means not a super user.
                object suEntry = CallContext.LogicalGetData(Keys.SuperUser);

                if (suEntry == null)
                {
                    return false;
                }

                return (bool)suEntry;
            }

            private set
            {
                CallContext.LogicalSetData(Keys.SuperUser, value);
            }
        }

        public string SourceIpAddress
        {
            get
            {
                var ipEntry = CallContext.LogicalGetData(Keys.Ip);

                // Returns null when no address was stored; the cast throws only if something other
                // than a string is stored under the key.
                return (string)ipEntry;
            }

            private set
            {
                CallContext.LogicalSetData(Keys.Ip, value);
            }
        }

        /// <summary>
        /// Returns true for every permission type without reading the stored identity.
        /// </summary>
        public bool IsAuthorized(PermissionType type)
        {
            return true;
        }

        /// <summary>
        /// Slot names in the logical call context; any other code using the same names reads and
        /// writes the same values.
        /// </summary>
        private static class Keys
        {
            public const string ClientId = "ClientId";
            public const string UserId = "UserId";
            public const string Ip = "IpAddress";
            public const string SuperUser = "IsSuperUser";
        }
    }
}
namespace Knock.Tools.ContextProvider
{
    using log4net;

    using Knock.Enums;
    using Knock.Tools.Tokens;
    using Ex = System.Extensions;

    /// <summary>
    /// Supplies a client context for a link, built either from explicit client and link ids or from
    /// a token string that the supplied mechanism decodes. The user id is -2 whenever an identity
    /// is set, the provider is never a super user, and IsAuthorized returns false for every
    /// permission type.
    /// </summary>
    public class LinkTokenContextProvider : IClientContextProvider, IAuthorizatonProvider
    {
        private ILinkToken LinkToken { get; set; }

        public ITokenMechansim Mechansim
        {
            get { return this._mech; }
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(LinkTokenContextProvider));

        private readonly ITokenMechansim _mech;
        private readonly string _token;

        /// <summary>
        /// No mechanism or token is stored on this path, so Mechansim returns null; the link token
        /// is built from the given ids without any range check.
        /// </summary>
        public LinkTokenContextProvider(int clientId, int linkId)
        {
            this.ClientId = clientId;
            this.IsSuperUser = false;
            this.SourceIpAddress = "";
            this.UserId = -2;
            this.LinkToken = new LinkTokenModel()
            {
                ClientId = clientId,
                LinkId = linkId
            };
        }

        /// <summary>
        /// If the token is rejected, the properties keep their defaults: ClientId and UserId 0,
        /// IsSuperUser false, SourceIpAddress null and no link token, which IsValid reports as
        /// false.
        /// </summary>
        public LinkTokenContextProvider(string token, ITokenMechansim mech)
        {
            this._mech = mech;
            this._token = token;

            ParseTokenData();
        }

        public int ClientId { get; private set; }

        public int UserId { get; private set; }

        public bool IsSuperUser { get; private set; }
        public string SourceIpAddress { get; private set; }

        public bool IsAuthorized(PermissionType type)
        {
            return false;
        }

        public int GetLinkId()
        {
            // int.MinValue marks a provider without a link token, below any id that ParseTokenData
            // accepts.
            if (this.LinkToken == null) return int.MinValue;

            return this.LinkToken.LinkId;
        }

        public ILinkToken GetLinkToken()
        {
            return this.LinkToken;
        }

        public string GetString()
        {
            // Example: client 12 and user -2 give 12:-2, with :SA appended for a super user.
            return string.Format("{0}:{1}{2}", this.ClientId, this.UserId, this.IsSuperUser ? ":SA" : "");
        }

        public bool IsValid()
        {
            if (this.LinkToken == null)
            {
                Ex.Debug(Log, "#Auth #LinkTokenContextProvider #IsValid indicated a null LinkToken", new LogData<LinkTokenContextProvider>(this));
                return false;
            }

            return true;
        }

        public override string ToString()
        {
            return this.GetString();
        }

        /// <summary>
        /// Checks run in order and the first failure returns; fields are assigned only after all of
        /// them pass, so a rejected token never leaves a partial identity. A non-empty token with a
        /// null mechanism throws NullReferenceException at the decode call.
        /// </summary>
        private void ParseTokenData()
        {
            if (string.IsNullOrWhiteSpace(this._token))
            {
                Ex.Debug(Log, "#Auth #LinkTokenContextProvider #ParseTokenData indicated a null token", new LogData<LinkTokenContextProvider>(this));
                return;
            }

            // The as cast turns a decoded token of another type into null, which is rejected like
            // a failed decode.
            ILinkToken linkToken = this._mech.GetToken(this._token) as ILinkToken;

            if (linkToken == null)
            {
                Ex.Debug(Log, "#Auth #LinkTokenContextProvider #ParseTokenData indicated a null link token", new LogData<LinkTokenContextProvider>(this));
                return;
            }

            if (linkToken.LinkId <= 0)
            {
                Ex.Debug(Log, "#Auth #LinkTokenContextProvider #ParseTokenData indicated a LinkId not greater than zero", new LogData<LinkTokenContextProvider>(this));
                return;
            }

            if (linkToken.ClientId <= 0)
            {
                Ex.Debug(Log, "#Auth #LinkTokenContextProvider #ParseTokenData indicated a ClientId not greater than zero", new LogData<LinkTokenContextProvider>(this));
                return;
            }

            this.ClientId = linkToken.ClientId;
            this.LinkToken = linkToken;
            this.IsSuperUser = false;
            this.SourceIpAddress = "";
            this.UserId = -2;
        }
    }
}
namespace Knock.Tools
{
    using System;

    /// <summary>
    /// Holds a user name and password pair with no validation.
    /// </summary>
    public class CredentialsModel
    {
        /// <summary>Gets or sets the name of the user.</summary>
        /// <value>The name of the user.</value>
        public string UserName
        {
            get;
            set;
        }

        /// <summary>Gets or sets the password.</summary>
        /// <value>The password.</value>
        public string Password
        {
            get;
            set;
        }
    }
}
namespace Knock.Tools
{
    using System;
    using System.Diagnostics;
    using System.Runtime.Remoting.Messaging;
    using System.Security.Principal;
    using System.Text;
    using System.IO;

    using log4net;
    using log4net.Core;

    /// <summary>
    /// A StringWriter whose writes are sent to log4net at Debug level under a logger named after T.
    /// The single-value overloads only log, while the character-array overloads also append to the
    /// StringWriter buffer, so ToString returns only text written through those.
    /// </summary>
    public class DebugLog4NetTextWriter<T> : StringWriter
    {
        /// <summary>
        /// One logger per writer instance, chosen by T rather than by this class.
        /// </summary>
        private ILog log = LogManager.GetLogger(typeof(T));

        #region Override StringWriter write methods to log their values
        public Action<string> OnWrite;

        /// <summary>
        /// Each call becomes one Debug message; the value is passed as an object, so log4net
        /// renders it.
        /// </summary>
        private void WriteGeneric<T1>(T1 value)
        {
            log.Debug(value);
        }

        public override void Write(char value)
        {
            WriteGeneric<char>(value);
        }
        public override void Write(string value)
        {
            WriteGeneric<string>(value);
        }

        public override void Write(bool value)
        {
            WriteGeneric<bool>(value);
        }

        public override void Write(int value)
        {
            WriteGeneric<int>(value);
        }

        public override void Write(double value)
        {
            WriteGeneric<double>(value);
        }

        public override void Write(long value)
        {
            WriteGeneric<long>(value);
        }

        public override void WriteLine(char value)
        {
            WriteGeneric<char>(value);
        }

        /// <summary>
        /// The WriteLine overloads log the same message as Write; no line terminator is added.
        /// </summary>
        public override void WriteLine(string value)
        {
            WriteGeneric<string>(value);
        }

        public override void WriteLine(bool value)
        {
            WriteGeneric<bool>(value);
        }

        public override void WriteLine(int value)
        {
            WriteGeneric<int>(value);
        }

        public override void WriteLine(double value)
        {
            WriteGeneric<double>(value);
        }

        public override void WriteLine(long value)
        {
            WriteGeneric<long>(value);
        }
        public override void Write(char[] buffer, int index, int count)
        {
            base.Write(buffer, index, count);

            // Copies only the requested slice: buffer hello world, index 6, count 5 logs world. An
            // out-of-range index or count makes the base call above throw first, before anything
            // is logged.
            var chars = new char[count];
            for (var i = 0; i < count; i++)
            {
                chars[i] = buffer[index + i];
            }

            WriteGeneric(new string(chars));
        }

        public override void WriteLine(char[] buffer, int index, int count)
        {
            // Calls base.Write, not base.WriteLine, so no newline is appended to the buffer
            // either.
            base.Write(buffer, index, count);
            var chars = new char[count];
            for (var i = 0; i < count; i++)
            {
                chars[i] = buffer[index + i];
            }

            WriteGeneric(new string(chars));
        }
        #endregion
    }
}
