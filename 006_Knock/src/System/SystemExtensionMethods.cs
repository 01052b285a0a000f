/*
 * Lets a format string call String.Format on itself with arguments.
 */
using System;

namespace System
{
    public static class SystemExtensionMethods
    {
        public static string FormatEx(this string format, params object[] args)
        {
            return String.Format(format, args);
        }
    }
}
