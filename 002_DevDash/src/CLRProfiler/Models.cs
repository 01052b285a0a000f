using System;
using System.Collections.Generic;
using Profiler.Models;

namespace CLRProfiler.Models
{
	/// <summary>
	/// What one pass over a profiler log file gave.
	/// </summary>
	public class ScanFileResult
	{
		/// <summary>
		/// Complete lines read so far; the next pass over a growing file starts after them.
		/// </summary>
		public int Lines { get; set; }
		/// <summary>
		/// Requests finished by this pass and handed on.
		/// </summary>
		public int Requests { get; set; }
		public int BadLines { get; set; }
		public List<IProfileRequest> ProfilerRequests { get; set; }
	}

	/// <summary>
	/// A request still being read: its frames may span files and threads.
	/// </summary>
	public class RequestContextCache
	{
		public SavedProfileTrace Request;
		public ProfileLogProcessor Owner;
		/// <summary>
		/// Open frames per thread, innermost on top.
		/// </summary>
		public Dictionary<int, Stack<Frame>> Open = new Dictionary<int, Stack<Frame>>();
		/// <summary>
		/// The frame that a thread's continuation hangs its frames under (null: the request's root).
		/// </summary>
		public Dictionary<int, Frame> Anchors = new Dictionary<int, Frame>();
		public long LastCounter;
		public decimal LastMs;
		/// <summary>
		/// When a line of the request was last read.
		/// </summary>
		public DateTime LastActivityUtc;
	}
}

namespace CLRProfiler.Models.ProfileDataSource
{
	/// <summary>
	/// One producer of log files: a profiled process's folder, or a file replayed by hand.
	/// </summary>
	public class ProfileDataSource
	{
		public bool IsJava { get; set; }
		public string SourceName { get; set; }
	}

	public class ProfileFile
	{
		public DateTime CreationTimeUtc { get; set; }
		public DateTime LastWriteTimeUtc { get; set; }
		public string FileFullPath { get; set; }
		public string FileName { get; set; }
		public ProfileDataSource Source { get; set; }
	}
}
