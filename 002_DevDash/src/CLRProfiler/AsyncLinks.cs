using System;
using System.Collections.Generic;
using System.Linq;
using Profiler.Models;

namespace CLRProfiler
{
	/// <summary>
	/// Hand-offs seen in the logs (A lines), by AsyncPointer key: a continuation (C) joins the
	/// request that began it, and a request that names the key as its cause (L) is linked to it.
	/// </summary>
	public static class AsyncLinks
	{
		public class Link
		{
			public AsyncPointer Pointer;
			/// <summary>
			/// The request that handed off; null while only the other side has been read.
			/// </summary>
			public string RequestId;
			public HashSet<string> Targets = new HashSet<string>();
		}

		public static readonly object Sync = new object();
		public static Dictionary<string, Link> _Links = new Dictionary<string, Link>();
		/// <summary>
		/// Link keys by the Unix ms they were first read, oldest first, for cleanup.
		/// </summary>
		public static SortedDictionary<long, HashSet<string>> _LinksReference = new SortedDictionary<long, HashSet<string>>();

		/// <summary>
		/// The link of the hand-off (type, key), made when first seen.
		/// </summary>
		internal static Link Get(string type, string key)
		{
			var ms = (long)DateTime.UtcNow.Subtract(Profiler.Models.ExtensionMethods.EPOCH_START).TotalMilliseconds;
			var pointer = new AsyncPointer { AsyncType = type, MatchKey = key };
			key = pointer.GetUniqueKey();
			lock (Sync)
			{
				if (!_Links.TryGetValue(key, out var link))
				{
					_Links[key] = link = new Link { Pointer = pointer };
					if (!_LinksReference.TryGetValue(ms, out var keys))
					{
						_LinksReference[ms] = keys = new HashSet<string>();
					}
					keys.Add(key);
				}
				return link;
			}
		}

		internal static Link Find(string key)
		{
			lock (Sync)
			{
				_Links.TryGetValue(key, out var link);
				return link;
			}
		}

		/// <summary>
		/// The requests linked to this one either way.
		/// </summary>
		public static List<string> LinkedTo(string requestId)
		{
			lock (Sync)
			{
				return _Links.Values.Where(x => x.RequestId != null && x.RequestId == requestId).SelectMany(x => x.Targets)
					.Concat(_Links.Values.Where(x => x.RequestId != null && x.Targets.Contains(requestId)).Select(x => x.RequestId))
					.Where(x => x != requestId).Distinct().ToList();
			}
		}

		/// <summary>
		/// Drops the links first seen before the given Unix ms.
		/// </summary>
		public static void Cleanup(long beforeMs)
		{
			lock (Sync)
			{
				foreach (var ms in _LinksReference.Keys.TakeWhile(x => x < beforeMs).ToList())
				{
					foreach (var key in _LinksReference[ms])
					{
						_Links.Remove(key);
					}
					_LinksReference.Remove(ms);
				}
			}
		}
	}
}
