using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PrileRix.Core
{
	public static class CoreExtensions
	{
		/// <summary>
		/// MD5 of the UTF-8 text as 32 lower-case hex digits.
		/// </summary>
		public static string GetMD5Checksum(this string value)
		{
			using (var md5 = MD5.Create())
			{
				return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLower();
			}
		}

		/// <summary>
		/// The first <paramref name="length"/> characters, or the whole string when shorter.
		/// </summary>
		public static string Left(this string value, int length)
		{
			return value == null || value.Length <= length ? value : value.Substring(0, length);
		}

		/// <summary>
		/// The last <paramref name="length"/> characters, or the whole string when shorter.
		/// </summary>
		public static string Right(this string value, int length)
		{
			return value == null || value.Length <= length ? value : value.Substring(value.Length - length);
		}

		/// <summary>
		/// Replaces every occurrence of <paramref name="oldValue"/> compared the given way.
		/// </summary>
		public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
		{
			var sb = new StringBuilder();
			int start = 0, pos;
			while ((pos = value.IndexOf(oldValue, start, comparison)) >= 0)
			{
				sb.Append(value, start, pos - start).Append(newValue);
				start = pos + oldValue.Length;
			}

			return sb.Append(value, start, value.Length - start).ToString();
		}

		public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (var item in items)
			{
				action(item);
			}
		}

		/// <summary>
		/// Cuts the time down to a whole multiple of <paramref name="span"/>, keeping its kind.
		/// </summary>
		public static DateTime Truncate(this DateTime value, TimeSpan span)
		{
			return span == TimeSpan.Zero ? value : value.AddTicks(-(value.Ticks % span.Ticks));
		}

		/// <summary>
		/// Moves the reader to a byte position of its stream, dropping what it had buffered.
		/// </summary>
		public static void SetPosition(this StreamReader reader, long position)
		{
			reader.BaseStream.Position = position;
			reader.DiscardBufferedData();
		}
	}
}
