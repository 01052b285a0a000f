/*
 * Web API authorization filters that grant access by the current account's license type. The
 * abstract base changes how a refusal is answered: AJAX requests get a bare 401, and other
 * requests get the unauthorized page with status 401. Both subclasses override the check and also
 * the refusal, replacing the base response with their own.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using DevDash.Controllers;
using DevDash.Models;

namespace DevDash
{
    public abstract class _AuthorizeAttribute : AuthorizeAttribute
    {
        public string Policy { get; set; }
        protected override void HandleUnauthorizedRequest(HttpActionContext context)
        {
            // AJAX callers get a bodyless 401 they can handle in script, not an HTML page.
            if (context.Request.IsAjaxRequest())
            {
                context.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
                return;
            }

            UnauthorizedTokens tokens = new UnauthorizedTokens();

            // The page is built with default tokens, and its status is then set to 401.
            context.Response = StaticController.GetFile(@"pages\unauthorized.html", tokens);
            context.Response.StatusCode = HttpStatusCode.Unauthorized;
        }
    }

    public class PremiumAuthorizeAttribute : _AuthorizeAttribute
    {
        public PremiumAuthorizeAttribute()
        {
            Policy = "Premium";
        }

        /// <summary>
        /// Premium, Enterprise and Demo licenses pass, and every other type is refused.
        /// GetAccountInfo must not return null here, since its result is used directly.
        /// </summary>
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            Profiler.Models.LicenseType license = AccountManager.GetAccountInfo().GetLicenseType();

            return license == Profiler.Models.LicenseType.Premium || license == Profiler.Models.LicenseType.Enterprise || license == Profiler.Models.LicenseType.Demo;
        }

        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            // Refusals get 426 Upgrade Required with an upgrade reason phrase, whatever the
            // request type.
            actionContext.Response = new HttpResponseMessage { StatusCode = HttpStatusCode.UpgradeRequired, ReasonPhrase = "Upgrade to Prefix Premium." };
        }
    }

    public class NotDemoAuthorizeAttribute : _AuthorizeAttribute
    {
        public NotDemoAuthorizeAttribute()
        {
            Policy = "NotDemo";
        }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            // Every license type except Demo passes.
            return AccountManager.GetAccountInfo().GetLicenseType() != Profiler.Models.LicenseType.Demo;
        }

        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            // Refusals get a bodyless 401 with a reason phrase, for AJAX and page requests alike.
            actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized) { ReasonPhrase = "Not available in demo mode" };
        }
    }
}
