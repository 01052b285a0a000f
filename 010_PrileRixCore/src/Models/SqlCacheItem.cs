using System;

namespace PrileRix.Core.Models
{
	public class SqlCacheItem
	{
		public string StrippedSql;
		public string Display;
		/// <summary>
		/// Set at creation and on each hit, in UTC; CleanupCache removes items not used for a day.
		/// </summary>
		public DateTime Cached = DateTime.UtcNow;

		public bool IsMsSqlSproc;
		public short ParsedOutParamsCount;
	}
}
