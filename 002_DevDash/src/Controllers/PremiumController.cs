/*
 * Two endpoints guarded by PremiumAuthorize. One returns cached per-URL statistics, with display
 * strings and a comparison link filled in. The other starts a background request that delivers a
 * remote trace over SignalR to the given connection.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using DevDash.Models;
using DevDash.PelleVik;
using Profiler.Models;
using Profiler.Models.Models;
using PrileRix.Core;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using StackifyApi = DevDash.PelleVik;

namespace DevDash.Controllers
{
    public class PremiumController : _ApiController
    {
        

        [HttpGet]
        [Route("trace/stats/{appName}/{*urlKey}")]
        [PremiumAuthorize]
        public UrlStats StackifyStats(string appName, string urlKey)
        {
            const int toMilliseconds = 1000;

            // Both keys are lowercased before lookup, so cache hits ignore case. A null urlKey is
            // passed as null. A miss returns an empty list instead of null.
            var info = StackifyApi.UrlStatsCache.Instance.Get(appName.ToLower(), urlKey?.ToLower());
            var account = AccountManager.GetAccountInfo();

            if (info == null)
            {
                return new UrlStats { Stats = new List<UrlStat>() };
            }

            // A missing account counts as non-demo.
            info.Demo = account?.DemoMode ?? false;

            if (info.Stats == null)
            {
                return info;
            }

            foreach (var stat in info.Stats)
            {
                // Missing values show "??" when the stat has no AppId and "0" when it has one.
                string zero = "??";
                if (!string.IsNullOrEmpty(stat.AppId))
                {
                    zero = "0";
                }

                // The average response time is multiplied by 1000 and printed without decimals.
                // For example, 0.25 becomes "250".
                stat.AvgDisplay = stat.AvgResponseTime.HasValue ? (stat.AvgResponseTime * toMilliseconds)?.ToString("0") : zero;
                stat.EPMDisplay = stat.ErrorsPerMinute?.ToString() ?? zero;
                stat.RPMDisplay = stat.RequestsPerMinute?.ToString() ?? zero;

                // A CompareUrl that is already set is kept. In demo mode the path is URL-encoded
                // as a return URL on the sandbox site; otherwise it is appended to the normal
                // site.
                if (string.IsNullOrEmpty(stat.CompareUrl))
                {
                    string postFix = string.Format("performance/url/{0}?urlKey={1}&envname={2}&range=Last Day", stat.AppId, info.UrlKey, stat.Env);

                    if (info.Demo)
                    {
                        stat.CompareUrl = "https://sandbox.stackify.com/?returnUrl=" + WebUtility.UrlEncode(postFix) + "&sandbox=true";
                    }
                    else
                    {
                        stat.CompareUrl = "https://s1.stackify.com/" + postFix;
                    }
                }
            }

            return info;
        }

        [HttpPost]
        [Route("remote/{*key}")]
        [PremiumAuthorize]
        public HttpResponseMessage GetRemoteTrace(string key)
        {
            // connId stays empty when the form field is missing or empty.
            var connId = string.Empty;
            var form = Request.ReadAsFormData();
            if (form.ContainsKey("connId"))
            {
                if (!string.IsNullOrEmpty(form["connId"]))
                    connId = form["connId"];
            }

            TraceKey tkey;
            if (!TraceKey.TryParse(key, out tkey))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest)
                {
                    ReasonPhrase = "Invalid Key Format"
                };
            }

            //tell the api to send the trace via SignalR
            var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            // The task is started without awaiting it, so the 200 is returned at once. The same
            // token source, which cancels after one minute, is given both to the task start and to
            // the hub call.
            Task.Factory.StartNew(() =>
            {
                HubApi.TriggerGetRemoteTrace(tkey, connId, cancel);
            }, cancel.Token);


            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }
}
