using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web.Configuration;
using log4net;
using Microsoft.Win32;
using PrileRix.Core;

namespace PrileRix.Windows
{
	/// <summary>
	/// The environment that makes the .NET runtime load the profiler into IIS's worker processes:
	/// the COR_* variables, where services and accounts keep their own copies, and IIS restarts.
	/// </summary>
	public static class ConfigureProfilerEnvironment
	{
		private static ILog log = LogManager.GetLogger(typeof(ConfigureProfilerEnvironment));

		/// <summary>
		/// The variables that switch profiling on, with the profiler's CLSID.
		/// </summary>
		private static readonly Dictionary<string, string> ProfilerVariables = new Dictionary<string, string>
		{
			{ "COR_ENABLE_PROFILING", "1" },
			{ "COR_PROFILER", ProfilerSettings.PROFILER_GUID },
		};

		private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

		public static void SetEnvironmentVariables(EnvironmentVariableTarget target)
		{
			foreach (var variable in ProfilerVariables)
			{
				Environment.SetEnvironmentVariable(variable.Key, variable.Value, target);
			}
		}

		public static void RemoveEnvironmentVariables(EnvironmentVariableTarget target)
		{
			foreach (var variable in ProfilerVariables)
			{
				Environment.SetEnvironmentVariable(variable.Key, null, target);
			}
		}

		/// <summary>
		/// The NAME=value lines of the service's own environment (its registry Environment value),
		/// or null when it has none.
		/// </summary>
		public static string[] GetServiceKeyValue(string service)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + service))
			{
				return key?.GetValue("Environment") as string[];
			}
		}

		/// <summary>
		/// Removes the profiler variables from a service's environment, or, for an account's SID,
		/// from that account's user environment. Values other than these stay.
		/// </summary>
		public static void DeleteEnvironmentVariables(string serviceOrSid)
		{
			if (serviceOrSid.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
			{
				using (RegistryKey key = Registry.Users.OpenSubKey(serviceOrSid + @"\Environment", true))
				{
					foreach (var name in ProfilerVariables.Keys)
					{
						key?.DeleteValue(name, false);
					}
				}
				return;
			}

			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + serviceOrSid, true))
			{
				if (!(key?.GetValue("Environment") is string[] lines))
					return;

				var kept = lines.Where(x => !ProfilerVariables.Keys.Any(name => x.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))).ToArray();
				if (kept.Length == lines.Length)
					return;
				log.Info($"Removing the profiler variables from the {serviceOrSid} service");
				if (kept.Length == 0)
					key.DeleteValue("Environment");
				else
					key.SetValue("Environment", kept, RegistryValueKind.MultiString);
			}
		}

		/// <summary>
		/// The account ASP.NET's process model runs as (machine.config processModel userName):
		/// "machine" is the ASPNET account, "system" the SYSTEM account; null when it can't be read.
		/// </summary>
		public static string GetASP_NETaccountName()
		{
			try
			{
				var processModel = (ProcessModelSection)ConfigurationManager.OpenMachineConfiguration().GetSection("system.web/processModel");
				string userName = processModel?.UserName;
				if ("machine".Equals(userName, StringComparison.OrdinalIgnoreCase))
					return "ASPNET";
				if ("system".Equals(userName, StringComparison.OrdinalIgnoreCase))
					return "SYSTEM";
				return userName;
			}
			catch (Exception ex)
			{
				log.Error("Error reading the ASP.NET process model", ex);
				return null;
			}
		}

		/// <summary>
		/// The account's SID (S-1-...), or null when no such account is known.
		/// </summary>
		public static string LookupAccountSid(string accountName)
		{
			try
			{
				return new NTAccount(accountName).Translate(typeof(SecurityIdentifier)).Value;
			}
			catch (IdentityNotMappedException)
			{
				return null;
			}
		}

		public static bool StopIIS()
		{
			return RunIISReset("/stop");
		}

		public static bool StartIIS()
		{
			return RunIISReset("/start");
		}

		/// <summary>
		/// Runs Windows' iisreset (in %windir%\system32) with the switch and waits for it; true
		/// when it exits with 0.
		/// </summary>
		private static bool RunIISReset(string arguments)
		{
			string program = Path.Combine(Environment.ExpandEnvironmentVariables("%windir%"), "system32", "iisreset.exe");
			try
			{
				var startInfo = new ProcessStartInfo(program, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
				using (Process process = Process.Start(startInfo))
				{
					string output = process.StandardOutput.ReadToEnd();
					process.WaitForExit();
					log.Info($"iisreset {arguments} exited with {process.ExitCode}: {output.Trim()}");
					return process.ExitCode == 0;
				}
			}
			catch (Exception ex)
			{
				log.Error($"Error running {program} {arguments}", ex);
				return false;
			}
		}
	}
}
