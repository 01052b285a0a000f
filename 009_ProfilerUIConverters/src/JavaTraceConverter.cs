/*
 * Turns raw Java profiler frames into display-ready UI frames. CleanupFrames works on one frame at
 * a time: it fills in missing data, builds a short name and an HTML label, then runs the first
 * matching category branch to add details and, in some branches, synthetic child frames. It then
 * replaces the frame's props with a UI stats dictionary and recurses into the children. Children
 * added during this pass are recursed too, so a synthetic "Response" frame later passes through
 * its own branch. The helper methods build comma-separated detail text, HTTP header and body log
 * frames, and a trace key read from response headers.
 */
using Newtonsoft.Json;
using Profiler.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Profiler.UIConverters
{
    /// <summary>
    /// Java-specific frame cleanup on top of BaseTraceConverter. The base class supplies PathClass,
    /// GetUrlRoot, GetUntrackedApplicationCodeText, AddFillerFrames and the default hot-path logic.
    /// </summary>
    public class JavaTraceConverter : BaseTraceConverter
    {
        /// <summary>
        /// Handed to the base constructor; this class never reads it directly.
        /// </summary>
        private const string unknownApplicationCodeLink = "http://support.belnonia.com/hc/en-us/articles/208180956";

        public JavaTraceConverter() : base(unknownApplicationCodeLink)
        { }

        /// <summary>
        /// Normalises one frame, labels it, and then recurses into its children. Children are
        /// processed after this frame's props are replaced, so frames inserted here (read/write
        /// timing, HTTP details, Response, query logs) are themselves cleaned on the way down.
        /// </summary>
        protected override void CleanupFrames(UIProfileTrace uiTrace, UIProfileTrace.UIFrame frame)
        {
            //error check in case client sends bad data
            frame.stacks = frame.stacks ?? new List<Models.Frame>();
            // Forces a non-null call so the Contains and Split calls that build the short name
            // below cannot hit a null.
            frame.ChangeCall(frame.call ?? "");

            //check for end of frames beyond the request finishing its work
            //(e.g. async calls that finish after the controller method)
            var reqEndMax = frame.stacks.Max(x => x.reqEnd);
            // Widens the frame to cover its latest-ending child. For example, a frame spanning
            // 0..100 with a child ending at 130 becomes 0..130. SetUIFields runs again so the
            // derived UI fields match the new end.
            if (reqEndMax > frame.reqEnd)
            {
                frame.reqEnd = reqEndMax;
                // Re-derives the UI fields from the widened timing before any label work starts.
                frame.SetUIFields(uiTrace);
            }

            // Starts from a copy of the raw props, so agent-sent keys survive and UI keys are
            // layered on top. This copy replaces frame.props near the end of the method.
            var uiStats = frame.props != null ? new Dictionary<string, string>(frame.props) : new Dictionary<string, string>();

            // The lowercase key is tried first and the uppercase key only as a fallback. A missing
            // key yields "", which matches no case below.
            var traceType = frame.GetProp("tt") ?? frame.GetProp("TT") ?? "";
            // Only all-lowercase or all-uppercase values match, so "Web" sets nothing here. A
            // category branch further down may overwrite firstOfType and iconStyle.
            switch (traceType)
            {
                case "web":
                case "WEB":
                    uiStats["firstOfType"] = "webservice";
                    uiStats["iconStyle"] = "glyphicon glyphicon-cloud-download";
                    break;
                case "db":
                case "DB":
                    uiStats["firstOfType"] = "database";
                    uiStats["iconStyle"] = "fa fa-database";
                    break;
                case "cache":
                case "CACHE":
                    uiStats["firstOfType"] = "cache";
                    uiStats["iconStyle"] = "glyphicon glyphicon-transfer";
                    break;
            }

            //we display short names by default, made of the last two segments of the name.
            //e.g. com.foo.bar.method -> bar.method
            string[] nameParts;
            // A name without a dot is used whole as the short name.
            if (frame.call.Contains("."))
            {
                nameParts = frame.call.Split('.');
                // With exactly two segments the short name equals the full call, e.g. "a.b" stays
                // "a.b".
                frame.shortcall = nameParts[nameParts.Length - 2] + "." + nameParts[nameParts.Length - 1];
            }
            else
            {
                frame.shortcall = frame.call;
            }

            //default display info
            frame.displayHtml = WebUtility.HtmlEncode(frame.shortcall);

            //check for frames that shouldn't be linked to app code
            if (!Features.CustomCode)
            {
                // This check runs only while the CustomCode feature is off. A frame whose
                // CLIENT_CONFIG prop equals "true" in any letter case gets the untracked-code text
                // in place of its encoded short name.
                var isClientMethod = frame.GetProp("CLIENT_CONFIG");
                if ("true".Equals(isClientMethod, StringComparison.OrdinalIgnoreCase))
                {
                    // Replaces the label rather than appending to it. Later branches still append
                    // their spans after this text.
                    frame.displayHtml = GetUntrackedApplicationCodeText();
                    uiStats["displayType"] = "unknown_app_block";
                }
            }

            // Missing category values become "" so the Equals checks below never see null. Only
            // the first matching branch in the chain runs.
            var category = frame.GetProp("CATEGORY") ?? "";
            var subcategory = frame.GetProp("SUBCATEGORY") ?? "";

            // The uppercase key is tried first, then the lowercase one. The value is copied into
            // the stats only if it has non-whitespace text.
            var trackFunc = frame.GetProp("TRACK_FUNC") ?? frame.GetProp("track_func") ?? "";

            //one-off exec time indicators
            if (category.Equals("SERVLET CONTAINER", StringComparison.OrdinalIgnoreCase) && subcategory.Equals("FRAMEWORK", StringComparison.OrdinalIgnoreCase))
            {
                // The INFO text is HTML-encoded and appended as a path span after the short name.
                var info = frame.GetProp("INFO");
                if (!String.IsNullOrEmpty(info))
                {
                    // Each span is built the same way: raw values go through HtmlEncode and only
                    // the fixed markup is unencoded.
                    frame.displayHtml += " <span class=\"" + PathClass + "\">" + WebUtility.HtmlEncode(info) + "</span>";
                }

                // The read time is shown as a child pinned to the start of the whole trace. For
                // example, a trace starting at 1000 with REQUEST_READ_MILLIS of 12 gets a child
                // spanning 1000..1012.
                var readRequestMilliseconds = frame.GetProp("REQUEST_READ_MILLIS");
                if (!String.IsNullOrEmpty(readRequestMilliseconds))
                {
                    // The millisecond text is parsed as a whole number and widened to decimal to
                    // match the trace timestamps.
                    decimal readMs = long.Parse(readRequestMilliseconds);
                    // Inserted at index 0 so the read step sorts ahead of the existing children.
                    frame.stacks.Insert(0, new UIProfileTrace.UIFrame("Read Request")
                    {
                        reqBegin = uiTrace.reqBegin,
                        reqEnd = uiTrace.reqBegin + readMs,
                    });
                }

                // The write time is pinned to the end of the whole trace. For example, a trace
                // ending at 1250 with 8 ms gives a child spanning 1242..1250.
                var writeResponseMilliseconds = frame.GetProp("RESPONSE_WRITE_MILLIS");
                if (!String.IsNullOrEmpty(writeResponseMilliseconds))
                {
                    // Parsed the same way as the read time.
                    decimal writeMs = long.Parse(writeResponseMilliseconds);

                    // Appended last so it follows every existing child.
                    frame.stacks.Add(new UIProfileTrace.UIFrame("Write Response")
                    {
                        reqBegin = uiTrace.reqEnd - writeMs,
                        reqEnd = uiTrace.reqEnd
                    });
                }
            }
            else if (category.Equals("SERVLET CONTAINER", StringComparison.OrdinalIgnoreCase) && subcategory.Equals("BEGIN", StringComparison.OrdinalIgnoreCase))
            {
                // The label is built from the method plus a path. URI is preferred, and URL is
                // used only when URI is empty.
                string method = frame.GetProp("METHOD");
                //Some older agents also include the entire URL instead of just the path /foo/bar
                string url = frame.GetProp("URL");
                // URI and URL go through the same reduction below; only which one is shown
                // differs.
                string uri = frame.GetProp("URI");

                // Nothing is appended unless the method and at least one of URI or URL are
                // present.
                if (!String.IsNullOrEmpty(method) && !String.IsNullOrEmpty(uri))
                {
                    if (uri.Contains("://"))
                    {
                        try
                        {
                            // AbsolutePath drops the scheme, host, port and query string.
                            var urlObj = new Uri(uri);
                            uri = urlObj.AbsolutePath;
                        }
                        catch
                        {
                            //do nothing
                        }
                    }
                    // Method and path are encoded together, e.g. "GET /foo/bar".
                    frame.displayHtml += " <span class=\"" + PathClass + "\">" + WebUtility.HtmlEncode(method + " " + uri) + "</span>";
                }
                else if (!String.IsNullOrEmpty(method) && !String.IsNullOrEmpty(url))
                {
                    if (url.Contains("://"))
                    {
                        try
                        {
                            var urlObj = new Uri(url);
                            url = urlObj.AbsolutePath;
                        }
                        catch
                        {
                            //do nothing
                        }
                    }
                    // Same label as the URI case, built from the reduced URL.
                    frame.displayHtml += " <span class=\"" + PathClass + "\">" + WebUtility.HtmlEncode(method + " " + url) + "</span>";
                }

                //collapse HTTP headers to save space since it's not useful in a single view
                uiStats["displayType"] = "frameCollapsed";
                //reponse headers don't show up until the END frame, which spans the entire request
                AddHttpDetailFrame(frame, uiTrace.reqBegin.Value, frame.GetProp("REQUEST_HEADERS"), frame.GetProp("REQUEST_BODY"));
            }
            else if (category.Equals("SERVLET CONTAINER", StringComparison.OrdinalIgnoreCase) && subcategory.Equals("END", StringComparison.OrdinalIgnoreCase))
            {
                // A numeric status with a defined HttpStatusCode name gets that name added, e.g.
                // "404" becomes "404 NotFound". An undefined number such as "999" is shown as is,
                // and non-numeric text makes Convert throw, which leaves the raw text.
                string status = frame.GetProp("STATUS");

                if (!String.IsNullOrEmpty(status))
                {
                    try
                    {
                        //Show the status code name
                        int statusInt = Convert.ToInt32(status);
                        // IsDefined filters out numbers with no enum member, so only named codes
                        // gain a suffix.
                        if (Enum.IsDefined(typeof(HttpStatusCode), statusInt))
                        {
                            HttpStatusCode code = (HttpStatusCode)Enum.ToObject(typeof(HttpStatusCode), statusInt);
                            // Appends the enum member's name, separated by a space.
                            status += " " + code;
                        }
                    }
                    catch
                    {
                        //do nothing
                    }
                    // The status span is added only when a status was sent.
                    frame.displayHtml += " <span class=\"" + PathClass + "\">Status: " + WebUtility.HtmlEncode(status) + "</span>";
                }

                //collapse HTTP headers to save space since it's not useful in a single view
                uiStats["displayType"] = "frameCollapsed";
                // The response detail child is stamped at the trace end, while the BEGIN branch
                // stamps the request detail at the trace start. Both are zero-length, and no child
                // is added when headers and body are both empty.
                AddHttpDetailFrame(frame, uiTrace.reqEnd.Value, frame.GetProp("RESPONSE_HEADERS"), frame.GetProp("RESPONSE_BODY"));
            }
            else if (category.Equals("SERVLET", StringComparison.OrdinalIgnoreCase))
            {
                // A plain servlet frame shows only its INFO text, if any.
                var info = frame.GetProp("INFO");
                if (!String.IsNullOrEmpty(info))
                {
                    frame.displayHtml += " <span class=\"" + PathClass + "\">" + WebUtility.HtmlEncode(info) + "</span>";
                }
            }
            else if (category.Equals("WEB EXTERNAL", StringComparison.OrdinalIgnoreCase) && subcategory.Equals("EXECUTE", StringComparison.OrdinalIgnoreCase))
            {
                // Everything in this branch depends on both METHOD and URL being present. Without
                // them the frame keeps only its short name.
                string method = frame.GetProp("METHOD");
                string url = frame.GetProp("URL");

                // The URL is shown in full here, not reduced to a path as in the servlet BEGIN
                // branch.
                if (!String.IsNullOrEmpty(method) && !String.IsNullOrEmpty(url))
                {
                    // Method and URL are encoded together into the path span.
                    frame.displayHtml += " <span class=\"" + PathClass + "\">" + WebUtility.HtmlEncode(method + " " + url) + "</span>";

                    //to keep our tables from smooshing everything into rows, 
                    //set special displayType to force unique rows
                    //childDisplay on show-collapsed will show the data
                    uiStats["childDisplay"] = "web external";
                    // detailtype and childDisplay share the same value so the collapsed view and
                    // its detail rows use the same renderer key.
                    uiStats["detailtype"] = "web external";

                    // These overwrite anything the tt switch set earlier.
                    uiStats["iconStyle"] = "glyphicon glyphicon-cloud-download";
                    uiStats["firstOfType"] = "webservice";

                    //host name;
                    uiStats["detailkey"] = GetUrlRoot(url);

                    //Look for Trace ID in the response
                    TraceKey tk = GetTraceKeyFromResponse(frame);
                    // Stats for a linked trace are set only when a trace key was found in the
                    // response headers.
                    if (tk != null)
                    {
                        // displayType is set only when a trace key exists; otherwise it is left as
                        // the raw props had it.
                        uiStats["displayType"] = "web external";
                        uiStats["traceId"] = tk.TraceId;
                        //full URL links
                        if (0 < tk.ClientId && 0 < tk.DeviceId)
                        {
                            // A positive client id and device id mean the whole key can be used
                            // for the link, so it is stored in full.
                            uiStats["traceLoc"] = "external";
                            uiStats["traceKey"] = tk.ToString();
                        }
                        else
                        {
                            //just family id, get prefix url
                            uiStats["traceLoc"] = "prefix";
                        }
                    }

                    //add response detail frame
                    var respFrame = new UIProfileTrace.UIFrame("Response")
                    {
                        reqBegin = frame.reqEnd,
                        reqEnd = frame.reqEnd,
                        props = new Dictionary<string, string>()
                        {
                            { "CATEGORY", "WEB EXTERNAL" },
                            { "SUBCATEGORY", "EXECUTE_RESPONSE" },
                            { "STATUS", frame.GetProp("STATUS") },
                            { "RESPONSE_HEADERS", frame.GetProp("RESPONSE_HEADERS") },
                            { "RESPONSE_BODY", frame.GetProp("RESPONSE_BODY") },
                            { "RESPONSE_SIZE_BYTES", frame.GetProp("RESPONSE_SIZE_BYTES") }
                        }
                    };
                    // The Response child is a zero-length frame at this frame's end and carries
                    // the raw response props. Its category and subcategory send it to the
                    // EXECUTE_RESPONSE branch when the loop below recurses into it.
                    frame.stacks.Add(respFrame);
                }
            }
            else if (category.Equals("WEB EXTERNAL", StringComparison.OrdinalIgnoreCase) && subcategory.Equals("EXECUTE_RESPONSE", StringComparison.OrdinalIgnoreCase))
            {
                // The span is opened before the status check so it is always closed, even when no
                // status text follows.
                frame.displayHtml += " <span class=\"" + PathClass + "\">";
                // Status naming works as in the servlet END branch, e.g. "200" becomes "200 OK".
                var status = frame.GetProp("STATUS");

                // The size is shown only inside this block, so a frame without a status shows no
                // length either.
                if (!String.IsNullOrEmpty(status))
                {
                    try
                    {
                        //Show the status code name
                        int statusInt = Convert.ToInt32(status);
                        if (Enum.IsDefined(typeof(HttpStatusCode), statusInt))
                        {
                            HttpStatusCode code = (HttpStatusCode)Enum.ToObject(typeof(HttpStatusCode), statusInt);
                            status += " " + code;
                        }
                    }
                    catch
                    {
                        //do nothing
                    }
                    // For example, status 200 and size 512 give " 200 OK, Length: 512" inside the
                    // span.
                    frame.displayHtml += " " + WebUtility.HtmlEncode(status);
                    // The size text is encoded but not checked for being a number.
                    var size = frame.GetProp("RESPONSE_SIZE_BYTES");
                    if (!String.IsNullOrEmpty(size))
                    {
                        frame.displayHtml += ", Length: " + WebUtility.HtmlEncode(size);
                    }
                }

                // Closes the span opened above whether or not anything was written inside it.
                frame.displayHtml += "</span>";
                //collapse HTTP headers to save space since it's not useful in a single view
                uiStats["displayType"] = "frameCollapsed";
                // Stamped at this frame's own end, which for the synthetic Response frame equals
                // the parent call's end.
                AddHttpDetailFrame(frame, frame.reqEnd.Value, frame.GetProp("RESPONSE_HEADERS"), frame.GetProp("RESPONSE_BODY"));
            }
            else if (category.Equals("DATABASE", StringComparison.OrdinalIgnoreCase) && subcategory.Equals("OPEN", StringComparison.OrdinalIgnoreCase))
            {
                // A database open shows its connection URL, encoded, when one is sent.
                string url = frame.GetProp("URL");
                if (!String.IsNullOrEmpty(url))
                {
                    frame.displayHtml += " <span class=\"" + PathClass + "\">" + WebUtility.HtmlEncode(url) + "</span>";
                }
            }
            else if (category.Equals("DATABASE", StringComparison.OrdinalIgnoreCase) &&
                (subcategory.Equals("EXECUTE", StringComparison.OrdinalIgnoreCase) || subcategory.Equals("EXECUTE BATCH", StringComparison.OrdinalIgnoreCase)))
            {
                //lookup the formatted query via the hash
                var display = frame.GetProp("SQLDISPLAY");
                // SQLDISPLAY wins. The hash is used as a lookup key only when no display text came
                // with the frame.
                var hash = frame.GetProp("SQLHASH");
                // The lookup is skipped when there is no hash, so the display stays empty and the
                // SQL stats below are never set.
                if (string.IsNullOrEmpty(display) && !string.IsNullOrEmpty(hash))
                {
                    // Takes the first statement whose hash matches; any later duplicates are
                    // ignored.
                    var sql = uiTrace.SqlStatements.FirstOrDefault(x => x.hash == hash);
                    if (sql != null)
                    {
                        display = sql.display;
                    }
                }

                // With no display text the frame keeps only its short name and none of the SQL
                // stats.
                if (!String.IsNullOrEmpty(display))
                {
                    // The row count is appended before encoding, e.g. "select * from t" with
                    // NUM_ROWS 3 becomes "select * from t, Records: 3".
                    var sqlDisplay = display;

                    // The row count is copied as sent, without being parsed.
                    var numRows = frame.GetProp("NUM_ROWS");
                    if (!String.IsNullOrEmpty(numRows))
                    {
                        sqlDisplay += ", Records: " + numRows;
                    }

                    // The query text and row count are encoded together into one span.
                    frame.displayHtml += " <span class=\"" + PathClass + "\">" + WebUtility.HtmlEncode(sqlDisplay) + "</span>";

                    //to keep our tables from smooshing everything into rows, 
                    //set special displayType to force unique rows
                    //childDisplay on show-collapsed will show the full SQL
                    uiStats["childDisplay"] = "sql";
                    // childDisplay and displayType are both set to "sql" for this frame.
                    uiStats["displayType"] = "sql";
                    // This may be null when the display text came from SQLDISPLAY and no hash was
                    // sent.
                    uiStats["sqlHash"] = hash;
                    uiStats["iconStyle"] = "fa fa-database";
                    uiStats["firstOfType"] = "database";

                    // The formatted SQL is copied into the stats only when the frame carries it.
                    var sql = frame.GetProp("formattedSql");
                    if (!string.IsNullOrEmpty(sql))
                    {
                        uiStats["formattedSql"] = sql;
                    }
                }
            }
            else if (category.Equals("BELNONIA", StringComparison.OrdinalIgnoreCase) && subcategory.Equals("LOG", StringComparison.OrdinalIgnoreCase))
            {
                // The frame is registered in the trace's log objects by its ID. A repeated ID
                // replaces the earlier frame.
                var id = frame.GetProp("ID");
                if (!string.IsNullOrEmpty(id))
                {
                    // Stores this frame object itself, not a copy.
                    uiTrace.LogObjects[id] = frame;
                }

                // Replaces the whole label, including the short name and any untracked-code text
                // set earlier, with a fixed logging caption.
                frame.displayHtml = "<span class=\"" + PathClass + "\">Logging via BelnoniaLib</span>";
                // The level and data are copied as sent, including null when the props are absent.
                uiStats["logLevel"] = frame.GetProp("logLevel");
                uiStats["logData"] = frame.GetProp("logData");
                // A missing flag defaults to "0". Only an exact "1" marks the frame as an
                // exception.
                uiStats["isError"] = frame.GetProp("isError") ?? "0";
                // Comparing against the defaulted value means this check never sees null.
                if (uiStats["isError"].Equals("1"))
                {
                    uiStats["firstOfType"] = "exception";
                }
            }
            else if (category.Equals("CACHE", StringComparison.OrdinalIgnoreCase) && subcategory.Equals("EXECUTE", StringComparison.OrdinalIgnoreCase))
            {
                // The operation is required. The cache name and key are optional extras, appended
                // in that order.
                string opType = frame.GetProp("OPERATION");
                string name = frame.GetProp("CACHENAME");
                string key = frame.GetProp("CACHEKEY");
                // Without an operation nothing is appended and the icon stats are left unchanged.
                if (!String.IsNullOrEmpty(opType))
                {
                    // For example, operation "GET", cache "users" and key "42" give "GET users
                    // 42".
                    string display = opType;
                    if (!String.IsNullOrEmpty(name))
                    {
                        display = display + " " + name;
                    }
                    // The key is appended even when the cache name was absent, giving e.g. "GET
                    // 42".
                    if (!String.IsNullOrEmpty(key))
                    {
                        display = display + " " + key;
                    }

                    // The whole string is encoded once when the span is built.
                    frame.displayHtml += " <span class=\"" + PathClass + "\">" + WebUtility.HtmlEncode(display) + "</span>";

                    // These match the stats the tt switch sets for cache frames.
                    uiStats["iconStyle"] = "glyphicon glyphicon-transfer";
                    uiStats["firstOfType"] = "cache";
                }
            }
            else if (category.Equals("JMS", StringComparison.OrdinalIgnoreCase) && subcategory.Equals("Send Message", StringComparison.OrdinalIgnoreCase))
            {
                // The queue name is shown in preference to the topic name; the topic is used only
                // when no queue name is set.
                string queueName = frame.GetProp("QUEUENAME");
                string topicName = frame.GetProp("TOPICNAME");
                // When neither name is present, no span is added.
                if (!String.IsNullOrEmpty(queueName))
                {
                    frame.displayHtml += " <span class=\"" + PathClass + "\">" + WebUtility.HtmlEncode(queueName) + "</span>";
                }
                else if (!String.IsNullOrEmpty(topicName))
                {
                    frame.displayHtml += " <span class=\"" + PathClass + "\">" + WebUtility.HtmlEncode(topicName) + "</span>";
                }
            }
            else if (category.Equals("Log", StringComparison.OrdinalIgnoreCase))
            {
                // Whether an EXCEPTION prop is present decides if the frame renders as a log line
                // or as a caught exception.
                string message = frame.GetProp("MESSAGE");
                string level = frame.GetProp("LEVEL");
                string exception = frame.GetProp("EXCEPTION");

                // The level is stored as sent in both cases.
                uiStats["logLevel"] = level;
                // An empty exception counts the same as a missing one.
                if (String.IsNullOrEmpty(exception))
                {
                    // Only the message stats change here; the label keeps the short name.
                    uiStats["displayType"] = "log";
                    // The level is upper-cased before encoding, e.g. level "warn" and message
                    // "slow" give "WARN slow". A null level leaves a leading space.
                    uiStats["logMsg"] = WebUtility.HtmlEncode(level?.ToUpper() + " " + message);
                }
                else
                {
                    // For example, "java.io.IOException: closed" gives "java.io.IOException".
                    string exceptionType = extractExceptionType(exception);
                    // Replaces the label entirely with the caught exception's type.
                    frame.displayHtml = "Caught <span class=\"" + PathClass + "\">" + WebUtility.HtmlEncode(exceptionType) + "</span>";
                    uiStats["displayType"] = "exception";
                    // The body joins the level, message and full exception text with a CRLF and is
                    // not HTML-encoded here.
                    uiStats["errorBody"] = level?.ToUpper() + " " + message + "\r\n" + exception;
                    uiStats["firstOfType"] = "exception";
                }
            }
            else if (category.Equals("Spring MVC", StringComparison.OrdinalIgnoreCase) && subcategory.Equals("Controller", StringComparison.OrdinalIgnoreCase))
            {
                // This branch and the next two add only a fixed framework tag after the short
                // name.
                frame.displayHtml += " <span class=\"" + PathClass + "\">Spring MVC</span>";
            }
            else if (category.Equals("Spring", StringComparison.OrdinalIgnoreCase) && subcategory.Equals("MVC Controller", StringComparison.OrdinalIgnoreCase))
            {
                // A second category and subcategory pair that shows the same "Spring MVC" tag.
                frame.displayHtml += " <span class=\"" + PathClass + "\">Spring MVC</span>";
            }
            else if (category.Equals("Spring", StringComparison.OrdinalIgnoreCase) && subcategory.Equals("REST Controller", StringComparison.OrdinalIgnoreCase))
            {
                // Spring REST controllers get their own fixed tag.
                frame.displayHtml += " <span class=\"" + PathClass + "\">Spring REST</span>";
            }
            else if (category.Equals("Apache Struts", StringComparison.OrdinalIgnoreCase) && subcategory.Equals("Controller", StringComparison.OrdinalIgnoreCase))
            {
                // Struts controllers get a fixed tag in the same way.
                frame.displayHtml += " <span class=\"" + PathClass + "\">Apache Struts</span>";
            }
            else if (category.Equals("Database", StringComparison.OrdinalIgnoreCase) && subcategory.Equals("ORM", StringComparison.OrdinalIgnoreCase))
            {
                // ORM frames show only their INFO text, as the servlet branches do.
                var info = frame.GetProp("INFO");
                if (!String.IsNullOrEmpty(info))
                {
                    frame.displayHtml += " <span class=\"" + PathClass + "\">" + WebUtility.HtmlEncode(info) + "</span>";
                }
            }
            else if (category.Equals("JSP", StringComparison.OrdinalIgnoreCase))
            {
                // Works from the short name, so only the last two segments of the call are
                // considered.
                var name = frame.shortcall;
                // A short name with no dot shows no extra span.
                if (name.Contains("."))
                {
                    // Keeps the text before the first dot and turns the "_jsp" suffix into ".jsp".
                    // For example, "index_jsp._jspService" becomes "index.jsp".
                    string display = name.Substring(0, name.IndexOf('.'));
                    // Replace changes every "_jsp" in the kept text, not just the last one.
                    display = display.Replace("_jsp", ".jsp");
                    frame.displayHtml += " <span class=\"" + PathClass + "\">" + WebUtility.HtmlEncode(display) + "</span>";
                }
            }

            else if (category.Equals("MongoDB", StringComparison.OrdinalIgnoreCase))
            {
                // AppendAdditionalInfo encodes each value itself, so the assembled text is
                // inserted without encoding it again. A frame with neither prop gets an empty
                // span.
                string display = "";
                display = AppendAdditionalInfo(display, "Database", frame.GetProp("MONGODB_DATABASE"));
                display = AppendAdditionalInfo(display, "Collection", frame.GetProp("MONGODB_COLLECTION"));
                // The span is added even when the text is empty.
                frame.displayHtml += " <span class=\"" + PathClass + "\">" + display + "</span>";

                // Both children go in at index 0, so the query, inserted last, ends up before the
                // object. Each insertion also makes the parent collapsed.
                InsertLogFrameAsFirstChild(frame, uiStats, "MongoDB Object", frame.GetProp("MONGODB_OBJECT"));
                // Inserted after the object so it becomes the first child.
                InsertLogFrameAsFirstChild(frame, uiStats, "MongoDB Query", frame.GetProp("MONGODB_QUERY"));
            }
            else if (category.Equals("Azure Media Services", StringComparison.OrdinalIgnoreCase))
            {
                // Same pattern as MongoDB: labelled pairs joined by ", ", with each value encoded.
                string display = "";
                display = AppendAdditionalInfo(display, "URI", frame.GetProp("URI"));
                display = AppendAdditionalInfo(display, "Results", frame.GetProp("RESULT_COUNT"));
                frame.displayHtml += " <span class=\"" + PathClass + "\">" + display + "</span>";
            }
            else if (category.Equals("Azure Service Bus", StringComparison.OrdinalIgnoreCase))
            {
                // Each pair is added only if its prop is non-empty, e.g. "Queue: orders, Results:
                // 5".
                string display = "";
                display = AppendAdditionalInfo(display, "Queue", frame.GetProp("AZURE_QUEUE"));
                display = AppendAdditionalInfo(display, "Path", frame.GetProp("PATH"));
                display = AppendAdditionalInfo(display, "Topic", frame.GetProp("TOPICNAME"));
                display = AppendAdditionalInfo(display, "Subscription", frame.GetProp("SUBSCRIPTION_NAME"));
                display = AppendAdditionalInfo(display, "Results", frame.GetProp("RESULT_COUNT"));
                frame.displayHtml += " <span class=\"" + PathClass + "\">" + display + "</span>";
            }
            else if (category.Equals("Azure Blob Storage", StringComparison.OrdinalIgnoreCase))
            {
                // Container, directory and blob names are listed in that order.
                string display = "";
                display = AppendAdditionalInfo(display, "Container", frame.GetProp("AZURE_CONTAINER"));
                display = AppendAdditionalInfo(display, "Directory", frame.GetProp("AZURE_DIRECTORY"));
                display = AppendAdditionalInfo(display, "Blob", frame.GetProp("AZURE_BLOB"));
                frame.displayHtml += " <span class=\"" + PathClass + "\">" + display + "</span>";
            }
            else if (category.Equals("Azure Queue Storage", StringComparison.OrdinalIgnoreCase))
            {
                // Queue and message are listed in that order.
                string display = "";
                display = AppendAdditionalInfo(display, "Queue", frame.GetProp("AZURE_QUEUE"));
                display = AppendAdditionalInfo(display, "Message", frame.GetProp("AZURE_QUEUE_MESSAGE"));
                frame.displayHtml += " <span class=\"" + PathClass + "\">" + display + "</span>";
            }
            else if (category.Equals("Azure Table Storage", StringComparison.OrdinalIgnoreCase))
            {
                // Up to four labelled pairs: table, query, query operation and result count.
                string display = "";
                display = AppendAdditionalInfo(display, "Table", frame.GetProp("AZURE_TABLE"));
                display = AppendAdditionalInfo(display, "Query", frame.GetProp("AZURE_QUERY"));
                display = AppendAdditionalInfo(display, "Query Operation", frame.GetProp("AZURE_QUERY_OPERATION"));
                display = AppendAdditionalInfo(display, "Results", frame.GetProp("RESULT_COUNT"));
                frame.displayHtml += " <span class=\"" + PathClass + "\">" + display + "</span>";
            }

            else if (category.Equals("AWS S3", StringComparison.OrdinalIgnoreCase))
            {
                // Source, destination and plain bucket and key pairs are all listed when present,
                // followed by the version.
                string display = "";
                display = AppendAdditionalInfo(display, "Source Bucket", frame.GetProp("AWS_S3_SOURCE_BUCKET"));
                display = AppendAdditionalInfo(display, "Source Key", frame.GetProp("AWS_S3_SOURCE_KEY"));
                display = AppendAdditionalInfo(display, "Dest Bucket", frame.GetProp("AWS_S3_DESTINATION_BUCKET"));
                display = AppendAdditionalInfo(display, "Dest Key", frame.GetProp("AWS_S3_DESTINATION_KEY"));
                display = AppendAdditionalInfo(display, "Bucket", frame.GetProp("AWS_S3_BUCKET"));
                display = AppendAdditionalInfo(display, "Key", frame.GetProp("AWS_S3_KEY"));
                display = AppendAdditionalInfo(display, "Version", frame.GetProp("AWS_S3_VERSION"));
                frame.displayHtml += " <span class=\"" + PathClass + "\">" + display + "</span>";
            }
            else if (category.Equals("AWS SQS", StringComparison.OrdinalIgnoreCase))
            {
                // Queue and message are listed in that order.
                string display = "";
                display = AppendAdditionalInfo(display, "Queue", frame.GetProp("AWS_SQS_QUEUE"));
                display = AppendAdditionalInfo(display, "Message", frame.GetProp("AWS_SQS_MESSAGE"));
                frame.displayHtml += " <span class=\"" + PathClass + "\">" + display + "</span>";
            }
            else if (category.Equals("Apache HBase", StringComparison.OrdinalIgnoreCase))
            {
                // Up to six labelled pairs; METHOD and NUM_ROWS share their prop keys with other
                // branches.
                string display = "";
                display = AppendAdditionalInfo(display, "Table", frame.GetProp("TABLE"));
                display = AppendAdditionalInfo(display, "Row", frame.GetProp("ROW"));
                display = AppendAdditionalInfo(display, "Method", frame.GetProp("METHOD"));
                display = AppendAdditionalInfo(display, "Family", frame.GetProp("FAMILY"));
                display = AppendAdditionalInfo(display, "Qualifier", frame.GetProp("QUALIFIER"));
                display = AppendAdditionalInfo(display, "Rows", frame.GetProp("NUM_ROWS"));
                frame.displayHtml += " <span class=\"" + PathClass + "\">" + display + "</span>";

                // The HBase query is added as a collapsed first child when one is sent.
                InsertLogFrameAsFirstChild(frame, uiStats, "Apache HBase Query", frame.GetProp("QUERY"));
            }
            else if (category.Equals("Elasticsearch", StringComparison.OrdinalIgnoreCase))
            {
                // Action, index, URI and method are listed in that order.
                string display = "";
                display = AppendAdditionalInfo(display, "Action", frame.GetProp("ACTION"));
                display = AppendAdditionalInfo(display, "Index", frame.GetProp("INDEX"));
                display = AppendAdditionalInfo(display, "URI", frame.GetProp("URI"));
                display = AppendAdditionalInfo(display, "Method", frame.GetProp("METHOD"));
                frame.displayHtml += " <span class=\"" + PathClass + "\">" + display + "</span>";

                // The result is inserted first and the query second, so the query ends up as the
                // first child.
                InsertLogFrameAsFirstChild(frame, uiStats, "Elasticsearch Result", frame.GetProp("ELASTICSEARCH_RESULT"));
                // Being inserted last at index 0, the query is listed before the result.
                InsertLogFrameAsFirstChild(frame, uiStats, "Elasticsearch Query", frame.GetProp("ELASTICSEARCH_QUERY"));
            }
            else if (category.Equals("Async", StringComparison.OrdinalIgnoreCase))
            {
                // Async frames get only a fixed tag.
                frame.displayHtml += " <span class=\"" + PathClass + "\">Async</span>";
            }
            else if (category.Equals("AWS DynamoDB", StringComparison.OrdinalIgnoreCase))
            {
                // Table and index are listed in that order.
                string display = "";
                display = AppendAdditionalInfo(display, "Table", frame.GetProp("TABLE"));
                display = AppendAdditionalInfo(display, "Index", frame.GetProp("INDEX"));
                frame.displayHtml += " <span class=\"" + PathClass + "\">" + display + "</span>";
            }
            else if (category.Equals("Cassandra", StringComparison.OrdinalIgnoreCase))
            {
                // Only the row count is shown inline; the query goes to a child frame.
                string display = "";
                display = AppendAdditionalInfo(display, "Rows", frame.GetProp("NUM_ROWS"));
                frame.displayHtml += " <span class=\"" + PathClass + "\">" + display + "</span>";

                // The query text comes from the SQL prop and is shown as a collapsed first child.
                InsertLogFrameAsFirstChild(frame, uiStats, "Cassandra Query", frame.GetProp("SQL"));
            }
            else if (category.Equals("Quartz", StringComparison.OrdinalIgnoreCase))
            {
                // Jobs and triggers are each shown as group.name.
                string display = "";
                // Either part alone is enough to add the pair, e.g. a null group and name "job1"
                // give "Job: .job1".
                display = AppendAdditionalQuartzKeyInfo(display, "Job", frame.GetProp("QUARTZ_JOB_GROUP"), frame.GetProp("QUARTZ_JOB_NAME"));
                display = AppendAdditionalQuartzKeyInfo(display, "Trigger", frame.GetProp("QUARTZ_TRIGGER_GROUP"), frame.GetProp("QUARTZ_TRIGGER_NAME"));

                frame.displayHtml += " <span class=\"" + PathClass + "\">" + display + "</span>";
            }
            else if ("1".Equals(frame.GetProp("isError")))
            {
                // This fallback runs only when no category branch matched and isError is exactly
                // "1".
                var errorType = frame.GetProp("errorType");
                var body = frame.GetProp("errorBody");
                // The label is replaced only when an error type was sent; otherwise the short name
                // stays.
                if (!String.IsNullOrEmpty(errorType))
                {
                    frame.displayHtml = "Caught <span class=\"" + PathClass + "\">" + WebUtility.HtmlEncode(errorType) + "</span>";
                }
                // The error body is stored as sent and may be null.
                uiStats["displayType"] = "exception";
                uiStats["errorBody"] = body;
                uiStats["firstOfType"] = "exception";
            }


            // A blank tracked-function name is not copied into the stats.
            if (!string.IsNullOrWhiteSpace(trackFunc))
            {
                uiStats["trackedFunc"] = trackFunc;
            }

            //set it
            var urlProp = frame.GetProp("URL");
            // Any frame's URL prop is copied into the stats, whichever branch ran. Whitespace-only
            // values are skipped.
            if (!string.IsNullOrWhiteSpace(urlProp))
            {
                uiStats["url"] = urlProp;
            }

            //apparently we do "stuff" or generate /something/ when displayHtml is set/injected
            frame.SetUIFields(uiTrace);

            //set the stat dictionary
            if (0 < uiStats.Count)
            {
                // Replacing props here means that GetProp calls on this frame from now on read the
                // UI stats, which still include the raw keys copied at the start.
                frame.props = uiStats;
            } else {
                // A frame with neither raw props nor UI stats ends up with null props.
                frame.props = null;
            }

            //recursion enters at first callback down
            if (frame.stacks == null || frame.stacks.Count == 0)
            {
                // Leaf frames stop here, so the widening and the removal below apply only to
                // frames that have children.
                return;
            }

            // Each child is cleaned first, which may add children of its own. The gaps inside that
            // child are then filled.
            foreach (var item in frame.stacks)
            {
                // The children are stored as the model Frame type and are cast to UIFrame before
                // the recursive call.
                CleanupFrames(uiTrace, item as UIProfileTrace.UIFrame);
                //insert 'gap' frames for non-instrumented code
                var insertedFrames = AddFillerFrames(uiTrace, item.stacks, item as UIProfileTrace.UIFrame);
                // The child's list is re-sorted only when filler frames were added, ordering by
                // start and then by end.
                if (0 < insertedFrames)
                {
                    // Sorting by start and then by end makes a filler frame sit in time order
                    // among the real frames.
                    item.stacks = item.stacks.OrderBy(x => x.reqBegin).ThenBy(x => x.reqEnd).ToList();
                }
            }

            //check for end of frames beyond the request finishing its work
            //(e.g. async calls that finish after the controller method)
            reqEndMax = frame.stacks.Max(x => x.reqEnd);
            // Widened a second time because recursion may have pushed a child's end later.
            // SetUIFields then runs again. After this, children whose label and call are both
            // blank are removed.
            if (reqEndMax > frame.reqEnd)
            {
                frame.reqEnd = reqEndMax;
                frame.SetUIFields(uiTrace);
            }

            //remove the frames that don't have a timeline showing
            //display shouldn't cause a gap, we check for empty at the end
            frame.stacks.RemoveAll(x => string.IsNullOrWhiteSpace((x as UIProfileTrace.UIFrame).displayHtml) && string.IsNullOrWhiteSpace(x.call));
        }

        /// <summary>
        /// Applies the base hot-path rules first, then hides servlet-level frames from the hot
        /// path.
        /// </summary>
        public override void SetHotPathLevels(UIProfileTrace uiTrace, UIProfileTrace.UIFrame frame)
        {
            // The base runs first so the "hide" value written below is not overwritten by it.
            base.SetHotPathLevels(uiTrace, frame);

            // Reads the frame's props, which at this point hold the UI stats built in
            // CleanupFrames.
            string category = frame.GetProp("CATEGORY");
            // Matches the three servlet categories case-insensitively. A null category matches
            // none of them.
            if ("Servlet Container".Equals(category, StringComparison.OrdinalIgnoreCase) ||
                "Servlet Filter".Equals(category, StringComparison.OrdinalIgnoreCase) ||
                "Servlet".Equals(category, StringComparison.OrdinalIgnoreCase))
            {
                // Overwrites any pathlevel the base call set for these categories.
                frame.props["pathlevel"] = "hide";
            }
        }

        /// <summary>
        /// Returns the text before the first colon, or "Exception" when there is none.
        /// </summary>
        private string extractExceptionType(string exception)
        {
            // Only the first colon counts; the rest of the message is ignored.
            int index = exception.IndexOf(':');
            // A colon at index 0 would give an empty type, so the check requires index greater
            // than 0 and falls back to "Exception".
            if (0 < index)
            {
                return exception.Substring(0, index);
            }
            // The fallback also covers exception text with no colon at all.
            return "Exception";
        }

        /// <summary>
        /// Appends one zero-length "HTTP Details" log child at the given timestamp. It holds "name:
        /// value" header lines and a cleaned body, split across logMsg and logData when long.
        /// </summary>
        private void AddHttpDetailFrame(UIProfileTrace.UIFrame frame, decimal timestamp, string jsonHeaders, string body)
        {
            // With no headers and no body no child is added, so the caller's frame is left
            // unchanged.
            if (string.IsNullOrEmpty(jsonHeaders) && string.IsNullOrEmpty(body))
            {
                return;
            }

            // isJson is set only by a content-type header, so a JSON body sent without that header
            // is treated as plain text.
            bool isJson = false;
            string formatHeaders = string.Empty;
            int headerCount = 0;
            int bodyLineCount = 0;
            string prettyBody = string.Empty;
            string display = null;
            string data = null;
            // The headers are expected as a JSON object of string to string.
            if (!string.IsNullOrEmpty(jsonHeaders))
            {
                try
                {
                    StringBuilder headerLines = new StringBuilder();
                    // If deserialisation throws, the catch leaves formatHeaders empty and
                    // headerCount 0, and the body is still handled.
                    var headerMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonHeaders);
                    // An empty or null map adds no header lines.
                    if (headerMap != null && 0 < headerMap.Count)
                    {
                        // Each header adds one to the line count used in the size check below.
                        headerCount = headerMap.Count;
                        foreach (var item in headerMap)
                        {
                            headerLines.Append(item.Key);
                            headerLines.Append(": ");
                            headerLines.Append(item.Value);
                            headerLines.AppendLine();

                            // The header name is compared case-insensitively, and the value must
                            // start with application/json.
                            if (item.Key.Equals("content-type", StringComparison.OrdinalIgnoreCase))
                            {
                                // The value check also skips null header values.
                                if (item.Value != null && item.Value.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                                {
                                    isJson = true;
                                }
                            }
                        }
                    }
                    // Each header ends with a newline, so the block ends with one too.
                    formatHeaders = headerLines.ToString();
                }
                catch
                {
                    //do nothing
                }
            }

            // The body is pretty-printed as JSON or cleaned as text, and then its lines are
            // counted.
            if (!string.IsNullOrEmpty(body))
            {
                if (isJson)
                {
                    // JsonToPrettyString is an extension method on string.
                    prettyBody = body.JsonToPrettyString();
                }
                else
                {
                    //remove empty lines
                    prettyBody = string.Join(Environment.NewLine, body.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Where(i => !string.IsNullOrWhiteSpace(i.Trim())));
                }
                // Counts '\n' characters, so a body of three lines with no trailing newline counts
                // as 2.
                bodyLineCount = prettyBody.Count(i => i.Equals('\n'));
            }

            //encode before injecting any html
            display = formatHeaders;

            // More than 40 combined lines are split into logMsg and logData. For example, 10
            // headers plus 35 body newlines make 45, which is split; 10 plus 20 make 30, which
            // stays in one message.
            if (bodyLineCount + headerCount > 40)
            {
                //break up too much data into 2 log messages: message and data
                display = WebUtility.HtmlEncode(display);
                // With both parts present, the headers and a "Response:" heading go to the message
                // and the whole body goes to the data.
                if (!string.IsNullOrWhiteSpace(formatHeaders) && !string.IsNullOrWhiteSpace(prettyBody))
                {
                    // Headers and Request
                    display += WebUtility.HtmlEncode(String.Format("{0}{0}Response:{0}", Environment.NewLine));
                    // Each piece is encoded separately in this branch because it is already split.
                    data = WebUtility.HtmlEncode(prettyBody);
                }
                else if (!string.IsNullOrWhiteSpace(prettyBody))
                {
                    //Only response text
                    display += prettyBody;
                    // With only a body, the first 30 '\n'-separated lines go to the message and
                    // the rest go to the data.
                    var splits = display.Split('\n');
                    // Take(30) keeps the first 30 pieces, which are rejoined with '\n'.
                    display = WebUtility.HtmlEncode(string.Join("\n", splits.Take(30)));
                    display += Environment.NewLine;
                    // Skip(30) keeps the remainder, which may be empty when the body has 30 or
                    // fewer pieces.
                    data = WebUtility.HtmlEncode(string.Join("\n", splits.Skip(30)));
                }
            }
            else
            {
                // Small payloads stay in one message, with the headers, a blank line, "Response:"
                // and then the body.
                if (!string.IsNullOrWhiteSpace(formatHeaders) && !string.IsNullOrWhiteSpace(prettyBody))
                {
                    // Headers and Request
                    display += string.Format("{0}{0}Response:{0}{1}", Environment.NewLine, prettyBody);
                }
                else if (!string.IsNullOrWhiteSpace(prettyBody))
                {
                    //Only response text
                    display += prettyBody;
                }
                // Encoded once after assembly, so every piece is encoded exactly once on this path
                // as well.
                display = WebUtility.HtmlEncode(display);
            }

            // Zero-length at the timestamp, with logDataFormat "none"; logData is null unless the
            // payload was split.
            frame.stacks.Add(new UIProfileTrace.UIFrame("HTTP Details")
            {
                reqBegin = timestamp,
                reqEnd = timestamp,
                props = new Dictionary<string, string>()
                {
                    { "displayType", "log" },
                    { "logMsg", display },
                    { "logData", data },
                    { "logDataFormat", "none" }
                }
            });
        }

        /// <summary>
        /// Appends "name: value" to info, separated by ", ", and encodes only the value. For
        /// example, "" with Table/users gives "Table: users", and adding Rows/5 gives "Table:
        /// users, Rows: 5".
        /// </summary>
        private string AppendAdditionalInfo(string info, string name, string value)
        {
            // An empty or null value returns info unchanged.
            if (!string.IsNullOrEmpty(value))
            {
                string result = info;
                if (!string.IsNullOrEmpty(result))
                {
                    result += ", ";
                }
                // The label is inserted raw; only the value is encoded.
                result = result + name + ": " + WebUtility.HtmlEncode(value);

                return result;
            }

            return info;
        }

        /// <summary>
        /// Like AppendAdditionalInfo, but joins group and name with a dot and adds the pair if
        /// either part is set.
        /// </summary>
        private string AppendAdditionalQuartzKeyInfo(string info, string keyName, string group, string name)
        {
            // The pair is skipped only when both the group and the name are empty.
            if (!string.IsNullOrEmpty(group) || !string.IsNullOrEmpty(name))
            {
                string result = info;
                if (!string.IsNullOrEmpty(result))
                {
                    result += ", ";
                }
                // A missing part becomes empty text around the dot, e.g. group "g" and no name
                // give "g.".
                result = result + keyName + ": " + WebUtility.HtmlEncode(group + "." + name);

                return result;
            }

            return info;
        }

        /// <summary>
        /// Inserts a zero-length log child at the frame's start, at index 0, and marks the parent
        /// collapsed. Nothing happens for an empty value.
        /// </summary>
        private void InsertLogFrameAsFirstChild(UIProfileTrace.UIFrame frame, Dictionary<string, string> newProps, string name, string value)
        {
            // The collapsed flag is set only when a child is actually added.
            if (!string.IsNullOrEmpty(value))
            {
                // Writes to the stats dictionary that will replace the parent's props, not to the
                // props the parent has now.
                newProps["displayType"] = "frameCollapsed";
                // Every call inserts at index 0, so the frame inserted last is listed first.
                frame.stacks.Insert(0, new UIProfileTrace.UIFrame(name)
                {
                    reqBegin = frame.reqBegin,
                    reqEnd = frame.reqBegin,
                    props = new Dictionary<string, string>()
                    {
                        { "displayType", "log" },
                        { "logMsg", WebUtility.HtmlEncode(value.JsonToPrettyString()) }
                    }
                });
            }
        }

        /// <summary>
        /// Used to submit client trace identifier to server
        /// </summary>
        /// <param name="frame">The frame containing UI info</param>
        /// <returns>The trace key, if it exsits</returns>
        private TraceKey GetTraceKeyFromResponse(UIProfileTrace.UIFrame frame)
        {
            // Returns null unless the headers parse as a string map and one of them is the
            // trace-id header, compared case-insensitively, holding a value TraceKey can parse.
            var headers = frame.GetProp("RESPONSE_HEADERS");
            if (!String.IsNullOrEmpty(headers))
            {
                // Stays null if the JSON does not deserialise, which ends the search below.
                Dictionary<string, string> headerMap = null;
                try
                {
                    // Uses the same header format as AddHttpDetailFrame.
                    headerMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(headers);
                }
                catch
                {
                    //do nothing
                }
                // A null or empty map skips the search.
                if (headerMap != null && 0 < headerMap.Count)
                {
                    foreach (var item in headerMap)
                    {
                        // The header name is matched without regard to letter case.
                        if ("X-BelnoniaID".Equals(item.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            TraceKey tk = null;
                            // A value that fails to parse does not stop the loop; the first value
                            // that parses is returned.
                            if (TraceKey.TryParse(item.Value, out tk))
                            {
                                return tk;
                            }
                        }
                    }
                }
            }
            // Reached for missing or unparseable headers, or when no header held a valid key.
            return null;
        }
    }
}
