using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using DevDash.PelleVik;
using Profiler.Models;

namespace DevDash.Controllers
{
    // The remote-trace route of PremiumController, kept apart so the URL statistics route can
    // build without HubApi.
    public partial class PremiumController
    {
        [HttpPost]
        [Route("remote/{*key}")]
        [PremiumAuthorize]
        public HttpResponseMessage GetRemoteTrace(string key)
        {
            var connId = string.Empty;
            // connId stays empty when the field is absent or blank.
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
            // The request is fire-and-forget. It returns 200 at once and the trace arrives later
            // through the hub, with the work cancelled after one minute.
            Task.Factory.StartNew(() =>
            {
                HubApi.TriggerGetRemoteTrace(tkey, connId, cancel);
            }, cancel.Token);


            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }
}
