using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using DevDash.Models;
using Profiler.Models;
using Profiler.UIConverters;
using Newtonsoft.Json;

namespace DevDash
{
    /// <summary>
    /// Helpful methods availalbe to all classes within the 
    /// DevDash namespace
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Converts the name value collection to name value pairs in a string
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        internal static string ToQuery(this NameValueCollection query)
        {
            // Only values are URL-encoded; keys are written as they are. A key with several values
            // is encoded as a single comma-joined value.
            return string.Format("{0}", string.Join("&", query.AllKeys.Select(i => string.Format("{0}={1}", i, WebUtility.UrlEncode(query[i])))));
        }

        

        
        /// <summary>
        /// Returns a name value collection of values from a string
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public static NameValueCollection ParseQueryString(this string query)
        {
            NameValueCollection nameValueCollection = new NameValueCollection();
            if (string.IsNullOrWhiteSpace(query))
            {
                return nameValueCollection;
            }
            if (query.StartsWith("?"))
            {
                query = query.Substring(1);
            }

            // Later duplicate keys overwrite earlier ones, and values are not URL-decoded.
            // "a=1&a=2" gives a=2, and "flag" gives flag=null.
            foreach (string pair in query.Split("&".ToCharArray()))
            {
                if (!string.IsNullOrWhiteSpace(pair))
                {
                    // Only the first "=" splits, so "k=a=b" gives k with the value "a=b".
                    int equalsIndex = pair.IndexOf("=", StringComparison.OrdinalIgnoreCase);
                    if (equalsIndex > -1)
                    {
                        nameValueCollection[pair.Substring(0, equalsIndex)] = pair.Substring(equalsIndex + 1);
                        continue;
                    }
                    nameValueCollection[pair] = null;
                }
            }

            return nameValueCollection;
        }

        /// <summary>
        /// Converts an HttpContent object to a dictionary
        /// </summary>
        /// <param name="request">The request object</param>
        /// <returns></returns>
        public static Dictionary<string, string> ReadAsFormData(this HttpRequestMessage request)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            if (request.Content.IsFormData())
            {
                Task<NameValueCollection> formDataAsync = request.Content.ReadAsFormDataAsync();
                // Blocks the calling thread until the form body has been read.
                formDataAsync.Wait();
                NameValueCollection result = formDataAsync.Result;
                foreach (string key in result.Keys)
                {
                    // For repeated form keys the indexer returns their values joined with commas.
                    dictionary[key] = result[key];
                }
            }
            return dictionary;
        }
        /// <summary>
        /// Turns name value pairs into a dictionary
        /// </summary>
        /// <param name="startInfo">The process info object</param>
        /// <returns></returns>
        public static Dictionary<string, string> GetEnvironmentVariables(this ProcessStartInfo startInfo)
        {
            StringDictionary environmentVariables = startInfo.EnvironmentVariables;
            // StringDictionary stores keys in lowercase, so the keys returned are lowercase.
            return (from v in environmentVariables.Keys.Cast<object>()
                    select v.ToString()).ToDictionary((string k) => k, (string k) => environmentVariables[k]);
        }
        /// <summary>
        /// Returns a value from a dictionary or the default value if the key doesn't exist.
        /// </summary>
        /// <typeparam name="T1">The key type</typeparam>
        /// <typeparam name="T2">The key value</typeparam>
        /// <param name="dict">The dicitionary</param>
        /// <param name="key">The key</param>
        /// <returns></returns>
        public static T2 GetValueOrDefault<T1,T2>(this IDictionary<T1,T2> dict, T1 key)
        {
            if (!dict.ContainsKey(key))
            {
                return default(T2);
            }
            return dict[key];
        }
        /// <summary>
        /// Determines if it is an ajax request
        /// </summary>
        /// <param name="request">The request object</param>
        /// <returns></returns>
        public static bool IsAjaxRequest(this HttpRequestMessage request)
        {
            IEnumerable<string> values = null;
            if (request != null && request.Headers != null)
            {
                request.Headers.TryGetValues("X-Requested-With", out values);
            }
            return values != null && values.Any();
        }
        /// <summary>
        /// Splits a sequence in smaller sets.
        /// </summary>
        /// <typeparam name="T">The type of sequence to split up.</typeparam>
        /// <param name="source">The source sequence to split up</param>
        /// <param name="max">Maximum number of items in a single list.</param>
        /// <returns>Sequence of sequences.</returns>
        public static IEnumerable<IEnumerable<T>> InSetsOf<T>(this IEnumerable<T> source, int max)
        {
            // Each batch is a new list, so callers can hold earlier batches safely. A max of 0
            // throws nothing but puts all items in one final batch.
            var toReturn = new List<T>(max);
            foreach (var item in source)
            {
                toReturn.Add(item);
                if (toReturn.Count == max)
                {
                    yield return toReturn;
                    toReturn = new List<T>(max);
                }
            }

            // The final partial batch is emitted, and an empty source yields no batches.
            if (toReturn.Any())
            {
                yield return toReturn;
            }
        }

        /// <summary>
        /// Return the license based on the account, if if the user is not logged in will be free
        /// </summary>
        /// <param name="data">Account, if account is null returns 2</param>
        /// <returns></returns>
        internal static LicenseType GetLicenseType(this AccountData data)
        {
            if (data?.DemoMode == true)
            {
                return LicenseType.Demo;
            }
            else
            {
                // Device license takes priority over user license, and a null account or license
                // means Free. Values below Free are raised to Free.
                return (LicenseType)(Math.Max(data?.DeviceLicense ?? data?.UserLicense ?? (short)LicenseType.Standard, (short)LicenseType.Standard));
            }

        }

        /// <summary>
        /// Returns the Functiontype as the Enum or NONE if the account is null.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        internal static AvailableFunctionType GetFunctionType(this AccountData data)
        {
            // A null account maps to 0.
            return (AvailableFunctionType) (data?.FunctionType ?? 0);
        }


        /// <summary>
        /// Determines if the user has access to this type of function/array.
        /// Always returns true if you are comapring againts NONE
        /// </summary>
        /// <param name="function">This is what we are checking if allowwed</param>
        /// <param name="compare">The current user profile - if you pass none or cmparing against none always true</param>
        /// <returns></returns>
        public static bool Any(this AvailableFunctionType function, AvailableFunctionType compare)
        {
            // When either side is 0 the result is true only if both are 0, because the bit test
            // fails. Otherwise a single shared flag bit is enough.
            return (compare == function || (function & compare) > 0);
        }


        /// <summary>
        /// Get the list of URLs for the machine.
        /// </summary>
        /// <returns>List of possible URLs for the machine.</returns>
        private static List<string> GetLocalAddresses()
        {
            var toReturn = new List<string>
            {
                "localhost",
                "127.0.0.1",
                Environment.MachineName
            };

            if (NetworkInterface.GetIsNetworkAvailable())
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                // Only IPv4 addresses are added; Dns.GetHostEntry can throw when the name cannot
                // be resolved.
                toReturn.AddRange(host.AddressList.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).Select(ip => ip.ToString()));
            }
            return toReturn;
        }

        /// <summary>
        /// Check that the host being passed in is an available
        /// address for the machine.
        /// </summary>
        /// <param name="uri">Uri to test.</param>
        /// <param name="localAddresses">
        /// List of address that are know to the machine.
        /// </param>
        /// <returns>True if the local host can serve the host name.</returns>
        private static bool MatchHosts(Uri uri, IEnumerable<string> localAddresses)
        {
            return localAddresses.Any(i => uri.Host.Equals(i, StringComparison.OrdinalIgnoreCase));
        }

        

        /// <summary>
        /// Converts any object to a dictionary, if it is already a dictionary it just returns it.
        /// </summary>
        /// <param name="data">Data to be converted</param>
        /// <returns>Dictionary of strings</returns>
        public static Dictionary<string, string> ToTokenDictionary(this object data)
        {
            // The same instance is returned rather than a copy, so changes to the result affect
            // the caller's dictionary.
            if (data is Dictionary<string, string> dictionary)
            {
                return dictionary;
            }

            if (data is System.Collections.IDictionary nonTypedDictionary)
            {
                // Duplicate ToString keys throw in ToDictionary, and null values are kept as null.
                return nonTypedDictionary.Keys.Cast<object>()
                    .ToDictionary(
                        v => v.ToString(), 
                        v => nonTypedDictionary[v]?.ToString());
            }

            TypeInfo ti = data.GetType().GetTypeInfo();
            var properties = ti.GetProperties().Select(x => x);

            // Null properties become an empty string and non-string values become JSON. For
            // example, 5 becomes "5" and a list becomes "[1,2]". An indexer property would throw
            // here.
            return properties.ToDictionary(x => x.Name, x =>
            {
                var value = x.GetGetMethod().Invoke(data, null);
                if (value == null)
                {
                    return "";
                }

                return value is string ? value.ToString() : JsonConvert.SerializeObject(value);
            });
        }

        public static bool ToBoolean(this string value)
        {
            // Any value other than a case-insensitive "true", including null, gives false.
            return "true".Equals(value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Names in props["linkedRequests"] (comma-separated ids) the requests the log engine saw
        /// this one hand work to or take work from; the cached request's props stay as they are.
        /// </summary>
        public static void AddLinksToOtherRequests(this UIProfileTrace trace)
        {
            var linked = CLRProfiler.AsyncLinks.LinkedTo(trace.id);
            if (linked.Count > 0)
            {
                trace.props = new Dictionary<string, string>(trace.props ?? new Dictionary<string, string>()) { ["linkedRequests"] = string.Join(",", linked) };
            }
        }
    }
}
