using System.Collections.Generic;
using Profiler.Models;

namespace Profiler.UIConverters
{
    internal static class HelperExtensions
    {

        /// <summary>
        /// Returns the value for the key, or null if the dictionary is null or the key is not found.
        /// </summary>
        internal static string GetValue(this Dictionary<string, string> dictionary, string key)
        {
            if (dictionary == null || !dictionary.ContainsKey(key))
                return null;
            return dictionary[key];
        }
    }
}
