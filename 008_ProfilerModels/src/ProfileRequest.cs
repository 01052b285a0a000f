/*
 * Extension methods over IProfileRequest that read typed props, total SQL and request time, and
 * search the nested frame tree. Each frame's stacks holds its child frames. The searches walk that
 * tree depth first, and FindParent walks back up through each frame's parent.
 * ProfileRequestFrameComparer orders frames by start time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Profiler.Models
{
	public static class ProfileRequestExtensions
	{
		/// <summary>
		/// True only when every char encodes to a single UTF-8 byte, since any char above U+007F
		/// takes two or more bytes and raises the byte count above Length.
		/// </summary>
		public static bool IsASCII(this string value)
		{
			return Encoding.UTF8.GetByteCount(value) == value.Length;
		}

		/// <summary>
		/// Returns false for a null request or a null stacks, and otherwise checks the tree down to
		/// maxDepth levels, 100 by default.
		/// </summary>
		public static bool HasFrameCountGreaterThan(this IProfileRequest input, int count, int maxDepth = 100)
		{
			if (count < 0) { throw new ArgumentOutOfRangeException("count", "Count must be greater than or equal to zero"); }

			var truthy = false;
			if (input == null) { return false; }
			if (input.stacks == null) { return false; }
			if (input.stacks.HasFrameCountGreaterThan(count, maxDepth)) { truthy = true; }

			return truthy;
		}
		/// <summary>
		/// True if the given list, or any child list within the depth limit, holds more than count
		/// frames. E.g. with count 2, a single top frame whose child list has 3 frames gives true
		/// at depth 1. The loop does not stop at the first hit, so every frame in range is visited.
		/// </summary>
		public static bool HasFrameCountGreaterThan(this IList<Profiler.Models.Frame> input, int count, int recursions)
		{
			if (count < 0) { throw new ArgumentOutOfRangeException("count", "Count must be greater than or equal to zero"); }
			// Each level uses one recursion, and at zero nothing is inspected. The loop still
			// checks a child list's count before recursing, so with depth 1 the top list and each
			// frame's direct children are tested.
			if (recursions <= 0) { return false; }
			recursions--;
			var truthy = false;
			if (input == null) { return false; }
			// With count 0, any non-empty list makes the result true.
			if (input.Count > count) { truthy = true; }
			foreach (var item in input)
			{
				if (item == null) { continue; }
				if (item.stacks == null) { continue; }
				if (item.stacks.Count > count) { truthy = true; }
				if (item.stacks.HasFrameCountGreaterThan(count, recursions)) { truthy = true; }
			}
			return truthy;
		}

		public static decimal? GetTimeTakenSecs(this IProfileRequest request)
		{
			// Null when either bound is missing or the end is before the begin.
			if (request.reqBegin != null && request.reqEnd != null && request.reqEnd >= request.reqBegin)
			{
				// E.g. reqBegin 1000 and reqEnd 3500 give 2.5.
				var taken = ((request.reqEnd.Value - request.reqBegin.Value) / 1000.0m);
				// Throws rather than returning a value above 32767.
				if (taken > 32767m) { throw new InvalidOperationException("Timetaken is unusually large at " + taken + " seconds for " + request.requestUniqueId); }
				return taken;
			}
			return null;
		}

		public static decimal TotalSqlTime(this IProfileRequest request)
		{
			if (request.SqlStatements == null) { return 0m; }
			// An empty list sums to 0.
			return request.SqlStatements.Sum(x => x.timeTaken);
		}

		/// <summary>
		/// Null when props is null or the key is absent.
		/// </summary>
		public static string GetProp(this IProfileRequest request, string key)
		{
			string val;
			if (request.props != null && request.props.TryGetValue(key, out val)) { return val; }
			return null;
		}
		public static long? GetPropLong(this IProfileRequest request, string key)
		{
			string val;
			long parsed;
			// A value that is missing, not numeric or out of range gives null.
			if (request.props != null && request.props.TryGetValue(key, out val) && long.TryParse(val, out parsed)) { return parsed; }
			return null;
		}
		public static short? GetPropShort(this IProfileRequest request, string key)
		{
			string val;
			short parsed;
			// E.g. "70000" does not fit in a short, so it gives null rather than throwing.
			if (request.props != null && request.props.TryGetValue(key, out val) && short.TryParse(val, out parsed)) { return parsed; }
			return null;
		}

		public static bool HasFrame(this IProfileRequest request, short? methodId)
		{
			// Any stops at the first match, and because FindFrames yields lazily the rest of the
			// tree is not walked.
			return request.FindFrames(x => x.id == methodId).Any();
		}
		public static bool HasFrameByString(this IProfileRequest request, string methodName)
		{
			return request.FindFrames(x => x.call == methodName).Any();
		}
		/// <summary>
		/// These overloads search only the given list and its descendants instead of
		/// request.stacks.
		/// </summary>
		public static bool HasFrame(this IProfileRequest request, List<Frame> stacks, short? methodId)
		{
			return request.FindFrames(stacks, x => x.id == methodId).Any();
		}
		public static bool HasFrameByString(this IProfileRequest request, List<Frame> stacks, string methodName)
		{
			return request.FindFrames(stacks, x => x.call == methodName).Any();
		}

		public static IEnumerable<Frame> FindFrames(this IProfileRequest request, Func<Frame, bool> frameSelector)
		{
			return request.FindFrames(request.stacks ?? new List<Frame>(), frameSelector);
		}
		/// <summary>
		/// Lazy depth-first pre-order walk: each frame is tested before its children, and siblings
		/// come after the whole subtree. A null stacks is treated as empty. A null selector yields
		/// nothing, but the tree is still walked.
		/// </summary>
		public static IEnumerable<Frame> FindFrames(this IProfileRequest request, List<Frame> stacks, Func<Frame, bool> frameSelector)
		{
			if (stacks == null) { stacks = new List<Frame>(); }
			var frameCount = stacks.Count;
			for (var i = 0; i < frameCount; i++)
			{
				var frame = stacks[i];
				if (frameSelector != null && frameSelector(frame)) { yield return frame; }
				if (frame.stacks != null && frame.stacks.Count > 0)
				{
					foreach (var subS in request.FindFrames(frame.stacks, frameSelector)) { yield return subS; }
				}
			}

		}

		/// <summary>
		/// Yields the ancestors of frame that match the selector, nearest first, up to the root.
		/// The frame itself is never tested.
		/// </summary>
		public static IEnumerable<Frame> FindParent(this IProfileRequest request, Frame frame, Func<Frame, bool> frameSelector)
		{
			if (frameSelector != null && frame.parent != null && (frameSelector(frame.parent))) { yield return frame.parent; }
			if (frame.parent != null) { foreach (var item in request.FindParent(frame.parent, frameSelector)) { yield return item; } }
		}

		[Obsolete("Use FindFrames", false)]
		public static Frame FindFrame(this IProfileRequest request, string call, decimal? reqBegin = null)
		{
			return FindFrame(request, request.stacks, call, reqBegin);
		}

		/// <summary>
		/// Returns the first frame in depth-first pre-order whose call matches and, when reqBegin
		/// is given, whose reqBegin matches too. Returns null when nothing matches.
		/// </summary>
		[Obsolete("Use FindFrames", false)]
		public static Frame FindFrame(this IProfileRequest request, List<Frame> stacks, string call, decimal? reqBegin)
		{
			if (stacks == null) { return null; }
			var frameCount = stacks.Count;
			for (var i = 0; i < frameCount; i++)
			{
				var frame = stacks[i];
				if (frame.call == call)
				{
					if (reqBegin == null) { return frame; }
					if (reqBegin == frame.reqBegin) { return frame; }
				}
				if (frame.stacks != null && frame.stacks.Count > 0)
				{
					var found = FindFrame(request, frame.stacks, call, reqBegin);
					if (found != null) { return found; }
				}
			}
			return null;
		}
	}

	public class ProfileRequestFrameComparer : IComparer<Frame>
	{
		/// <summary>
		/// Sorts ascending by reqBegin, and when neither value is greater than the other, falls
		/// back to index.
		/// </summary>
		public int Compare(Frame x, Frame y)
		{
			if (x.reqBegin > y.reqBegin) { return 1; }
			if (x.reqBegin < y.reqBegin) { return -1; }
			return x.index.CompareTo(y.index);
		}
	}
}
