using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CLRProfiler.Models.ProfileDataSource;
using DevDash;
using DevDash.Models;
using PrileRix.Core;

namespace CLRProfiler
{
	/// <summary>
	/// The background loop over the profiler's output folder: one folder per profiled process,
	/// its log files read as they grow, finished requests handed to DataManager.
	/// </summary>
	public static class ProfileLogManager
	{
		/// <summary>
		/// While set (a replay runs), the loop reads nothing.
		/// </summary>
		public static bool GLOBAL_PAUSE_PROCESSING;

		/// <summary>
		/// A request with no log line for this long is finished as it stands.
		/// </summary>
		static readonly TimeSpan PartialAfter = TimeSpan.FromMinutes(2);

		class FileState
		{
			public int Lines;
			public long Length;
			public bool Final;
		}

		static readonly Dictionary<string, ProfileLogProcessor> _processors = new Dictionary<string, ProfileLogProcessor>();
		static readonly Dictionary<string, FileState> _files = new Dictionary<string, FileState>();
		static Thread _loop;

		public static void Start(string folder)
		{
			if (_loop != null)
			{
				return;
			}
			_loop = new Thread(() =>
			{
				while (true)
				{
					try
					{
						if (!GLOBAL_PAUSE_PROCESSING)
						{
							ScanFolder(folder);
						}
					}
					catch (Exception ex)
					{
						Log.Error("Error reading profiler logs", ex);
					}
					Thread.Sleep(1000);
				}
			})
			{ IsBackground = true, Name = "ProfileLogManager" };
			_loop.Start();
		}

		static void ScanFolder(string folder)
		{
			var root = new DirectoryInfo(folder);
			if (!root.Exists)
			{
				DataSourceManager.Sources = new List<ProfileDataSource>();
				return;
			}
			var from = DateTime.UtcNow.AddMinutes(-SettingsManager.DashSettings.MaxCacheAgeMins);
			var sources = new List<ProfileDataSource>();
			foreach (var dir in root.GetDirectories())
			{
				var source = new ProfileDataSource { SourceName = dir.Name };
				sources.Add(source);
				if (!_processors.TryGetValue(dir.FullName, out var processor))
				{
					_processors[dir.FullName] = processor = new ProfileLogProcessor(50, true) { UploadRequestQueue = DataManager.UploadProfileRequests };
				}
				foreach (var file in dir.GetFiles("*.log").Where(x => x.LastWriteTimeUtc >= from).OrderBy(x => x.CreationTimeUtc).ThenBy(x => x.Name))
				{
					if (GLOBAL_PAUSE_PROCESSING)
					{
						return;
					}
					// a file left alone for a few seconds is taken as written to its end
					var final = file.LastWriteTimeUtc < DateTime.UtcNow.AddSeconds(-5);
					_files.TryGetValue(file.FullName, out var seen);
					if (seen != null && seen.Length == file.Length && (seen.Final || !final))
					{
						continue;
					}
					var profileFile = new ProfileFile
					{
						CreationTimeUtc = file.CreationTimeUtc,
						LastWriteTimeUtc = file.LastWriteTimeUtc,
						FileFullPath = file.FullName,
						FileName = file.Name,
						Source = source
					};
					var result = processor.ProcessFile(profileFile, seen?.Lines ?? 0, from, DateTime.UtcNow.AddDays(1), final);
					_files[file.FullName] = new FileState { Lines = result.Lines, Length = file.Length, Final = final };
				}
				FinishPartialRequests(processor, DateTime.UtcNow - PartialAfter);
			}
			DataSourceManager.Sources = sources;
			if (ProfileLogProcessor.RequestQueue.Count > 0)
			{
				DataManager.UploadProfileRequests(ProfileLogProcessor.RequestQueue);
			}
		}

		/// <summary>
		/// Finishes the processor's requests that have had no log line since the given time.
		/// </summary>
		public static void FinishPartialRequests(ProfileLogProcessor processor, DateTime idleBefore)
		{
			foreach (var ctx in RequestCache.Items.Values.Where(x => x.Owner == processor && x.LastActivityUtc < idleBefore).ToList())
			{
				processor.Finish(ctx);
			}
		}
	}
}
