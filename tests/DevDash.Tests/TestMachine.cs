using System;
using System.IO;

namespace DevDash.Tests
{
	/// <summary>
	/// The Windows machine the host sees in this test run, set before anything reads it: %windir%
	/// and the machine registry point at a copy of stubs/IIS (server configuration, the sites'
	/// folders, iisreset and IIS's setup key in a Mono registry store), and the event log is
	/// Mono's local store in a folder of its own.
	/// </summary>
	public static class TestMachine
	{
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "devdash-machine-" + Guid.NewGuid().ToString("N"));
		public static string ApplicationHost => Path.Combine(Root, "windows", "system32", "inetsrv", "config", "applicationHost.config");
		public static string IisReset => Path.Combine(Root, "windows", "system32", "iisreset.exe");

		static TestMachine()
		{
			string source = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "IIS"));
			foreach (string folder in new[] { "windows", "inetpub", "registry" })
				Copy(Path.Combine(source, folder), Path.Combine(Root, folder));
			Environment.SetEnvironmentVariable("windir", Path.Combine(Root, "windows"));
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
		}

		public static void Install() { }

		private static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (string folder in Directory.GetDirectories(from))
				Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
		}
	}
}
