using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using DevDash.Controllers;
using DevDash.PelleVik;
using Profiler.Models;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// J15 the premium and demo gates and the feature gates, J16 the URL statistics behind the
	/// premium gate.
	/// </summary>
	[Collection("host")]
	public class GateTests : IDisposable
	{
		private readonly DashHost _host;
		private readonly HubListener _hub;

		public GateTests(DashHost host)
		{
			_host = host;
			_hub = new HubListener(host, "toast");
		}

		public void Dispose() => _hub.Dispose();

		[Fact]
		public async Task PremiumRoutesAnswer426ToTheFreeLicenceAndNotDemoRoutes401ToTheDemonstration()
		{
			await Online.Register(_host, verify: true);
			var premium = await _host.Http.GetAsync("trace/stats/MyApp/GET-/Home");
			var notDemo = await _host.Http.GetAsync("test/notdemo");
			Online.SetLicence(LicenseType.Enterprise);
			var enterprise = await _host.Http.GetAsync("trace/stats/MyApp/GET-/Home");
			Online.SetLicence(LicenseType.Standard, demo: true);
			var demoPremium = await _host.Http.GetAsync("trace/stats/MyApp/GET-/Home");
			var demoNotDemo = await _host.Http.GetAsync("test/notdemo");

			Assert.Equal(HttpStatusCode.UpgradeRequired, premium.StatusCode);
			Assert.Equal(HttpStatusCode.OK, notDemo.StatusCode);
			Assert.Equal(HttpStatusCode.OK, enterprise.StatusCode);
			Assert.Equal(HttpStatusCode.OK, demoPremium.StatusCode);
			Assert.Equal(HttpStatusCode.Unauthorized, demoNotDemo.StatusCode);
		}

		[Theory]
		[InlineData(LicenseType.Standard, false, false, true, false)]
		[InlineData(LicenseType.PremiumTrial, false, true, true, true)]
		[InlineData(LicenseType.Premium, false, true, false, true)]
		[InlineData(LicenseType.Standard, true, true, false, true)]
		public void FeatureGatesFollowTheLicence(LicenseType license, bool demo, bool suggestions, bool marketing, bool premium)
		{
			Online.SetLicence(license, demo);

			Assert.Equal(suggestions, AuthorizationProvider.IsAuthorized(ResourceType.Suggestions));
			Assert.Equal(marketing, AuthorizationProvider.IsAuthorized(ResourceType.TraceListBanners));
			Assert.Equal(marketing, AuthorizationProvider.IsAuthorized(ResourceType.MarketingTraceOpenedPopup));
			Assert.Equal(premium, AuthorizationProvider.IsPremium());
		}

		[Fact]
		public void StatsBehindTheGateComeFromTheEncryptedDiskCacheWithDisplayValuesAndLinks()
		{
			Online.SetLicence(LicenseType.Premium, id: "url-stats-tests");
			var cache = UrlStatsCache.Instance;
			cache.SaveToDisk(new UrlStats
			{
				AppName = "myapp", UrlKey = "get-/home", TimeStamp = DateTimeOffset.UtcNow,
				Stats = new List<UrlStat>
				{
					new UrlStat { AppId = "42", Env = "Prod", AvgResponseTime = 0.25m, RequestsPerMinute = 3.5m },
					new UrlStat { Env = "Dev", CompareUrl = "https://elsewhere.example/" }
				}
			});

			var stats = new PremiumController().StackifyStats("MyApp", "GET-/Home");

			Assert.Equal(new[] { "250", "0", "3.5" }, new[] { stats.Stats[0].AvgDisplay, stats.Stats[0].EPMDisplay, stats.Stats[0].RPMDisplay });
			Assert.Equal("https://s1.stackify.com/performance/url/42?urlKey=get-/home&envname=Prod&range=Last Day", stats.Stats[0].CompareUrl);
			Assert.Equal(new[] { "??", "??", "??" }, new[] { stats.Stats[1].AvgDisplay, stats.Stats[1].EPMDisplay, stats.Stats[1].RPMDisplay });
			Assert.Equal("https://elsewhere.example/", stats.Stats[1].CompareUrl);
			string file = Directory.GetFiles(cache.GetFolder(), "*.cache", SearchOption.AllDirectories).Single();
			Assert.DoesNotContain("Prod", File.ReadAllText(file));
		}

		[Fact]
		public async Task AStaleEntryIsFetchedAgainAndTheRefusalDowngradesThePremiumAccount()
		{
			await Online.Register(_host, verify: true);
			Online.SetLicence(LicenseType.Premium);
			UrlStatsCache.Instance.SaveToDisk(new UrlStats
			{
				AppName = "myapp", UrlKey = "get-/old", TimeStamp = DateTimeOffset.UtcNow.AddMinutes(-31),
				Stats = new List<UrlStat> { new UrlStat { AppId = "1" } }
			});

			var stats = new PremiumController().StackifyStats("MyApp", "GET-/Old");

			Assert.Empty(stats.Stats);
			Assert.Equal("Your Premium license has expired, please upgrade", (string)_hub.Next("toast")[0]);
			Assert.Equal((short)LicenseType.Degraded, AccountManager.GetAccountInfo().DeviceLicense);
			Assert.Equal(HttpStatusCode.UpgradeRequired, (await _host.Http.GetAsync("trace/stats/MyApp/GET-/Old")).StatusCode);
		}
	}

	public class NotDemoController : ApiController
	{
		[HttpGet, Route("test/notdemo"), NotDemoAuthorize]
		public string Get() => "open";
	}
}
