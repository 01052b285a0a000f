/*
 * Holds each captured request with its trace-list row in the process-wide MemoryCache, and stores
 * browser timings and saved traces as files through two disk stores under the local data folder.
 * Listing and cleanup both work from one snapshot of the cache entries, newest start time first;
 * cleanup trims that snapshot by count and by age.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using DevDash.PelleVik;
using Profiler.Models;

namespace DevDash.Models
{
	/// <summary>
	/// The captured requests, held in MemoryCache.Default (a replay clears it), and the browser
	/// timings and saved traces, one JSON file each under the local data folder.
	/// </summary>
	public static class ProfileCache
	{
		/// <summary>
		/// Keys are this prefix plus the summary ID, so a lookup by ID builds the same key that Add
		/// wrote.
		/// </summary>
		const string Prefix = "request:";

		class Entry
		{
			public IProfileRequest Request;
			public RequestSummary Summary;
			public DateTime Added;
		}

		class Store<T> : DiskCache<T> where T : class
		{
			readonly string _folder;
			readonly Func<T, string> _id;

			public Store(string folder, Func<T, string> id)
			{
				_folder = folder;
				_id = id;
			}

			public override string GetFolder() => $"{DataManager.GetLocalDataFolder()}{_folder}";

			public override string GetId(T item) => _id(item).CleanNameForFileSystem();
		}

		static readonly Store<JSPerformanceTrace> JSTraces = new Store<JSPerformanceTrace>("JSTraces", x => x.sf_req_id);
		static readonly Store<SavedTrace> SavedTraces = new Store<SavedTrace>("SavedTraces", x => x.Trace.requestUniqueId);

		internal static void Add(IProfileRequest request, RequestSummary summary)
		{
			// Setting the indexer replaces any entry already stored under the same summary ID.
			MemoryCache.Default[Prefix + summary.ID] = new Entry { Request = request, Summary = summary, Added = DateTime.UtcNow };
		}

		/// <summary>
		/// The trace list, newest first.
		/// </summary>
		internal static List<RequestSummary> List() => Entries().Select(x => x.Summary).ToList();

		/// <summary>
		/// Picks out entries by type rather than by key prefix; List and CleanupCache both rely on
		/// this newest-first order.
		/// </summary>
		static List<Entry> Entries() => MemoryCache.Default.Select(x => x.Value).OfType<Entry>().OrderByDescending(x => x.Summary.Started).ToList();

		public static IProfileRequest GetProfileRequestFromCache(string id) => (MemoryCache.Default.Get(Prefix + id) as Entry)?.Request;

		/// <summary>
		/// The id is cleaned the same way GetId cleans it, so a lookup finds the name the trace was
		/// saved under.
		/// </summary>
		public static JSPerformanceTrace GetJSTraceFromCache(string id) => JSTraces.GetFromCache(id.CleanNameForFileSystem());

		public static void SaveToDisk(JSPerformanceTrace trace) => JSTraces.SaveToDisk(trace);

		public static SavedTrace GetSavedTraceFromCache(string id) => SavedTraces.GetFromCache(id.CleanNameForFileSystem());

		public static void SaveToDisk(SavedTrace trace) => SavedTraces.SaveToDisk(trace);

		/// <summary>
		/// Keeps the newest DashSettings.CacheSize requests that came in within MaxCacheAgeMins,
		/// and the files written within it.
		/// </summary>
		public static void CleanupCache()
		{
			var settings = SettingsManager.DashSettings;
			var cutoff = DateTime.UtcNow.AddMinutes(-settings.MaxCacheAgeMins);
			var entries = Entries();
			// Skip keeps the newest CacheSize entries: with CacheSize 200 and 250 entries, the 50
			// oldest by start time go. The age check uses Added, not Started, and an entry caught
			// by both checks is removed twice.
			foreach (var entry in entries.Skip(settings.CacheSize).Concat(entries.Where(x => x.Added < cutoff)))
			{
				MemoryCache.Default.Remove(Prefix + entry.Summary.ID);
			}
			foreach (var folder in new[] { JSTraces.GetFolder(), SavedTraces.GetFolder() }.Where(Directory.Exists))
			{
				// File age is taken from the last write time, so a file saved again stays longer.
				foreach (var file in new DirectoryInfo(folder).GetFiles().Where(x => x.LastWriteTimeUtc < cutoff))
				{
					file.Delete();
				}
			}
		}
	}
}
