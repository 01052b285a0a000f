using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using NamedPipeWrapper;
using Newtonsoft.Json;

namespace AssemblyMapper
{
	/// <summary>
	/// AssemblyMapper -d "output folder" "app folder or exe": maps the assemblies (*.dll, *.exe) of
	/// a folder and its subfolders, or one exe. For each it writes, in the output folder,
	/// "file.hash\contents.json" (the types, their base types, interfaces and methods) and
	/// "file.hash.json" (its summary, or why it could not be read), where the hash is that of the
	/// assembly's folder as the dashboard looks it up. When the dashboard listens on its pipe, each
	/// map is reported there as (percent done, contents.json path).
	/// </summary>
	public static class Program
	{
		// The dashboard's default AssemblyMapperPipeline setting.
		private const string PipeName = "StackifyAssemblyMapper";

		public static int Main(string[] args)
		{
			// Started as "...\tools\AssemblyMapper.exe", Mono on Linux takes the folder above for the
			// program's own: its libraries are loaded from beside it.
			string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', '/'));
			AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
			{
				string file = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
				return File.Exists(file) ? Assembly.LoadFrom(file) : null;
			};
			return Map(args);
		}

		private static int Map(string[] args)
		{
			int d = Array.IndexOf(args, "-d");
			if (d < 0 || d + 1 >= args.Length || args.Length != 3)
			{
				Console.Error.WriteLine("usage: AssemblyMapper -d <output folder> <app folder or exe>");
				return 2;
			}
			string output = args[d + 1];
			string path = args[d == 0 ? 2 : 0];

			List<KeyValuePair<string, string>> files = Assemblies(path);
			Directory.CreateDirectory(output);
			NamedPipeClient<Tuple<int, string>> pipe = Connect();
			var resolver = new DefaultAssemblyResolver();
			try
			{
				for (int i = 0; i < files.Count; i++)
				{
					string contents = Write(output, files[i].Key, files[i].Value, resolver);
					Console.WriteLine(contents ?? $"skipped {files[i].Value}");
					if (contents != null) pipe?.PushMessage(Tuple.Create((i + 1) * 100 / files.Count, contents));
				}
			}
			finally
			{
				pipe?.Stop();
				resolver.Dispose();
			}
			return 0;
		}

		/// <summary>
		/// Each assembly with its folder, the folders listed as the dashboard lists them.
		/// </summary>
		private static List<KeyValuePair<string, string>> Assemblies(string path)
		{
			if (File.Exists(path))
				return new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(Path.GetDirectoryName(path), path) };
			List<string> dirs = Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories).ToList();
			dirs.Add(path);
			return dirs.SelectMany(dir => Directory.EnumerateFiles(dir)
					.Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
					.Select(f => new KeyValuePair<string, string>(dir, f)))
				.ToList();
		}

		private static NamedPipeClient<Tuple<int, string>> Connect()
		{
			var pipe = new NamedPipeClient<Tuple<int, string>>(PipeName);
			try
			{
				pipe.Start(1000);
				return pipe;
			}
			catch (TimeoutException)
			{
				pipe.Stop();
				return null;
			}
		}

		/// <summary>
		/// Writes the summary and, for a readable assembly, the map; the map's path, else null.
		/// </summary>
		private static string Write(string output, string dir, string file, DefaultAssemblyResolver resolver)
		{
			string name = Path.GetFileName(file) + $".{dir.ToLower().GetHashCode()}".Replace("-", "_");
			string contents = Path.Combine(output, name, "contents.json");
			object summary;
			try
			{
				resolver.AddSearchDirectory(dir);
				using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(file, new ReaderParameters { AssemblyResolver = resolver }))
				{
					var map = new
					{
						path = file,
						fullname = assembly.FullName,
						name = assembly.Name.Name,
						version = assembly.Name.Version.ToString(),
						dependencies = assembly.Modules.SelectMany(m => m.AssemblyReferences).Select(r => r.FullName).ToArray(),
						types = assembly.Modules.SelectMany(m => m.GetTypes()).Where(t => !t.Name.StartsWith("<")).Select(t => new
						{
							name = t.FullName,
							inheritance = BaseTypes(t).ToArray(),
							interfaces = t.Interfaces.Select(i => i.InterfaceType.FullName).ToArray(),
							methods = t.Methods.Select(m => m.Name).Distinct().ToArray()
						}).ToArray()
					};
					Directory.CreateDirectory(Path.GetDirectoryName(contents));
					File.WriteAllText(contents, JsonConvert.SerializeObject(map));
					summary = new { map.path, map.fullname, map.name, map.version, types = map.types.Length };
				}
			}
			catch (BadImageFormatException ex)
			{
				summary = new { path = file, name = Path.GetFileName(file), exception = ex.Message };
				contents = null;
			}
			File.WriteAllText(Path.Combine(output, name + ".json"), JsonConvert.SerializeObject(summary));
			return contents;
		}

		/// <summary>
		/// The base type chain, as far as the assemblies beside it and the framework resolve it.
		/// </summary>
		private static IEnumerable<string> BaseTypes(TypeDefinition type)
		{
			for (TypeReference baseType = type.BaseType; baseType != null;)
			{
				yield return baseType.FullName;
				TypeDefinition resolved;
				try { resolved = baseType.Resolve(); }
				catch (AssemblyResolutionException) { yield break; }
				baseType = resolved?.BaseType;
			}
		}
	}
}
