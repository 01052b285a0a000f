/*
 * Parses and formats trace keys in the form "V1|<guid>|C<client>|CD<device>|". Parse and TryParse
 * apply the same rules. Parse throws FormatException on bad input, while TryParse returns false
 * with a null result. GetKeyString writes the same layout back.
 */
using System;

namespace Profiler.Models
{
	public enum TraceKeyVersion
	{
		V1
	}
	public class TraceKey
	{
		public TraceKeyVersion Version { get; set; }

		public static TraceKey Parse(string key)
		{
			string traceId;
			var clientId = 0;
			var deviceId = 0;
			var version = TraceKeyVersion.V1;
			if (key.StartsWith("V1|"))
			{
				// Empty entries are dropped, so the trailing "|" adds no part. E.g.
				// "V1|<guid>|C5|CD7|" gives ClientId 5 and DeviceId 7.
				var parts = key.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
				version = TraceKeyVersion.V1;
				Guid gId;
				if (parts.Length < 2 || !Guid.TryParse(parts[1], out gId)) { throw new FormatException("Invalid Key Format"); }
				traceId = parts[1];
				// Substring(1) skips the first char without checking it, and a missing part leaves
				// ClientId at 0.
				if (parts.Length > 2 && !int.TryParse(parts[2].Substring(1), out clientId)) { throw new FormatException("Invalid Key Format"); }
				// Substring(2) skips two chars, so parts shorter than 2 are rejected first. A
				// missing part leaves DeviceId at 0.
				if (parts.Length > 3 && (parts[3].Length < 2 || !int.TryParse(parts[3].Substring(2), out deviceId))) { throw new FormatException("Invalid Key Format"); }

			}
			else { throw new FormatException("Invalid Key Format"); }
			return new TraceKey { TraceId = traceId, ClientId = clientId, DeviceId = deviceId, Version = version };
		}

		public static bool TryParse(string key, out TraceKey traceKey)
		{
			string traceId;
			var clientId = 0;
			var deviceId = 0;
			var version = TraceKeyVersion.V1;
			traceKey = null;
			if (key.StartsWith("V1|"))
			{
				var parts = key.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
				version = TraceKeyVersion.V1;
				Guid gId;
				if (parts.Length < 2 || !Guid.TryParse(parts[1], out gId)) { return false; }
				traceId = parts[1];
				if (parts.Length > 2 && !int.TryParse(parts[2].Substring(1), out clientId)) { return false; }
				if (parts.Length > 3 && (parts[3].Length < 2 || !int.TryParse(parts[3].Substring(2), out deviceId))) { return false; }

			}
			else { return false; }
			traceKey = new TraceKey { TraceId = traceId, ClientId = clientId, DeviceId = deviceId, Version = version };
			return true;
		}

		public int DeviceId { get; set; }
		public int ClientId { get; set; }
		public string TraceId { get; set; }

		public string GetKeyString()
		{
			switch (Version)
			{
				// Ids that were absent when parsing are written out as 0, e.g. "C0|CD0|".
				case TraceKeyVersion.V1: return string.Format("V1|{0}|C{1}|CD{2}|", TraceId, ClientId, DeviceId);
				default: return base.ToString();
			}
		}
		public override string ToString()
		{
			return GetKeyString();
		}
	}
}
