/*
 * Extension methods that turn an IProfileRequest into saved forms and summaries. CreateSavedTrace
 * calls ToSavedProfileTrace and then GetSummary, and wraps both with the caller's JavaScript
 * timings, author and machine name. GetSummary derives the URL, status, timing and per-item shares
 * from props and DetailItems. It also writes missing keys back into the request's props, so
 * calling it changes the request. GenerateName builds a display label from the same props.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Profiler.Models
{
    /// <summary>
    /// Extensions to the prefix related models
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Unix epoch in UTC; reqBegin and reqEnd are added to it as milliseconds.
        /// </summary>
        public static DateTime EPOCH_START = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Converts from the IProfileRequest to the generic collection of properties - used to clone the type of the object
        /// </summary>
        /// <param name="value">value to convert</param>
        /// <returns>SavedProfileTrace</returns>
        public static SavedProfileTrace ToSavedProfileTrace(this IProfileRequest value)
        {
            // A null input gives null, so CreateSavedTrace on a null trace ends up with a null
            // summary.
            if (value == null)
            {
                return null;
            }

            // A value that is already a SavedProfileTrace is returned as it is, not rebuilt.
            var savedTrace = value as SavedProfileTrace;
            if (savedTrace != null)
            {
                return savedTrace;
            }

            // Copies each listed interface member into a new SavedProfileTrace; any member not
            // listed here keeps its default.
            return new SavedProfileTrace
            {
                appName = value.appName,
                env = value.env,
                id = value.id,
                host = value.host,
                urlKey = value.urlKey,
                DBCalls = value.DBCalls,
                reqEnd = value.reqEnd,
                reqBegin = value.reqBegin,
                props = value.props,
                Errors = value.Errors,
                WSCalls = value.WSCalls,
                lang = value.lang,
                CacheCalls = value.CacheCalls,
                async = value.async,
                DetailItems = value.DetailItems,
                stacks = value.stacks,
                MainItems = value.MainItems,
                SqlStatements = value.SqlStatements,
                SuggestionCount = value.SuggestionCount,
                apdexTarget = value.apdexTarget,
                cdappid = value.cdappid,
                cdid = value.cdid,
                cdwebappid = value.cdwebappid,
                isbackground = value.isbackground,
                requestType = value.requestType,
                requestUniqueId = value.requestUniqueId,
                threadId = value.threadId
            };
        }

        /// <summary>
        /// Creates a savedtrace from a profilerequest
        /// </summary>
        /// <param name="trace">original prefix trace</param>
        /// <param name="jTrace">client side javascript timing information</param>
        /// <param name="author">user id</param>
        /// <param name="hostName">hostname information</param>
        /// <returns>SavedTrace created from the original type</returns>
        public static SavedTrace CreateSavedTrace(this IProfileRequest trace, JSPerformanceTrace jTrace, string author, string hostName)
        {
            // With a null trace, st and sum are both null, but a SavedTrace is still returned.
            var st = trace.ToSavedProfileTrace();
            var sum = st.GetSummary();

            return new SavedTrace
            {
                Trace = st,
                JS = jTrace,
                Summary = sum,
                Author = author,
                Machine = hostName
            };
        }

        /// <summary>
        /// Retrieves the request summary from the request
        /// </summary>
        /// <param name="request">request</param>
        /// <returns>request summary</returns>
        public static RequestSummary GetSummary(this IProfileRequest request)
        {
            // No summary is built without a start time.
            if (request == null || request.reqBegin == null)
            {
                return null;
            }

            // Creates props on the request itself, so the later reads and writes in this method
            // have a dictionary to work on.
            if (request.props == null)
            {
                request.props = new Dictionary<string, string>();
            }

            // This is done in the agent
            if ("java".Equals(request.lang, StringComparison.OrdinalIgnoreCase))
            {
                // Java requests report METHOD and STATUS; they are copied under the keys the rest
                // of this method reads.
                request.props["httpMethod"] = request.props["METHOD"];
                request.props["statusCode"] = request.props["STATUS"];
            }

            if (!request.props.ContainsKey("httpMethod"))
            {
                // A request with no httpMethod key is summarized as POST.
                request.props["httpMethod"] = "POST";
            }

            RequestSummary summary = new RequestSummary();
            summary.ID = request.requestUniqueId;
            // Takes the first non-null of relativeUrl, rawUrl, httpRawUrl and reportingUrl.
            summary.RelativeUrl = request.GetProp("relativeUrl") ?? request.GetProp("rawUrl") ?? request.GetProp("httpRawUrl") ?? request.GetProp("reportingUrl");
            // Never null: with no URL props it becomes "Unknown Url". The ToLower calls below rely
            // on this.
            summary.ReportingUrl = request.GetProp("reportingUrl") ?? summary.RelativeUrl ?? "Unknown Url";
            summary.Status = request.GetPropShort("statusCode");

            if (request.reqBegin != null)
            {
                summary.Started = EPOCH_START.AddMilliseconds((double)request.reqBegin.Value);
            }

            if (request.reqEnd != null)
            {
                summary.Ended = EPOCH_START.AddMilliseconds((double)request.reqEnd.Value);
            }

            if (request.reqBegin != null && request.reqEnd != null)
            {
                // Whole milliseconds with round-half-to-even; for example begin 1000.25 and end
                // 1250.75 give 250.5, which rounds to 250.
                summary.TookMs = (int)Math.Round(request.reqEnd.Value - request.reqBegin.Value, 0);
            }

            summary.Items = new List<RequestSummary.Item>();

            summary.RawUrl = request.GetProp("rawUrl") ?? request.GetProp("httpRawUrl") ?? request.GetProp("reportingUrl");
            summary.HttpMethod = request.GetProp("httpMethod") == null ? null : request.GetProp("httpMethod").ToUpper();
            if (!string.IsNullOrEmpty(summary.HttpMethod))
            {
                // For example, GET with /Home/Index gives "GET-/home/index". Only the URL is
                // lowercased, because the method was already upper-cased.
                summary.UrlKey = summary.HttpMethod + "-" + summary.ReportingUrl.ToLower();
            }
            else
            {
                summary.UrlKey = summary.ReportingUrl.ToLower();
            }

            summary.Lang = request.lang;

            //for the older ones missing the url property
            if (string.IsNullOrEmpty(request.GetProp("url")))
            {
                if (request.props == null)
                {
                    request.props = new Dictionary<string, string>();
                }

                // Older requests that lack a url prop get url and reportingUrl filled in from the
                // summary, which changes the request.
                request.props["url"] = summary.ReportingUrl;
                request.props["reportingUrl"] = summary.ReportingUrl;
            }

            var appName = request.GetProp("setAppName");
            if(!string.IsNullOrEmpty(appName))
            {
                summary.AppName = appName;
            }
            else
            {
                // AppName is empty rather than null when setAppName is absent.
                summary.AppName = "";
            }
            // A missing-module marker ends the summary early. The whole duration becomes a single
            // slowest item at 100%, and call counts, errors and Items stay unfilled.
            if (request.GetProp("missingModule") != null)
            {
                summary.Slowest = new RequestSummary.Item
                {
                    ItemType = "Missing module",
                    Name = "Data incomplete",
                    Percentage = 100f,
                    TookMs = (float)Math.Round((request.reqEnd ?? 0) - (request.reqBegin ?? 0))
                };

                return summary;
            }

            summary.DBCalls = request.DBCalls;
            summary.CacheCalls = request.CacheCalls;
            summary.WSCalls = request.WSCalls;
            summary.Errors = request.Errors;

            summary.Suggestions = request.SuggestionCount;

            // Without detail items, Items stays empty and Slowest stays null.
            if (request.DetailItems == null)
            {
                return summary;
            }

            //add details items
            double totalMs = request.DetailItems.Sum(x => x.time);

            // TookMs is time times 1000, and shares are taken against the summed time. For
            // example, times 0.3 and 0.1 give 300 ms at 75% and 100 ms at 25%. Sorting descending
            // makes the first item the slowest.
            foreach (var detailItem in request.DetailItems.OrderByDescending(x => x.time))
            {
                RequestSummary.Item itemSummary = new RequestSummary.Item
                {
                    Name = detailItem.name,
                    ItemType = detailItem.type,
                    TookMs = (float)Math.Round(detailItem.time * 1000, 1)
                };

                // Avoids dividing by zero; when every time is 0, Percentage is left unset.
                if (totalMs > 0)
                {
                    itemSummary.Percentage = (float)Math.Round(100 * detailItem.time / totalMs, 1);
                }
                summary.Items.Add(itemSummary);

                //pick the slowest item
                if (summary.Slowest == null)
                {
                    summary.Slowest = itemSummary;

                    // The first item stays as Slowest, but under 10 ms its name and type are
                    // blanked. Because it is the same object already added to Items, that list
                    // entry is blanked too.
                    if (itemSummary.TookMs < 10)
                    {
                        //under 10 ms no slowest item will be displayed
                        summary.Slowest.Name = "";
                        summary.Slowest.ItemType = "";
                    }
                }
            }

            return summary;
        }

        /// <summary>
        /// Generates a basic name about a request profile
        /// </summary>
        /// <param name="trace">profile type</param>
        /// <returns>name including url and time</returns>
        public static string GenerateName(this IProfileRequest trace)
        {
            if (trace == null)
            {
                // Unlike the other helpers here, a null trace throws instead of returning null.
                throw new ArgumentNullException("trace");
            }

            // Uses setAppName, then appName, then CONTEXTPATH when the result so far is blank or
            // whitespace.
            string appName = trace.GetProp("setAppName") ?? trace.appName;
            string relativeUrl = trace.GetProp("reportingUrl");
            string method = trace.GetProp("httpMethod");

            if (string.IsNullOrWhiteSpace(appName))
            {
                appName = trace.GetProp("CONTEXTPATH");
            }
            
            // {3:0} prints reqBegin with no decimals, for example "Shop GET /cart at 1234". Trim
            // removes leading or trailing spaces left by empty parts.
            return string.Format("{0} {1} {2} at {3:0}", appName, method,
                relativeUrl, trace.reqBegin).Trim();
        }
    }

}
