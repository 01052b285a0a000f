/*
 * Every call goes to one log4net logger named "PrileRix", so its level and appenders are set under
 * that name in the configuration.
 */
using System;
using log4net;

namespace PrileRix.Core
{
	/// <summary>
	/// The program's shared log4net logger.
	/// </summary>
	public static class Log
	{
		private static readonly ILog _log = LogManager.GetLogger("PrileRix");

		/// <summary>
		/// The exception's message becomes the log text; a null exception gives a null message.
		/// </summary>
		public static void Error(Exception ex) => _log.Error(ex?.Message, ex);
		public static void Error(string message) => _log.Error(message);
		public static void Error(string message, Exception ex) => _log.Error(message, ex);
		public static void Warn(string message) => _log.Warn(message);
		public static void Warn(string message, Exception ex) => _log.Warn(message, ex);
		public static void Info(string message) => _log.Info(message);
		public static void Debug(string message) => _log.Debug(message);
	}
}
