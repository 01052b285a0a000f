using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DevDash.Controllers;
using DevDash.PelleVik;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// The premium and demo gates and the feature gates, and the URL statistics behind the
	/// premium gate. No test gives the account a paid licence, so what lies behind the premium
	/// gate is called directly.
	/// </summary>
	[Collection("host")]
	public class GateTests
	{
		private readonly DashHost _host;

		public GateTests(DashHost host)
		{
			_host = host;
		}

		[Fact]
		public async Task TheFreeLicenceIsAskedToUpgradeAndGetsNoPremiumFeaturesAndTheDemonstrationIsRefusedWhatIsNotForIt()
		{
			await Online.Register(_host);
			var premium = await _host.Http.GetAsync("trace/stats/MyApp/GET-/Home");
			// The custom instrumentation page is premium and not for the demonstration.
			var premiumNotDemo = await _host.Http.GetAsync("config");
			HttpResponseMessage demo;
			using (Online.Demo())
				demo = await _host.Http.GetAsync("config");

			Assert.Equal(HttpStatusCode.UpgradeRequired, premium.StatusCode);
			Assert.Equal(HttpStatusCode.UpgradeRequired, premiumNotDemo.StatusCode);
			Assert.Equal(HttpStatusCode.Unauthorized, demo.StatusCode);
			Assert.False(AuthorizationProvider.IsPremium());
			Assert.False(AuthorizationProvider.IsAuthorized(ResourceType.Suggestions));
			Assert.True(AuthorizationProvider.IsAuthorized(ResourceType.TraceListBanners));
			Assert.True(AuthorizationProvider.IsAuthorized(ResourceType.MarketingTraceOpenedPopup));
		}

		[Fact]
		public void StatsBehindTheGateComeFromAFreshEntryOfTheEncryptedDiskCacheWithDisplayValuesAndLinks()
		{
			var account = AccountManager.GetDefaultAccountInfo();
			account.Id = "url-stats-tests";
			AccountManager.SetAccountInfo(account);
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
			cache.SaveToDisk(new UrlStats
			{
				AppName = "myapp", UrlKey = "get-/old", TimeStamp = DateTimeOffset.UtcNow.AddMinutes(-31),
				Stats = new List<UrlStat> { new UrlStat { AppId = "1", Env = "Prod" } }
			});

			var stats = new PremiumController().StackifyStats("MyApp", "GET-/Home");

			Assert.Equal(new[] { "250", "0", "3.5" }, new[] { stats.Stats[0].AvgDisplay, stats.Stats[0].EPMDisplay, stats.Stats[0].RPMDisplay });
			Assert.Equal("https://s1.stackify.com/performance/url/42?urlKey=get-/home&envname=Prod&range=Last Day", stats.Stats[0].CompareUrl);
			Assert.Equal(new[] { "??", "??", "??" }, new[] { stats.Stats[1].AvgDisplay, stats.Stats[1].EPMDisplay, stats.Stats[1].RPMDisplay });
			Assert.Equal("https://elsewhere.example/", stats.Stats[1].CompareUrl);
			// A stale entry is fetched again only for a paid licence: the free one gets none.
			Assert.Empty(new PremiumController().StackifyStats("MyApp", "GET-/Old").Stats);
			Assert.All(Directory.GetFiles(cache.GetFolder(), "*.cache", SearchOption.AllDirectories), f => Assert.DoesNotContain("Prod", File.ReadAllText(f)));
		}
	}
}
