using System.Linq;
using log4net.Appender;
using log4net.Config;
using log4net.Core;

namespace Knock.Tests
{
    /// <summary>Collects every log4net event of the test run in memory, at all levels.</summary>
    internal static class LogCapture
    {
        private static readonly MemoryAppender Appender = Configure();

        private static MemoryAppender Configure()
        {
            var appender = new MemoryAppender();
            BasicConfigurator.Configure(appender);
            return appender;
        }

        /// <summary>The events so far of the logger named after that type.</summary>
        public static LoggingEvent[] For(string typeName)
        {
            return Appender.GetEvents().Where(e => e.LoggerName == typeName).ToArray();
        }

        /// <summary>Call before the logging under test, so that it is captured.</summary>
        public static void Start()
        {
            Appender.GetType();
        }
    }
}
