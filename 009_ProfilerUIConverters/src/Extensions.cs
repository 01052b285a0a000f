/*
 * Chooses a trace converter for a profile request by its language or request type, and re-indents
 * JSON text when it parses as an array or object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Profiler.Models;

namespace Profiler.UIConverters
{
    /// <summary>
    /// Represents useful extensions.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Gets the converter.
        /// </summary>
        /// <param name="request">The request.</param>
        public static BaseTraceConverter GetConverter(this IProfileRequest request)
        {
            if (request == null)
            {
                throw new System.ArgumentException("request");
            }

            // The comparison is exact and case-sensitive, so "java" in either field picks the Java
            // converter, while "Java", null or any other value falls through to the .NET
            // converter.
            if ((request.lang == "java") || (request.requestType == "java"))
            {
                return new JavaTraceConverter();
            }
            else
            {
                return new DotNetConverter();
            }
        }

        /// <summary>
        /// JSONs to pretty string.
        /// </summary>
        /// <param name="json">The json.</param>
        public static string JsonToPrettyString(this string json)
        {
            // Whitespace is trimmed only to look at the first character, and the untrimmed text is
            // what gets parsed.
            if (json.Trim().StartsWith("["))
            {
                try
                {
                    return JArray.Parse(json).ToString(Formatting.Indented);
                }
                catch { }
            }
            else if (json.Trim().StartsWith("{"))
            {
                try
                {
                    return JObject.Parse(json).ToString(Formatting.Indented);
                }
                catch { }
            }
            // Text that starts with neither bracket, or that fails to parse, is returned exactly
            // as given.
            return json;
        }
    }
}
