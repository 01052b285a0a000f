using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrileRix.Windows
{
	/// <summary>
	/// A file found by FastDirectoryEnumerator.
	/// </summary>
	public class FileData
	{
		public string Name { get; set; }
	}

	public static class FastDirectoryEnumerator
	{
		/// <summary>
		/// The files whose names match the pattern (* and ?), compared without regard to case as
		/// Windows does, read lazily.
		/// </summary>
		public static IEnumerable<FileData> EnumerateFiles(string path, string searchPattern, SearchOption searchOption)
		{
			var name = new Regex("^" + Regex.Escape(searchPattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
			return new DirectoryInfo(path).EnumerateFiles("*", searchOption)
				.Where(x => name.IsMatch(x.Name))
				.Select(x => new FileData { Name = x.Name });
		}
	}
}
