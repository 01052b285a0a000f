using System;

namespace PrileRix.Core.Models
{
	public class SqlCacheItem
	{
		public string StrippedSql;
		public string Display;
		/// <summary>
		/// Set at creation in UTC; CleanupCache removes items whose time lies before now.
		/// </summary>
		public DateTime Cached = DateTime.UtcNow;

		public bool IsMsSqlSproc;
		public short ParsedOutParamsCount;
	}
}
