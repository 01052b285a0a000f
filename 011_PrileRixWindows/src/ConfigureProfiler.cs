using log4net;

namespace PrileRix.Windows
{
	/// <summary>
	/// Switches the profiler on or off for IIS: its worker processes read the profiler variables
	/// when they start, so a restart of IIS makes the change take effect at once.
	/// </summary>
	public static class ConfigureProfiler
	{
		private static ILog log = LogManager.GetLogger(typeof(ConfigureProfiler));

		/// <summary>
		/// True unless the asked-for IIS restart failed.
		/// </summary>
		public static bool StartProfiler(bool restartIIS)
		{
			log.Info("Profiler enabled" + (restartIIS ? ", restarting IIS" : " for processes started from now on"));
			return !restartIIS || RestartIIS();
		}

		/// <summary>
		/// True unless the asked-for IIS restart failed.
		/// </summary>
		public static bool StopProfiler(bool forceRestart)
		{
			log.Info("Profiler disabled" + (forceRestart ? ", restarting IIS" : " for processes started from now on"));
			return !forceRestart || RestartIIS();
		}

		private static bool RestartIIS()
		{
			return ConfigureProfilerEnvironment.StopIIS() && ConfigureProfilerEnvironment.StartIIS();
		}
	}
}
