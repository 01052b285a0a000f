using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Prefix.Resources
{
	/// <summary>
	///     Used to map Resource File references to embedded resource.
	/// </summary>
	public static class ResourceProvider
	{
		/// <summary>
		/// Used for jumping files from different locations to aid testing.
		/// </summary>
		private static readonly bool TestingMode;

		/// <summary>
		/// Static initialization of this class.
		/// </summary>
		static ResourceProvider()
		{
			_assemblyDirectory = String.Empty;

			// Testing mode is fixed once per process, from whether the folder holding this
			// assembly contains "DevDashTestConsole" (a case-sensitive match).
			var uri = new UriBuilder(typeof(ResourceProvider).GetTypeInfo().Assembly.CodeBase);
			TestingMode = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path)).Contains("DevDashTestConsole");
		}

		/// <summary>
		/// Where the test Resources are located.
		/// </summary>
		private static string _assemblyDirectory;

		/// <summary>
		/// Provide the Assembly Directory where the (.dll) resources are located.
		/// </summary>
		public static void SetAssemblyDirectory(string path)
		{
			// Outside testing mode the override is ignored, so shipped builds always read the
			// embedded copy.
			if(!TestingMode)
				return;

			_assemblyDirectory = path;
		}


		/// <summary>
		/// If running in testing mode, we give the option to move the reference location of the local resources so we dont have to keep them
		/// embedded in our assembly. This makes our resources dynamic.
		/// </summary>
		private static string AssemblyDirectory()
		{
			// Null, empty or whitespace means no override, so the path is derived from the
			// assembly location.
			if(!String.IsNullOrWhiteSpace(_assemblyDirectory))
				return _assemblyDirectory;

			var uri = new UriBuilder(typeof(ResourceProvider).GetTypeInfo().Assembly.CodeBase);

			var directoryName = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
			var assembly = typeof(ResourceProvider).GetTypeInfo().Assembly;

			// Keeps the text before "DevDashTestConsole" and appends the assembly name, e.g.
			// "C:\src\DevDashTestConsole\bin" with assembly "Prefix.Resources" gives
			// "C:\src\Prefix.Resources".
			directoryName =
				$"{directoryName.Split(new[] {"DevDashTestConsole"}, StringSplitOptions.RemoveEmptyEntries)[0]}{assembly.GetName().Name}";

			_assemblyDirectory = directoryName;

			return _assemblyDirectory;
		}
		
		
		
		private static FileStream GetFileStream(string file)
		{
			return new FileStream(AssemblyDirectory().TrimEnd('\\') + "\\" + file, FileMode.Open, FileAccess.Read,
				FileShare.ReadWrite);
		}

		/// <summary>
		///     This will distinguish whether a Resource is embedded, or will look to see if it is a local resource in testing mode
		/// </summary>
		public static Stream GetResourceStream(string file)
		{
			if(TestingMode)
				try
				{
					return GetFileStream(file);
				}
				catch
				{
					//Gracefully degrade
				}

			var assembly = typeof(ResourceProvider).GetTypeInfo().Assembly;
			var res = assembly.GetManifestResourceNames();
			// Builds the manifest name by prefixing the assembly name and turning spaces into
			// underscores and slashes into dots, e.g. "Img/a b.png" becomes
			// "Prefix.Resources.Img.a_b.png".
			var search = (assembly.GetName().Name + "." + file.Replace(" ", "_").Replace("\\", ".").Replace("/", ".")).Replace("..", ".");


			search = res.FirstOrDefault(i => i.Equals(search, StringComparison.OrdinalIgnoreCase));

			// With no matching embedded resource this tries the disk file again, so a missing file
			// throws instead of returning null.
			return (search != null ? assembly.GetManifestResourceStream(search) : null) ?? GetFileStream(file);
		}
	}
}
