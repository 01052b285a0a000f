/*
 * Walks a JSON token along a path of property names and array indexes and converts the token it
 * reaches to T. The three methods share the same walk and differ only in failure handling.
 * SafeGetValue returns default(T) on any exception, GetValue lets exceptions reach the caller, and
 * TryGetValue reports success as a bool and leaves value at default(T) otherwise.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Knock.Tools.Extensions
{
    public static class JTokenExtensions
    {
        /// <summary>
        /// Path items are used in order: a non-blank string indexes by property name and an int by
        /// position, so ("a", 0, "b") on {"a":[{"b":5}]} yields 5. An empty path converts the token
        /// itself.
        /// </summary>
        public static T SafeGetValue<T>(this JToken dict, params object[] path)
        {
            T result = default(T);

            try
            {
                if (dict != null)
                {
                    var val = dict;
                    if (val != null && path.Length > 0)
                    {
                        for (var i = 0; i < path.Length; i++)
                        {
                            // Any other item, such as a blank string or another type, ends the
                            // walk at once with default.
                            if (path[i] is string && !string.IsNullOrWhiteSpace((string)path[i]))
                                val = val[(string)path[i]];
                            else if (path[i] is int)
                                val = val[(int)path[i]];
                            else
                                return result;

                            // A missing step stops the walk, and the null check after the loop
                            // then gives default.
                            if (val == null)
                                break;
                        }

                        if (val != null)
                            return val.Value<T>();
                    }
                    else
                    {
                        if (val != null)
                            return val.Value<T>();
                    }
                }
                return result;
            }
            catch (Exception)
            {
                // A lookup that doesn't suit the token or a conversion that fails lands here and
                // gives default.
                return result;
            }
        }
        /// <summary>
        /// Same walk with no try block, so a failed lookup or conversion throws to the caller.
        /// </summary>
        public static T GetValue<T>(this JToken dict, params object[] path)
        {
            T result = default(T);

            if (dict != null)
            {
                var val = dict;
                if (val != null && path.Length > 0)
                {
                    for (var i = 0; i < path.Length; i++)
                    {
                        if (path[i] is string && !string.IsNullOrWhiteSpace((string)path[i]))
                            val = val[(string)path[i]];
                        else if (path[i] is int)
                            val = val[(int)path[i]];
                        else
                            return result;

                        if (val == null)
                            break;
                    }

                    if (val != null)
                        return val.Value<T>();
                }
                else
                {
                    if (val != null)
                        return val.Value<T>();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true only when the path resolves and the conversion succeeds. A bad path item, a
        /// missing step or an exception returns false with value left at default(T).
        /// </summary>
        public static bool TryGetValue<T>(this JToken dict, out T value, params object[] path)
        {
            value = default(T);

            try
            {
                if (dict != null)
                {
                    var val = dict;
                    if (val != null && path.Length > 0)
                    {
                        for (var i = 0; i < path.Length; i++)
                        {
                            if (path[i] is string && !string.IsNullOrWhiteSpace((string)path[i]))
                                val = val[(string)path[i]];
                            else if (path[i] is int)
                                val = val[(int)path[i]];
                            else
                                return false;

                            if (val == null)
                                break;
                        }

                        if (val != null)
                        {
                            value = val.Value<T>();
                            return true;
                        }
                    }
                    else
                    {
                        if (val != null)
                        {
                            value = val.Value<T>();
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
