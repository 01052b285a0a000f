using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Xml.Linq;
using DevDashWindowsHost;
using Microsoft.ApplicationInsights.Extensibility;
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
		public readonly DateTime Started = DateTime.UtcNow;
		/// <summary>The online service's stand-in.</summary>
		public readonly OnlineService.Service Online;
		private readonly string _previousFolder = Environment.CurrentDirectory;
		private readonly IDisposable _server;

		public DashHost()
		{
			TestMachine.Install();
			// The online service's stand-in (http and https) goes on ports picked here, written to this
			// domain's .config file, where the program reads its addresses. Mono reads that file once,
			// when the domain first needs it (its first socket does), so it is written before then,
			// and the ports come from below the range the system hands out for port 0.
			int api = new Random().Next(20000, 32000), tls = api + 1;
			string file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			var config = XDocument.Load(file);
			var settings = config.Root.Element("appSettings");
			settings.Elements().Where(x => ((string)x.Attribute("key")).StartsWith("Uri.")).Remove();
			foreach (var (key, value) in new[] { ("Uri.ApiRoot", $"http://localhost:{api}/"),
				("Uri.LinkBelnonia", $"https://localhost:{tls}/api/prefix/validatebelnoniauser"), ("Uri.TraceUpload", $"http://localhost:{api}/api/upload") })
				settings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
			config.Save(file);
			// The usage telemetry goes to the stand-in, on the port it has here.
			TelemetryConfiguration.Active.TelemetryChannel.EndpointAddress = $"http://localhost:{api}/v2/track";
			Port = FreePort();

			Directory.CreateDirectory(Folder);
			File.WriteAllText(Path.Combine(Folder, "stackify.ini"), $"[Settings]\nPort={Port}\n");
			Environment.CurrentDirectory = Folder;
			// The program reads its version from the entry assembly, which a test's domain lacks:
			// running this assembly's empty Main makes it the entry assembly.
			if (Assembly.GetEntryAssembly() == null)
				AppDomain.CurrentDomain.ExecuteAssembly(typeof(DashHost).Assembly.Location);
			// Summaries an earlier run left: the tracker's first cleanup keeps those of the last five minutes.
			DevDash.Models.DataManager.Summaries[Started.AddMinutes(-6)] = new DevDash.Models.AppSummary();
			DevDash.Models.DataManager.Summaries[Started.AddMinutes(-3)] = new DevDash.Models.AppSummary();
			Online = OnlineService.Service.Start(api, tls);
			_server = Program.Start();
			// The tracker's first cleanup, 5 seconds in, finds the IIS stand-in's apps and then runs
			// the hourly job, which would otherwise meet a test's account half way.
			HubTests.Within(20, () => !PrileRix.Core.ProfilerSettings.CachedWebApps.IsEmpty).Wait();
			System.Threading.Thread.Sleep(1000);
			Http = new HttpClient { BaseAddress = new Uri($"http://localhost:{Port}/") };
		}

		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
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
