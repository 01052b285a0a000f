using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;
using Microsoft.Win32;
using PrileRix.Core;
using Profiler.Models;

namespace PrileRix.Windows
{
	/// <summary>
	/// What this machine's IIS install and Windows event log say about the web server and the
	/// profilers loaded into its processes.
	/// </summary>
	public static class IISConfig
	{
		private static ILog log = LogManager.GetLogger(typeof(IISConfig));

		/// <summary>
		/// The .NET runtime's Application log events: 1022 a profiler was loaded, 1023 one failed to load.
		/// </summary>
		private const long ProfilerLoaded = 1022, ProfilerFailed = 1023;
		private static readonly Regex ProfilerEvent = new Regex(@"Profiler CLSID: '(?<clsid>\{[0-9A-Fa-f-]+\})'.*Process ID \(decimal\): (?<pid>\d+)", RegexOptions.Singleline);

		/// <summary>
		/// When the event log was last scanned (UTC); MinValue before the first scan.
		/// </summary>
		public static DateTime EventViewer_LastScan = DateTime.MinValue;

		/// <summary>
		/// True when the installed IIS (the MajorVersion of its setup key) is version 7 or later.
		/// </summary>
		public static bool IsIIS7()
		{
			try
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
				{
					return Convert.ToInt32(key?.GetValue("MajorVersion") ?? 0) >= 7;
				}
			}
			catch (Exception ex)
			{
				log.Error("Error reading the IIS version", ex);
				return false;
			}
		}

		/// <summary>
		/// Reads the profiler events the .NET runtime wrote to the Application log since the given
		/// time for the process (every process for id 0): NotFound when there are none, Success or
		/// Failed for this profiler, WrongProfiler or WrongProfilerFailed for another one, and
		/// MultipleProfilerFound when more than one profiler turns up (ProfilerCLSID then names
		/// another one). Unknown when the log can't be read.
		/// </summary>
		public static ScanEventViewerResult ScanEventViewerForProfiler(int processId, DateTime since)
		{
			EventViewer_LastScan = DateTime.UtcNow;
			var result = new ScanEventViewerResult { Status = EventViewerScanResult.NotFound };
			try
			{
				var found = new List<KeyValuePair<string, bool>>();
				using (var eventLog = new EventLog("Application"))
				{
					EventLogEntryCollection entries = eventLog.Entries;
					// Newest last: read backwards until the entries are older than the process.
					for (int i = entries.Count - 1; i >= 0; i--)
					{
						EventLogEntry entry = entries[i];
						if (entry.TimeGenerated.ToUniversalTime() < since.ToUniversalTime())
							break;
						if (entry.Source != ".NET Runtime" || (entry.InstanceId != ProfilerLoaded && entry.InstanceId != ProfilerFailed))
							continue;

						Match match = ProfilerEvent.Match(entry.Message ?? "");
						if (match.Success && (processId == 0 || match.Groups["pid"].Value == processId.ToString()))
							found.Add(new KeyValuePair<string, bool>(match.Groups["clsid"].Value.ToUpper(), entry.InstanceId == ProfilerLoaded));
					}
				}

				var clsids = found.Select(x => x.Key).Distinct().ToList();
				if (clsids.Count > 1)
				{
					result.Status = EventViewerScanResult.MultipleProfilerFound;
					result.ProfilerCLSID = clsids.First(x => x != ProfilerSettings.PROFILER_GUID);
				}
				else if (clsids.Count == 1)
				{
					bool ours = clsids[0] == ProfilerSettings.PROFILER_GUID, loaded = found.Any(x => x.Value);
					result.ProfilerCLSID = clsids[0];
					result.Status = ours ? (loaded ? EventViewerScanResult.Success : EventViewerScanResult.Failed)
						: (loaded ? EventViewerScanResult.WrongProfiler : EventViewerScanResult.WrongProfilerFailed);
				}
			}
			catch (Exception ex)
			{
				log.Error("Error scanning the event log for profiler events", ex);
				result.Status = EventViewerScanResult.Unknown;
			}

			return result;
		}
	}
}
