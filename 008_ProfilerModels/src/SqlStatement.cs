/*
 * A captured SQL statement with its timing and text forms, and an ordered SQL parameter.
 */
namespace Profiler.Models
{
	public class SqlStatement
	{
		public decimal timeTaken { get; set; }
		public string type { get; set; }
		public string hash { get; set; }
		public string display { get; set; }
		public string cleanSql { get; set; }
		public string rawSql { get; set; }
		public string strippedSql { get; set; }
		public string provider { get; set; }
		public int Affected { get; set; }
		public string Address { get; set; }

		/// <summary>
		/// Shallow copy made by MemberwiseClone, so the copy shares its string references with the
		/// original.
		/// </summary>
		public SqlStatement Clone()
		{
			return (SqlStatement)this.MemberwiseClone();
		}

		/// <summary>
		/// Returns display, which may be null.
		/// </summary>
		public override string ToString()
		{
			return display;
		}
	}
	public class SqlParam
	{
		public int Order { get; set; }
		public string Name { get; set; }
		public string Value { get; set; }
	}
}
