using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrileRix.Core
{
	/// <summary>
	/// Reads and writes an ini file of [Section] headers and key=value lines. Names match without
	/// regard to case; a missing file reads as empty and is created by SaveSettings.
	/// </summary>
	public class IniParser
	{
		private readonly string _path;
		private readonly List<KeyValuePair<string, List<KeyValuePair<string, string>>>> _sections =
			new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();

		public IniParser(string path)
		{
			_path = path;
			if (!File.Exists(path))
				return;

			List<KeyValuePair<string, string>> current = GetSection("", true);
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
					continue;
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					current = GetSection(line.Substring(1, line.Length - 2).Trim(), true);
					continue;
				}

				int eq = line.IndexOf('=');
				if (eq > 0)
					Set(current, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
			}
		}

		/// <summary>
		/// The value, or null when the section or key is missing.
		/// </summary>
		public string GetSetting(string section, string key)
		{
			List<KeyValuePair<string, string>> settings = GetSection(section, false);
			return settings?.FirstOrDefault(i => i.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
		}

		/// <summary>
		/// Adds the key, or replaces its value; nothing is written until SaveSettings.
		/// </summary>
		public void AddSetting(string section, string key, string value)
		{
			Set(GetSection(section, true), key, value);
		}

		public void SaveSettings()
		{
			var lines = new List<string>();
			foreach (var section in _sections.Where(s => s.Value.Count > 0))
			{
				if (section.Key.Length > 0)
					lines.Add($"[{section.Key}]");
				lines.AddRange(section.Value.Select(i => $"{i.Key}={i.Value}"));
				lines.Add("");
			}

			File.WriteAllLines(_path, lines);
		}

		private List<KeyValuePair<string, string>> GetSection(string name, bool create)
		{
			var found = _sections.FirstOrDefault(s => s.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
			if (found == null && create)
			{
				found = new List<KeyValuePair<string, string>>();
				_sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(name, found));
			}

			return found;
		}

		private static void Set(List<KeyValuePair<string, string>> settings, string key, string value)
		{
			int index = settings.FindIndex(i => i.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
			var pair = new KeyValuePair<string, string>(index < 0 ? key : settings[index].Key, value);
			if (index < 0)
				settings.Add(pair);
			else
				settings[index] = pair;
		}
	}
}
