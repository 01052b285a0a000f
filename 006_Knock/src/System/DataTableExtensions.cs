/*
 * Splits a DataTable lazily into consecutive tables of at most partitionSize rows, each a
 * schema-only clone filled with its own imported slice of rows.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace System
{
	public static class DataTableExtensions
	{
		public static IEnumerable<DataTable> Partition( this DataTable dataTable, int partitionSize )
        {
			var dtCount = Math.Ceiling(((double) dataTable.Rows.Count));
			// With 10 rows and a size of 4, i runs 0, 1, 2 (while i < 2.5), giving rows 0–3, 4–7
			// and 8–9.
			for (var i = 0; i < dtCount / partitionSize; i++)
			{
				yield return Partition(dataTable, (i * partitionSize), (i * partitionSize) + partitionSize);
			}
        }

		private static DataTable Partition( DataTable dataTable, int index, int endIndex )
		{
			var newDt = dataTable.Clone();
			for (var i = index; i < endIndex && i < dataTable.Rows.Count; i++)
			{
				var row = dataTable.Rows[i];
				newDt.ImportRow(row);
			}

			return newDt;
		}
	}
}
