using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using DevDashWindowsHost;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// The program as its start runs it, in a folder of its own with a stackify.ini that names a
	/// free loopback port; shared by the tests of the collection.
	/// </summary>
	public sealed class DashHost : IDisposable
	{
		public readonly int Port;
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "devdash-" + Guid.NewGuid().ToString("N"));
		public readonly HttpClient Http;
		/// <summary>The online service's stand-in, on the ports the tests' settings name.</summary>
		public readonly OnlineService.Service Online;
		private readonly string _previousFolder = Environment.CurrentDirectory;
		private readonly IDisposable _server;

		public DashHost()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			Directory.CreateDirectory(Folder);
			File.WriteAllText(Path.Combine(Folder, "stackify.ini"), $"[Settings]\nPort={Port}\n");
			Environment.CurrentDirectory = Folder;
			// The program reads its version from the entry assembly, which a test's domain lacks:
			// running this assembly's empty Main makes it the entry assembly.
			if (Assembly.GetEntryAssembly() == null)
				AppDomain.CurrentDomain.ExecuteAssembly(typeof(DashHost).Assembly.Location);
			Online = OnlineService.Service.Start(new Uri(ConfigurationManager.AppSettings["Uri.ApiRoot"]).Port,
				new Uri(ConfigurationManager.AppSettings["Uri.LinkBelnonia"]).Port);
			_server = Program.Start();
			Http = new HttpClient { BaseAddress = new Uri($"http://localhost:{Port}/") };
		}

		public void Dispose()
		{
			Http.Dispose();
			_server.Dispose();
			Online.Dispose();
			Environment.CurrentDirectory = _previousFolder;
			try { Directory.Delete(Folder, true); } catch (IOException) { }
		}

		public static void Main()
		{
		}
	}

	[CollectionDefinition("host")]
	public class HostCollection : ICollectionFixture<DashHost> { }
}
