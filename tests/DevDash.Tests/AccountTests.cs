/*
 * Drives the dashboard's account routes over HTTP on a test host and checks the pages, JSON
 * answers and hub messages they produce, along with the account AccountManager then holds. Tests
 * register or sign in through the Online helpers, then read the account back for its licence,
 * tokens and function type. _hub listens for the isRegistered and toast messages sent to browsers,
 * so tests can wait for them or drain them. All tests share the "host" collection, so they run one
 * at a time against one saved account and must first set the state they need.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DevDash.Models;
using DevDash.PelleVik;
using Newtonsoft.Json;
using Profiler.Models;
using Xunit;

namespace DevDash.Tests
{
	/// <summary>
	/// The account pages and routes against the online service's stand-in, the licence the
	/// service reports and what its refusals do to the account.
	/// </summary>
	[Collection("host")]
	public class AccountTests : IDisposable
	{
		/// <summary>
		/// The shared fixture; its Http client sends every request and its Folder holds the saved
		/// settings file.
		/// </summary>
		private readonly DashHost _host;
		private readonly HubListener _hub;

		public AccountTests(DashHost host)
		{
			_host = host;
			// xUnit builds one instance per test, so each test gets its own listener, and Dispose
			// closes it so listeners do not pile up on the shared host.
			_hub = new HubListener(host, "isRegistered", "toast");
		}

		public void Dispose() => _hub.Dispose();

		[Fact]
		public async Task NewUserRegistersVerifiesTheMailedCodeAndTheFreeAccountIsReadBackAfterARestart()
		{
			// Resets to the default account so registration starts from an unregistered device,
			// whatever earlier tests left behind.
			AccountManager.SetAccountInfo(AccountManager.GetDefaultAccountInfo());
			// Consumes the message raised by the reset, so the later Next returns the one sent for
			// the registration.
			_hub.Next("isRegistered");
			string email = Online.NewEmail();
			var registered = JsonConvert.DeserializeObject<RegistrationResponse>(
				await (await _host.Http.PostAsync($"account/register/{email}", null)).Content.ReadAsStringAsync());
			string verifyPage = await _host.Http.GetStringAsync("account");
			string code = await Online.Mail(_host, email);
			string prefilled = await _host.Http.GetStringAsync($"account/verifyemail/{code}");
			// A wrong code is tried before the right one so both answers come from the same
			// pending verification.
			string wrong = await Online.PostForm(_host, "account", "token", "12345");
			string verified = await Online.PostForm(_host, "account", "token", code);

			Assert.True(registered.Success);
			Assert.Equal(LicenseType.Standard, registered.Account.License);
			Assert.Equal(AvailableFunctionType.NeedEmailVerification, registered.Account.FunctionType);
			Assert.Contains($"We sent a code to {email}.", verifyPage);
			Assert.Contains($"value=\"{code}\"", prefilled);
			Assert.Contains("error show-true\">Please enter a valid Verification Code", wrong);
			Assert.Contains("<h1>Account</h1>", verified);
			Assert.Contains($"Email: {email}", verified);
			// The browsers hear of the account each time it is stored.
			Assert.Equal(email, (string)_hub.Next("isRegistered")[0]["Email"]);

			// Kept encrypted in stackify.ini, and read back as it was after a restart.
			Assert.DoesNotContain(email, File.ReadAllText(Path.Combine(_host.Folder, "stackify.ini")));
			var saved = AccountManager.GetSavedAccountInfo();
			Assert.Equal(email, saved.Email);
			Assert.Equal((short)LicenseType.Standard, saved.DeviceLicense);
			// Once verified, the saved function type is None rather than NeedEmailVerification as
			// it was at registration.
			Assert.Equal((int)AvailableFunctionType.None, saved.FunctionType);
		}

		[Fact]
		public async Task AjaxVerificationAnswersJsonAndABlankCodeAsksAgainWithoutAnError()
		{
			string email = await Online.Register(_host);
			// Sent as an Ajax request, a wrong code gets a 401 with a JSON body instead of a page.
			var wrong = Online.Ajax(HttpMethod.Post, "account");
			wrong.Content = new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("token", "12345") });
			var refused = await _host.Http.SendAsync(wrong);
			// A blank code shows the page again with the error element hidden (show-false).
			string blank = await Online.PostForm(_host, "account", "token", " ");
			// The real code is read from the mail sent to the registered address; with ajax set,
			// the answer is exactly the JSON asserted below.
			string accepted = await Online.PostForm(_host, "account", "token", await Online.Mail(_host, email), ajax: true);

			Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
			Assert.Equal("application/json", refused.Content.Headers.ContentType.MediaType);
			Assert.Contains("\"success\":false", await refused.Content.ReadAsStringAsync());
			Assert.Contains("error show-false\">", blank);
			Assert.Equal("{\"success\":true,\"message\":\"Successfully verified email address.\"}", accepted);
		}

		[Fact]
		public async Task RequestingAnotherCodeMailsItAndSaysSoToTheBrowserOrOnThePage()
		{
			string email = await Online.Register(_host);
			// The code mailed at registration is read first, so the second Mail call returns the
			// newly requested one.
			string first = await Online.Mail(_host, email);
			var ajax = await _host.Http.SendAsync(Online.Ajax(HttpMethod.Post, "account/requestemailverification"));
			string second = await Online.Mail(_host, email);
			// Asked without Ajax, the route answers with a page that shows the link for requesting
			// a code again.
			string page = await _host.Http.GetStringAsync("account/requestemailverification");

			Assert.Equal(HttpStatusCode.OK, ajax.StatusCode);
			Assert.Equal("Verification Code sent to your email.", (string)_hub.Next("toast")[0]);
			Assert.NotEqual(first, second);
			Assert.Contains("show-true\"><a href=\"/account/requestemailverification\">", page);
		}

		[Fact]
		public async Task PasswordSignInChecksTheGivenUserOverHttpsAndKeepsTheTokensItGets()
		{
			string email = await Online.Register(_host, verify: true);
			// The password set here is the one the sign-in is checked against.
			await Online.GiveUser(_host, email, "right horse");
			string refused = await Online.PostForm(_host, "account/link", "pw", "wrong horse");
			string signedIn = await Online.PostForm(_host, "account/link", "pw", "right horse");
			var account = AccountManager.GetAccountInfo();

			Assert.Contains("error show-true\">Unable to validate password", refused);
			Assert.Contains("<h1>Signed in</h1>", signedIn);
			// The page shows the host assembly's version in three parts, e.g. 1.2.3 for 1.2.3.4.
			Assert.Contains($"(version {typeof(DashHost).Assembly.GetName().Version.ToString(3)})", signedIn);
			Assert.NotNull(account.AuthToken);
			Assert.False(string.IsNullOrEmpty(account.CurrentBearer));
			Assert.Equal((short)LicenseType.Standard, account.DeviceLicense);
		}

		[Fact]
		public async Task TokenSignInOfAnotherAccountAsksBeforeSwappingThenRegistersTheDeviceToIt()
		{
			string current = await Online.Register(_host);
			string other = Online.NewEmail();
			await Online.GiveUser(_host, other, "pw");
			// The token comes from a web sign-in of the second user, while the device stays
			// registered to the first until a swap is allowed.
			string token = await Online.WebSignIn(_host, other, "pw");
			string swap = await _host.Http.GetStringAsync($"account?authToken={token}");
			string signedIn = await _host.Http.GetStringAsync($"account/validate?token={token}&allowRegistrationSwap=true");
			// The same token used again is refused, so it serves one sign-in.
			string used = await _host.Http.GetStringAsync($"account/validate?token={token}");
			var account = AccountManager.GetAccountInfo();

			Assert.Contains($"This device is registered to {current}. Register it to {other} instead?", swap);
			// The ampersand is HTML-encoded in the page's link, hence &amp; in the expected text.
			Assert.Contains($"token={token}&amp;allowRegistrationSwap=true", swap);
			Assert.Contains("<h1>Signed in</h1>", signedIn);
			Assert.Contains("couldn't authenticate your request", used);
			Assert.Equal(other, account.Email);
			Assert.False(string.IsNullOrEmpty(account.CurrentBearer));
			Assert.Equal((int)AvailableFunctionType.None, account.FunctionType);
		}

		[Fact]
		public async Task RegistrationFromTheBrowserIsStoredOnlyWhenItSucceeded()
		{
			string email = Online.NewEmail();
			var user = new PrefixUser { UserID = Guid.NewGuid().ToString(), UserLicenseMode = 2, DeviceLicenseMode = 2 };
			var stored = JsonConvert.DeserializeObject<RegistrationResponse>(await (await _host.Http.PostAsync("account/registerresponse",
				Online.Json(new PrefixUserResponse { Success = true, Email = email, Message = "Welcome", UserInfo = user }))).Content.ReadAsStringAsync());
			// A response without Success set counts as failed, so its message is passed back and
			// no account is returned.
			var failed = JsonConvert.DeserializeObject<RegistrationResponse>(await (await _host.Http.PostAsync("account/registerresponse",
				Online.Json(new PrefixUserResponse { Message = "Taken" }))).Content.ReadAsStringAsync());

			Assert.True(stored.Success);
			Assert.Equal(email, stored.Account.Email);
			Assert.Equal(LicenseType.Standard, stored.Account.License);
			Assert.False(failed.Success);
			Assert.Null(failed.Account);
			Assert.Equal("Taken", failed.Message);
			// The stored account is the successful one; the failed response did not replace it.
			Assert.Equal(user.UserID, AccountManager.GetAccountInfo().Id);
		}

		[Fact]
		public async Task TheLicenceServerRefusesATrialAndThePageSaysSo()
		{
			await Online.Register(_host, verify: true);
			string page = await _host.Http.GetStringAsync("account/activatetrial");
			var ajax = await _host.Http.SendAsync(Online.Ajax(HttpMethod.Post, "account/activatetrial"));

			Assert.Contains("error show-true\">The trial could not be started: An error occurred attempting to activate the trial.", page);
			Assert.Contains("\"success\":false", await ajax.Content.ReadAsStringAsync());
			// The refusal still answers 200 and carries the failure in its JSON body, and the
			// licence stays Standard.
			Assert.Equal(HttpStatusCode.OK, ajax.StatusCode);
			Assert.Equal((short)LicenseType.Standard, AccountManager.GetAccountInfo().DeviceLicense);
		}

		[Fact]
		public async Task PingStoresTheLicenceTheServiceReportsAndAnUnknownAccountKeepsItsOwn()
		{
			await Online.Register(_host, verify: true);
			var account = AccountManager.GetAccountInfo();
			// Degrades the stored account and gives it a past expiry, so the ping has something to
			// restore.
			account.DeviceLicense = account.UserLicense = (short)LicenseType.Degraded;
			account.LicenseExpirationDate = DateTimeOffset.UtcNow.AddDays(-1);
			AccountManager.SetAccountInfo(account);
			// The licence in the reply is stored for both device and user, and the expiry is
			// cleared.
			var reply = await AccountApi.Ping(DateTime.UtcNow);
			var pinged = AccountManager.GetAccountInfo();
			Assert.Equal(LicenseType.Standard, reply.DeviceLicenseMode);
			Assert.Equal((short)LicenseType.Standard, pinged.DeviceLicense);
			Assert.Equal((short)LicenseType.Standard, pinged.UserLicense);
			Assert.Null(pinged.LicenseExpirationDate);

			// An address the service does not know gets a null reply, and the degraded licence is
			// kept.
			pinged.Email = Online.NewEmail();
			pinged.DeviceLicense = (short)LicenseType.Degraded;
			AccountManager.SetAccountInfo(pinged);
			Assert.Null(await AccountApi.Ping());
			Assert.Equal((short)LicenseType.Degraded, AccountManager.GetAccountInfo().DeviceLicense);
		}

		/// <summary>
		/// Each row gives the refusal code, the licence before, the device and user licences
		/// expected after, and the toast, or null for none; Standard is left alone, an expired
		/// token leaves a trial as it is, and too many activations degrades the device licence but
		/// keeps the user's.
		/// </summary>
		[Theory]
		[InlineData(AuthorizationCodes.PaymentRequired, LicenseType.Premium, LicenseType.Degraded, LicenseType.Degraded, "Your Premium license has expired, please upgrade")]
		[InlineData(AuthorizationCodes.PaymentRequired, LicenseType.PremiumTrial, LicenseType.Degraded, LicenseType.Degraded, "Your Trial has lapsed, please upgrade")]
		[InlineData(AuthorizationCodes.PaymentRequired, LicenseType.Standard, LicenseType.Standard, LicenseType.Standard, null)]
		[InlineData(AuthorizationCodes.InvalidCredentials, LicenseType.Premium, LicenseType.Degraded, LicenseType.Degraded, "You have been logged out, please log in.")]
		[InlineData(AuthorizationCodes.TokenExpired, LicenseType.PremiumTrial, LicenseType.PremiumTrial, LicenseType.PremiumTrial, null)]
		[InlineData(AuthorizationCodes.TooManyActivations, LicenseType.Premium, LicenseType.Degraded, LicenseType.Premium, "You have exceeded your activation limit.  Please contact support to enable premium features.")]
		public async Task ARefusalDowngradesPremiumAndTrialAccountsAsItsCodeSays(AuthorizationCodes code, LicenseType before, LicenseType device, LicenseType user, string toast)
		{
			// The test's own call stands the account behind the licence check, where a refusal must
			// take the licence back.
			await Online.Register(_host);
			var account = AccountManager.GetAccountInfo();
			account.DeviceLicense = account.UserLicense = (short)before;
			AccountManager.SetAccountInfo(account);
			// Drains isRegistered messages until none arrives within a second, so the stores above
			// have settled before the refusal is processed.
			while (_hub.Next("isRegistered", 1000) != null) { }

			AccountManager.ProcessExceptionCode(new LicenseTypeException("refused", code));

			account = AccountManager.GetAccountInfo();
			Assert.Equal((short)device, account.DeviceLicense);
			Assert.Equal((short)user, account.UserLicense);
			// With no toast expected, it waits one second and null must come back; otherwise it
			// waits up to five seconds for the message.
			Assert.Equal(toast, (string)_hub.Next("toast", toast == null ? 1000 : 5000)?[0]);
		}

		[Fact]
		public async Task ADemonstrationAccountIsConnectedWithoutAskingTheService()
		{
			string email = await Online.Register(_host, verify: true);
			RegistrationResponse other;
			RegistrationResponse linked;
			// Inside the Demo scope, registering any address returns the current account as a Demo
			// licence.
			using (Online.Demo())
			{
				other = await AccountApi.Register(Online.NewEmail(), null);
				linked = await AccountApi.RegisterStackify("any password");
			}

			Assert.Equal(email, other.Account.Email);
			Assert.Equal(LicenseType.Demo, other.Account.License);
			Assert.Equal("Demo Account is connected", linked.Message);
			// The demo link leaves the stored account without an auth token, even though it was
			// registered and verified.
			Assert.Null(AccountManager.GetAccountInfo().AuthToken);
		}
	}
}
