using System;
using System.IO;

namespace DevDash.Tests
{
	/// <summary>
	/// A copy of stubs/IIS (the server configuration, the sites' folders, iisreset and the IIS setup
	/// key in a Mono registry store) that %windir% and the machine registry point at for this test
	/// run; set before anything reads them.
	/// </summary>
	public static class IisStandIn
	{
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "devdash-iis-" + Guid.NewGuid().ToString("N"));
		public static string ApplicationHost => Path.Combine(Root, "windows", "system32", "inetsrv", "config", "applicationHost.config");

		static IisStandIn()
		{
			string source = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "IIS"));
			foreach (string folder in new[] { "windows", "inetpub", "registry" })
				Copy(Path.Combine(source, folder), Path.Combine(Root, folder));
			Environment.SetEnvironmentVariable("windir", Path.Combine(Root, "windows"));
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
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
