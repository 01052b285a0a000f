/*
 * Requests the dashboard's fixed routes over HTTP against the shared host. The tests check that
 * the host started on the port named in stackify.ini and saved its settings there, that embedded
 * files come back with their media type and a no-cache header, and that templates have their
 * tokens filled in. They also check that a path climbing out of a route's folder is refused
 * without leaking the ini.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// The start and the static routes, over HTTP through the real Startup.
	/// </summary>
	[Collection("host")]
	public class StaticRouteTests
	{
		private readonly DashHost _host;

		public StaticRouteTests(DashHost host)
		{
			_host = host;
		}

		[Fact]
		public async Task StartListensOnThePortFromStackifyIniAndKeepsItsSettings()
		{
			// Any served file shows the host answers on the port the client uses.
			var response = await _host.Http.GetAsync("favicon/favicon.ico");

			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			// The settings hold the port the host was given, and the ini keeps it along with a
			// device id that must parse as a GUID.
			Assert.Equal(_host.Port, SettingsManager.DashSettings.Port);
			string ini = File.ReadAllText(Path.Combine(_host.Folder, "stackify.ini"));
			Assert.Contains($"Port={_host.Port}", ini);
			Assert.Contains("DeviceID=", ini);
			Assert.True(System.Guid.TryParse(SettingsManager.DashSettings.DeviceID, out _));
		}

		[Theory]
		[InlineData("favicon/favicon.ico", "image/x-icon")]
		[InlineData("content/site.min.css", "text/css")]
		[InlineData("scripts/dash.min.js", "application/javascript")]
		[InlineData("file/pages/trace.html", "text/html")]
		public async Task ServesEmbeddedFilesWithTheirTypeAndCachingOff(string path, string type)
		{
			var response = await _host.Http.GetAsync(path);
			byte[] body = await response.Content.ReadAsByteArrayAsync();

			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			Assert.Equal(type, response.Content.Headers.ContentType.MediaType);
			// A body over 50 bytes rules out an empty answer for each file.
			Assert.True(body.Length > 50);
			// The tests' App.config sets CacheStaticResources to false.
			Assert.True(response.Headers.CacheControl.NoCache);
		}

		[Fact]
		public async Task TemplatesGetTheirTokens()
		{
			string help = await _host.Http.GetStringAsync("templates/help.html");

			// The help template's link token is replaced by Uris.OpsRoot, and no "@@" marker is
			// left over.
			Assert.Contains($"href=\"{Uris.OpsRoot}\"", help);
			Assert.DoesNotContain("@@", help);
		}

		[Theory]
		[InlineData("favicon")]
		[InlineData("templates")]
		[InlineData("content")]
		[InlineData("scripts")]
		[InlineData("file")]
		public async Task RefusesPathsThatClimbOut(string route)
		{
			// %252f reaches the route as "%2f", which the route value turns into "/".
			var climb = await _host.Http.GetAsync($"{route}/..%252fstackify.ini");

			// The climb fails with 500, and the answer carries none of the ini's contents.
			Assert.Equal(HttpStatusCode.InternalServerError, climb.StatusCode);
			Assert.DoesNotContain("DeviceID", await climb.Content.ReadAsStringAsync());
		}
	}
}
