/*
 * Adds log4net overloads that take a message plus a debug object and log them together as a
 * Stackify LogMessage, so the object travels as structured data with the text. Each level builds
 * its message through GetMessage, and the overloads that take an exception pass it as log4net's
 * exception argument.
 */
using log4net;
using StackifyLib.Models;

namespace System
{
    public static class Extensions
    {
        /// <summary>
        /// Builds one LogMessage per call; debugData is stored as given and is not serialised here.
        /// </summary>
        private static LogMessage GetMessage(string message, object debugData)
        {
            return new LogMessage{ message = message, json = debugData };
        }
        
        // Debug log
        public static void Debug(this ILog log, string message, object debugData)
        {
            log.Debug(GetMessage(message, debugData));
        }

        // Info log
        public static void Info(this ILog log, string message, object debugData)
        {
            log.Info(GetMessage(message, debugData));
        }

        // Warn logs
        public static void Warn(this ILog log, string message, object debugData)
        {
            log.Warn(GetMessage(message, debugData));
        }
        /// <summary>
        /// The exception goes to log4net separately, so it is recorded alongside the structured
        /// message.
        /// </summary>
        public static void Warn(this ILog log, string message, object debugData, Exception exception)
        {
            log.Warn(GetMessage(message, debugData), exception);
        }

        // Error logs
        public static void Error(this ILog log, string message, object debugData)
        {
            log.Error(GetMessage(message, debugData));
        }
        public static void Error(this ILog log, string message, object debugData, Exception exception)
        {
            log.Error(GetMessage(message, debugData), exception);
        }

        // Fatal logs
        public static void Fatal(this ILog log, string message, object debugData)
        {
            log.Fatal(GetMessage(message, debugData));
        }
        public static void Fatal(this ILog log, string message, object debugData, Exception exception)
        {
            log.Fatal(GetMessage(message, debugData), exception);
        }
    }
}
