/*
 * Converts a tree of captured .NET call frames into display-ready UI frames. Each frame gets a
 * short call name, HTML-encoded display text, icon and display-type hints, and a tidied child
 * list. CleanupFrames works depth-first: it reads a frame's raw props through GetProp and builds a
 * separate newprops dictionary that replaces props once the frame is done, so any raw key not
 * copied into newprops is gone afterwards. Request begin and end markers are rebuilt into grouped
 * subtrees with header and response log frames, which the same recursion then cleans.
 * SetHotPathLevels separately tags a frame with a hide, warm or hot level based on its duration.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Profiler.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net;

namespace Profiler.UIConverters
{
    /// <summary>
    /// Overrides two base-class hooks and relies on inherited members such as SetInsignificant,
    /// AddFillerFrames, GetUrlRoot, IsPrefix and PathClass, which are not defined in this class.
    /// </summary>
    public class DotNetConverter : BaseTraceConverter
    {
        /// <summary>
        /// Marker that separates the header part of a captured response from its body. It includes
        /// the CRLF, so cutting at its index plus its length leaves the marker line with the
        /// headers and starts the body on the next line.
        /// </summary>
        const string FindResponseString = "Response:\r\n";

        /// <summary>
        /// Cleans one frame in place and then recurses into its children, so a call on the root
        /// frame processes the whole tree. Raw props are only read here; results go into newprops,
        /// which becomes frame.props near the end, or null when it is empty.
        /// </summary>
        protected override void CleanupFrames(UIProfileTrace uiTrace, UIProfileTrace.UIFrame frame)
        {
            // A completed-request frame shorter than this many milliseconds is shown collapsed.
            const int cutoffExceptionsMs = 10;
            // A view render with no view path and a timing below this many milliseconds is marked
            // insignificant.
            const int cutoffViewMs = 5;

            // Later steps read props and iterate stacks without null checks, so both get empty
            // defaults first.
            frame.props = frame.props ?? new Dictionary<string, string>();
            frame.stacks = frame.stacks ?? new List<Frame>();

            // A null call is normalised to an empty string so the Replace, Split and switch
            // statements below never see null.
            frame.ChangeCall(frame.call ?? "");

            //adjust some timings upwards if needed
            var reqEnd = frame.stacks.Max(x => x.reqEnd);
            if (reqEnd > frame.reqEnd)
            {
                frame.reqEnd = reqEnd;
                frame.SetUIFields(uiTrace);
            }

            // Collects every prop the UI keeps. It replaces frame.props at the end, so a raw prop
            // survives only if some step copies it here.
            Dictionary<string, string> newprops = new Dictionary<string, string>();
            
            // Constructor calls are rewritten, so "Ns.Type..ctor" becomes "Ns.Type.()"; the short
            // name computed below then ends in "()".
            frame.ChangeCall(frame.call.Replace("..ctor", ".()"));

            // The short name keeps the last two dot-separated segments.
            // "System.Web.Mvc.Controller.ExecuteCore" becomes "Controller.ExecuteCore", and
            // "Ns.Type.()" becomes "Type.()". A call without a dot is used whole.
            if (frame.call.Contains("."))
            {
                string[] callParts = frame.call.Split('.');
                frame.shortcall = callParts[callParts.Length - 2] + "." + callParts[callParts.Length - 1];
            }
            else
            {
                frame.shortcall = frame.call;
            }

            // Default display text. Later steps compare displayHtml with this exact encoded value
            // to tell whether a case has already replaced it.
            frame.displayHtml = WebUtility.HtmlEncode(frame.shortcall);

            string linkedTraceId;
            // The trace-type prop chooses an icon and a "firstOfType" category; an unknown or
            // missing value adds nothing. Later SQL, web and exception handling can overwrite both
            // keys.
            switch (frame.GetProp("tt") ?? "")
            {
                case "web":
                    newprops["firstOfType"] = "webservice";
                    newprops["iconStyle"] = "glyphicon glyphicon-cloud-download";
                    break;
                case "db":
                    newprops["firstOfType"] = "database";
                    newprops["iconStyle"] = "fa fa-database";
                    break;
                case "sugg":
                    // With the suggestions feature off, suggestion frames are marked insignificant
                    // instead of highlighted. With it on, the full call rather than the short name
                    // is shown in warning style.
                    if (Features.Suggestions)
                    {
                        newprops["firstOfType"] = "suggestion";
                        newprops["iconStyle"] = "fa fa-warning text-warning";
                        newprops["suggestion"] = "1";
                        frame.displayHtml = "<span class=\"text-warning\">" + WebUtility.HtmlEncode(frame.call) + "</span>";
                    }
                    else
                    {
                        SetInsignificant(frame, newprops);
                    }
                    break;
                case "cache":
                    newprops["firstOfType"] = "cache";
                    newprops["iconStyle"] = "glyphicon glyphicon-transfer";
                    break;
            }

            // A linked trace id and an explicit displayType survive only because they are copied
            // into newprops here. A later case can still replace displayType.
            if ((linkedTraceId = frame.GetProp("X-StackifyID")) != null)
            {
                newprops["X-StackifyID"] = linkedTraceId;
            }
            if (frame.GetProp("displayType") != null)
            {
                newprops["displayType"] = frame.GetProp("displayType");
            }

            // For any non-empty call, a frame whose only child has the same call and has children
            // of its own is collapsed one level. Example: frame X with a single child X holding
            // [A, B] ends up with children [A, B]. Empty calls are left alone.
            switch (frame.call)
            {
                case "":
                    break;
                default:
                    if (frame.stacks != null && frame.stacks.Count == 1 && frame.stacks.First().call == frame.call && frame.stacks.First().stacks != null && frame.stacks.First().stacks.Count > 0)
                    {
                        frame.stacks = frame.stacks.First().stacks;
                    }
                    break;
            }

            // The collapse above takes over a child's stacks, which may be null, so the list is
            // re-defaulted before RemoveAll runs on it.
            if (frame.stacks == null) { frame.stacks = new List<Frame>(); }

            // Drops childless frames for framework plumbing and for the tracer's own internals.
            // The same calls are kept when they have children, so nothing below them is lost.
            frame.stacks.RemoveAll(x => 
                (x.call == "ServiceStack.Redis.RedisNativeClient.SendExpectLong" 
                || x.call == "System.Web.Compilation.BuildManager.CreateInstanceFromVirtualPath" 
                || x.call == "System.Web.Mvc.MvcHandler.BeginProcessRequest" 
                || x.call == "System.Data.SqlClient.SqlConnection.Close"
                || x.call == "StackifyHttpTracer.StackifyHttpModule.RequestStarted"
                || x.call == "StackifyHttpTracer.StackifyHttpModule.RequestEnded"
                || x.call == "System.Threading.Tasks.AsyncCausalityTracer.TraceOperationCreation"
                || x.call == "System.Threading.Tasks.AsyncCausalityTracer.TraceOperationCompletion"
                || x.call == "StackifyLib.ProfileTracer.ExecInternal"
                || x.call == "StackifyLib.ProfileTracer.ExecInternalComplete"
                || x.call == "StackifyLib.ProfileTracer.ExecInternalTaskStarted"
                || x.call == "StackifyLib.ProfileTracer.ExecInternal2"
                || x.call == "StackifyLib.ProfileTracer.ExecInternalOperation"
                || x.call == "StackifyLib.ProfileTracer.ExecInternalComplete2"
                || x.call == "StackifyLib.ProfileTracer.ExecInternalTaskStarted2"                
                ) && (x.stacks == null || x.stacks.Count == 0));

            // Duration in milliseconds, or 0 when either end is missing. Several cases compare it
            // with small cutoffs to decide whether a frame is worth showing.
            decimal timingMillis = 0;
            if (frame.reqEnd != null && frame.reqBegin != null)
            {
                timingMillis = (decimal)(frame.reqEnd - frame.reqBegin);
            }

            // Set by a few cases so that the frame's key prop is still appended to its display,
            // even though those cases replaced displayHtml.
            bool filterOutChildren = false;
            // Per-call handling. Each case only rewrites display text, adds to newprops or
            // reshapes children; everything after this switch applies to all frames.
            switch (frame.call)
            {
                case "Modules":
                    newprops["displayType"] = "frameCollapsed";
                    break;
                // The request-begin marker becomes "Request Started" followed by the HTTP method
                // and URL, taken from relativeUrl, else the raw URL, else reportingUrl. Its
                // existing children move into a new Middleware or Modules group frame, which comes
                // after the optional Request and Request Headers frames. The recursion at the end
                // of this method then cleans these new frames as well.
                case "HTTP Modules Begin":
                case "Middleware Begin":
                    if (frame.stacks == null) { frame.stacks = new List<Frame>(); }
                    frame.ChangeCall("Request Started");
                    frame.displayHtml = "Request Started";
                    string reportingUrl = $"{uiTrace.GetProp("httpMethod")} {uiTrace.GetProp("relativeUrl") ?? uiTrace.GetProp("httpRawUrl") ?? uiTrace.GetProp("reportingUrl")}";
                    if (!string.IsNullOrEmpty(reportingUrl))
                    {
                        frame.displayHtml += $"<span class=\"{PathClass}\">{ WebUtility.HtmlEncode(reportingUrl) }</span>";
                    }
                    newprops["displayType"] = "frameCollapsed";

                    // The group starts with zero duration at the request start. When it is later
                    // cleaned as a child, its reqEnd is raised to its latest child's end if that
                    // is later.
                    var newFrame = new UIProfileTrace.UIFrame(uiTrace.requestType == "aspnetcore" ? "Middleware" : "Modules")
                    {
                        reqBegin = uiTrace.reqBegin,
                        reqEnd = uiTrace.reqBegin,
                        stacks = frame.stacks
                    };
                    newprops["displayType"] = "frameCollapsed";

                    // A fresh list is needed because the old one now belongs to the group frame.
                    frame.stacks = new List<Frame>();

                    string startHeaders = uiTrace.GetProp("startHeaders");
                    if (!string.IsNullOrEmpty(startHeaders))
                    {
                        // Header frames are pinned to the request start time. The headers text
                        // travels as logMsg, so when the Request Headers frame is cleaned it is
                        // shown as a log entry.
                        frame.stacks.Add(new UIProfileTrace.UIFrame("Request")
                        {
                            reqBegin = uiTrace.reqBegin,
                            reqEnd = uiTrace.reqBegin,
                            displayHtml = "Request Started (<a href=\"http://support.example/hc/en-us/articles/208005566\" target=\"_blank\">Customize what is collected</a>)"
                        });
                        frame.stacks.Add(new UIProfileTrace.UIFrame("Request Headers")
                        {
                            reqBegin = uiTrace.reqBegin,
                            reqEnd = uiTrace.reqBegin,
                            props = new Dictionary<string, string> { { "logMsg", WebUtility.HtmlEncode(startHeaders) } }
                        });
                    }
                    // Added last so the group follows the Request and Request Headers frames in
                    // the child list.
                    frame.stacks.Add(newFrame);
                    break;
                // The request-end marker mirrors the begin case. It becomes "Request Completed"
                // with the status code, its children move into a group frame spanning the same
                // time, and response frames are appended after the group.
                case "HTTP Modules End":
                case "Middleware End":
                    if (frame.stacks == null) { frame.stacks = new List<Frame>(); }

                    frame.displayHtml = "Request Completed";
                    frame.ChangeCall("Request Completed");
                    string status = uiTrace.GetProp("statusCode");
                    if (!string.IsNullOrEmpty(status))
                    {
                        frame.displayHtml += $"<span class=\"{PathClass}\">Status: { WebUtility.HtmlEncode(status) }</span>";
                    }
                    // A short completion phase, under cutoffExceptionsMs, starts collapsed.
                    if (frame.GetTimingMillis() < cutoffExceptionsMs)
                    {
                        newprops["displayType"] = "frameCollapsed";
                    }
                    var newFrameEnd = new UIProfileTrace.UIFrame(uiTrace.requestType == "aspnetcore" ? "Middleware" : "Modules")
                    {
                        reqBegin = frame.reqBegin,
                        reqEnd = frame.reqEnd,
                        stacks = frame.stacks
                    };
                    // The list now holds only the group; response frames are appended after it
                    // below.
                    frame.stacks = new List<Frame> { newFrameEnd };
                    
                    string endHeaders = FormatResponse(uiTrace.GetProp("endHeaders"));
                    string endData = String.Empty;
                    if ((string.IsNullOrWhiteSpace(endHeaders) ? 0 : endHeaders.Count(i => i == '\n')) > 40)
                    {
                        // This search ignores case, whereas FormatResponse matches the marker
                        // exactly.
                        int indexOfResp = endHeaders.IndexOf(FindResponseString, StringComparison.OrdinalIgnoreCase);
                        if (indexOfResp > -1)
                        {
                            // end at the response line
                            string rawEndData = endHeaders.Substring(indexOfResp + FindResponseString.Length);
                            endHeaders = WebUtility.HtmlEncode(endHeaders.Substring(0, indexOfResp + FindResponseString.Length));
                            endData = WebUtility.HtmlEncode(rawEndData);                            
                        }
                        else
                        {
                            string[] lines = endHeaders.Split('\n');
                            endHeaders = WebUtility.HtmlEncode(String.Join("\n", lines.Take(30)));
                            // The appended newline keeps the message ending on a line break, as in
                            // the marker branch, where the message ends with the marker's CRLF.
                            endHeaders += Environment.NewLine;
                            endData = WebUtility.HtmlEncode(String.Join("\n", lines.Skip(30)));
                        }                    
                    }
                    else
                    {
                        endHeaders = WebUtility.HtmlEncode(endHeaders);
                    }
                    // Response frames sit at the request end time. Response Msg carries the text
                    // in logMsg and logData with format "none"; when it is cleaned, its own case
                    // below copies those values into newprops.
                    if (!string.IsNullOrEmpty(endHeaders))
                    {
                        frame.stacks.Add(new UIProfileTrace.UIFrame("Response")
                        {
                            reqBegin = uiTrace.reqEnd,
                            reqEnd = uiTrace.reqEnd
                        });
                        frame.stacks.Add(new UIProfileTrace.UIFrame("Response Msg")
                        {
                            reqBegin = uiTrace.reqEnd,
                            reqEnd = uiTrace.reqEnd,
                            props = new Dictionary<string, string>
                            {
                                { "logMsg", endHeaders },
                                { "logData", endData },
                                { "logDataFormat", "none" }
                            }
                        });
                    }
                    break;
                // Keeps the split response text. For this call, the generic log handling below
                // copies only logMsg into newprops, so logData and logDataFormat would be dropped
                // without this copy.
                case "Response Msg":
                    if (!string.IsNullOrWhiteSpace(frame.GetProp("logMsg")))
                    {
                        newprops["logMsg"] = frame.GetProp("logMsg");
                    }
                    if (!string.IsNullOrWhiteSpace(frame.GetProp("logData")))
                    {
                        newprops["logData"] = frame.GetProp("logData");
                    }
                    if (!string.IsNullOrWhiteSpace(frame.GetProp("logDataFormat")))
                    {
                        newprops["logDataFormat"] = frame.GetProp("logDataFormat");
                    }
                    break;
                // The Request and Response frames built above are relabelled with a help icon
                // link.
                case "Request":
                    frame.displayHtml = "Request " + "<a class=\"clickable-help-icon\" href=\"http://support.example/hc/en-us/articles/208005566\" title=\"Click to learn how to customize what data is collected\" target=\"_blank\"><i class=\"fa fa-question-circle\"></a>";
                    break;
                case "Response":
                    frame.displayHtml = "Response " + "<a class=\"clickable-help-icon\" href=\"http://support.example/hc/en-us/articles/208005566\" title=\"Click to learn how to customize what data is collected\" target=\"_blank\"><i class=\"fa fa-question-circle\"></a>";
                    break;
                case "TIP:UseReportingUrl":
                    frame.displayHtml = "Customize the request name for actions by this handler! <a href=\"http://support.example/hc/en-us/articles/208005566\" target=\"_blank\">Learn how</a>";
                    break;
                // A buffer-load frame is labelled by its neighbours. If LastFrame() is a
                // ProcessResponse frame, it reads as a response download; otherwise, if
                // NextFrame() is one, it reads as a request write. If neither matches, the default
                // label stays.
                case "System.Net.Http.HttpContent.LoadIntoBufferAsync":
                    {
                        var lastFrame = frame.LastFrame();
                        if (lastFrame != null && lastFrame.call == "System.Net.HttpWebRequest.ProcessResponse")
                        {
                            frame.displayHtml = "Download response stream"; // descriptive displayHtml
                        }
                        else
                        {
                            var nextFrame = frame.NextFrame();
                            if (nextFrame != null && nextFrame.call == "System.Net.HttpWebRequest.ProcessResponse")
                            {
                                frame.displayHtml = "Write request stream";
                            }
                        }
                        break;
                    }
                case "System.Net.WebClient.InvokeOperationCompleted":
                    frame.displayHtml = "Download response stream"; // descriptive displayHtml
                    break;
                // Tracer wrapper frames get a label from traceType and show traceDisplay. Any
                // other traceType value keeps the default short name.
                case "StackifyLib.ProfileTracer.ExecInternal":
                case "StackifyLib.ProfileTracer.ExecInternal2":
                case "StackifyLib.ProfileTracer.ExecInternalOperation":
                    var traceType = frame.GetProp("traceType");
                    switch (traceType)
                    {
                        case "trackedFunction":
                            frame.displayHtml = "ProfileTracer Tracked Function";
                            frame.displayHtml += $"<span class=\"{PathClass}\">{ WebUtility.HtmlEncode(frame.GetProp("traceDisplay")) }</span>";
                            break;
                        case "codeBlock":
                            frame.displayHtml = "ProfileTracer Code Block";
                            frame.displayHtml += $"<span class=\"{PathClass}\">{ WebUtility.HtmlEncode(frame.GetProp("traceDisplay")) }</span>";
                            break;
                        case "operation":
                            frame.displayHtml = "ProfileTracer Custom Operation";
                            frame.displayHtml += $"<span class=\"{PathClass}\">{ WebUtility.HtmlEncode(frame.GetProp("traceDisplay")) }</span>";
                            break;
                    }
                    break;
                case "ServiceStack.ServiceClientBase.HandleResponse":
                    frame.displayHtml = "Download/deserialize response stream"; // descriptive displayHtml
                    break;
                // Here and in the following cases, the framework method name is replaced by a
                // label for the step, and "nounknown" is carried into the UI props where set.
                case "System.Web.HttpResponse.FilterOutput":
                case "System.Web.Http.WebHost.HttpControllerHandler.CopyResponseAsync":
                    newprops["nounknown"] = "1";
                    frame.displayHtml = "Send response output"; // descriptive displayHtml
                    break;
                case "System.Web.Mvc.ControllerActionInvoker.InvokeActionResultWithFilters":
                    frame.displayHtml = "Invoke ActionResult"; // descriptive displayHtml
                    break;
                case "System.Web.Http.Controllers.HttpActionBinding.ExecuteBindingAsync":
                    newprops["nounknown"] = "1";
                    frame.displayHtml = "Bind input data <span class=\"fa fa-question-circle\" title=\"Time taken to bind incoming data to objects\"></span>"; // descriptive displayHtml
                    break;
                case "System.Web.Mvc.ControllerActionInvoker.GetParameterValues":
                    newprops["nounknown"] = "1";
                    frame.displayHtml = "Read/deserialize input data <span class=\"fa fa-question-circle\" title=\"Time taken to read incoming request POST data, including deserializing it\"></span>"; // descriptive displayHtml
                    break;
                case "System.ServiceModel.Channels.ServiceChannel.HandleReply":
                    newprops["nounknown"] = "1";
                    frame.displayHtml = "Deserialize response <span class=\"fa fa-question-circle\" title=\"Time taken to deserialize WCF response\"></span>"; // descriptive displayHtml
                    break;
                case "System.Web.Http.ModelBinding.FormatterParameterBinding.ReadContentAsync":
                case "System.Web.HttpRequest.GetEntireRawContent":
                    newprops["nounknown"] = "1";
                    frame.displayHtml = "Read request <span class=\"fa fa-question-circle\" title=\"Time taken to read incoming request POST data\"></span>"; // descriptive displayHtml
                    break;
                case "Write & serialize to request stream":
                    frame.displayHtml = "Write & serialize to request stream <span class=\"fa fa-question-circle\" title=\"Time taken to write to the request stream, potentially including time taken to serialize JSON, XML, etc\"></span>";
                    break;
                // A pipeline completion step of 5 ms or less with no children is marked
                // insignificant.
                case "CallHandlerExecutionStep.OnAsyncHandlerCompletion":
                case "System.Web.HttpTaskAsyncHandler.System.Web.IHttpAsyncHandler.EndProcessRequest":
                case "System.Web.HttpRuntime.FinishPipelineRequest":
                    if (timingMillis <= 5 && frame.stacks != null && frame.stacks.Count == 0)
                    {
                        SetInsignificant(frame, newprops);
                    }
                    break;
                // Without a rewritePath prop the frame counts as compilation: up to 5 ms it is
                // insignificant, otherwise it is labelled "Compilation", and its children are
                // dropped either way. With a rewritePath it is left as is.
                case "System.Web.Compilation.BuildManager.CreateInstanceFromVirtualPath":
                    if (string.IsNullOrEmpty(frame.GetProp("rewritePath")))
                    {
                        if (timingMillis <= 5) { SetInsignificant(frame, newprops); } else { frame.displayHtml = "Compilation"; }
                        frame.stacks = new List<Frame>();
                    }

                    break;
                // Start-up and configuration calls share a tighter 2 ms cutoff: 2 ms or less is
                // insignificant, and anything longer is labelled "Compilation". Their children are
                // always dropped.
                case "System.Web.Compilation.BuildManager.CompileWebFile":
                case "System.Web.HttpRuntime.FirstRequestInit":
                case "System.Web.Compilation.BuildManager.Initialize":
                case "System.Web.Compilation.BuildManager.GetReferencedAssemblies":
                case "System.Web.Compilation.BuildManager.GetVPathBuildResultWithNoAssert":
                case "System.Web.Compilation.BuildManager.GetType":
                case "System.ServiceModel.Description.TypeLoader.LoadContractDescriptionHelper":
                case "System.Web.HttpApplication.InitInternal":
                case "System.Configuration.BaseConfigurationRecord.FindAndEnsureFactoryRecord":
                case "System.Web.HttpRuntime.HostingInit":
                case "System.ServiceModel.ServiceHostingEnvironment.EnsureInitialized":
                case "System.Configuration.ConfigurationManager.GetSection":
                case "System.Net.Cache.RequestCacheManager.LoadConfigSettings":
                case "System.Net.Configuration.DefaultProxySectionInternal.GetSection":
                case "System.Web.Http.Controllers.ReflectedHttpActionDescriptor.InitializeActionExecutor":
                    if (timingMillis <= 2) { SetInsignificant(frame, newprops); } else { frame.displayHtml = "Compilation"; }
                    frame.stacks = new List<Frame>();
                    break;
                // Data-context initialisation uses a 5 ms cutoff, so 6 ms, for example, is shown
                // as "Init Linq2Sql". Children are dropped either way.
                case "System.Data.Linq.DataContext.Init":
                case "System.Data.Linq.DataContext.GetTable":
                    if (timingMillis <= 5) { SetInsignificant(frame, newprops); } else { frame.displayHtml = "Init Linq2Sql"; }
                    frame.stacks = new List<Frame>();
                    break;
                case "System.Data.Entity.Internal.DbSetDiscoveryService.InitializeSets":
                case "System.Data.Entity.DbContext.InitializeLazyInternalContext":
                    if (timingMillis <= 5) { SetInsignificant(frame, newprops); } else { frame.displayHtml = "Init Entity Framework"; }
                    frame.stacks = new List<Frame>();
                    break;
                // The main handler frame gets a suffix naming the request type. A custom type
                // instead replaces the text with "Custom Transaction" plus the reporting URL.
                // Unlisted types keep the default label.
                case "Primary Handler":
                    if (uiTrace.requestType == "mvc")
                    {
                        frame.displayHtml += " (ASP.NET MVC)";
                    }
                    else if (uiTrace.requestType == "wcf")
                    {
                        frame.displayHtml += " (ASP.NET WCF)";
                    }
                    else if (uiTrace.requestType == "webapi")
                    {
                        frame.displayHtml += " (ASP.NET Web Api)";
                    }
                    else if (uiTrace.requestType == "signalrws")
                    {
                        frame.displayHtml += " (ASP.NET SignalR WebSockets)";
                    }
                    else if (uiTrace.requestType == "signalrlp")
                    {
                        frame.displayHtml += " (ASP.NET SignalR Long Poll)";
                    }
                    else if (uiTrace.requestType == "aspx")
                    {                        
                        frame.displayHtml += " (ASP.NET Web Forms)";
                    }
                    else if (uiTrace.requestType == "asmx")
                    {
                        frame.displayHtml += " (ASP.NET Web Service)";                        
                    }
                    else if (uiTrace.requestType == "custom")
                    {
                        frame.displayHtml = "Custom Transaction";
                        frame.displayHtml += $"<span class=\"{PathClass}\">{ WebUtility.HtmlEncode(uiTrace.GetProp("reportingUrl")) }</span>";
                    }
                    break;
                // Connection opens lose their CompleteOpen children and show the server and
                // database. Only the part of the server before the first comma is shown, so
                // "srv1,1433" appears as "srv1".
                case "System.Data.SqlClient.SqlConnection.OpenAsync":
                case "System.Data.SqlClient.SqlConnection.Open":
                    if (frame.stacks != null)
                    {
                        frame.stacks.RemoveAll(x => x.call == "System.Data.SqlClient.SqlConnection.CompleteOpen");
                    }

                    var server = frame.GetProp("serverName");
                    var database = frame.GetProp("databaseName");
                    if (!string.IsNullOrEmpty(server) && !string.IsNullOrEmpty(database))
                    {
                        string[] split = server.Split(',');
                        frame.displayHtml += $"<span class=\"{PathClass}\">{ WebUtility.HtmlEncode(split[0].Trim()) } | { WebUtility.HtmlEncode(database.Trim()) }</span>";
                    }
                    break;
                // Shows the status code when an httpCode prop is present.
                case "System.Web.HttpException..ctor":
                case "System.Web.HttpException()":
                    if (!string.IsNullOrEmpty(frame.GetProp("httpCode")))
                    {
                        frame.displayHtml = "HttpException() " + $"<span class=\"{PathClass}\">Status code { WebUtility.HtmlEncode(frame.GetProp("httpCode")) }</span>";
                    }
                    break;
                // An error-response frame is kept, showing its message, when it has a message or
                // children; otherwise it is marked insignificant.
                case "System.Net.Http.HttpRequestMessageExtensions.CreateErrorResponse":
                    if (!string.IsNullOrEmpty(frame.GetProp("message")) || (frame.stacks != null && frame.stacks.Count > 0))
                    {
                        frame.displayHtml = "CreateErrorResponse " + $"<span class=\"{PathClass}\">{ WebUtility.HtmlEncode(frame.GetProp("message")) }</span>";
                    }
                    else
                    {
                        SetInsignificant(frame, newprops);
                    }
                    break;
                // The cache client's Exec call is renamed. With a key, it shows the method and
                // quoted key: method GET and key user:1 give GET "user:1", and an empty method
                // leaves only the quoted key after Trim. These frames get the cache icon. Children
                // are dropped whenever a method prop exists.
                case "ServiceStack.Redis.RedisClient.Exec":
                    frame.ChangeCall("ServiceStack.Redis.Exec");
                    string redisMethod = frame.GetProp("method") ?? "";
                    string redisKey = frame.GetProp("key") ?? "";
                    if (!string.IsNullOrEmpty(redisKey))
                    {
                        frame.displayHtml = $"ServiceStack.Redis.Exec <span class=\"{PathClass}\">" + WebUtility.HtmlEncode($"{redisMethod} \"{ redisKey }\"".Trim()) + "</span>";

                        newprops["firstOfType"] = "cache";
                        newprops["iconStyle"] = "glyphicon glyphicon-transfer";
                    }

                    if (!string.IsNullOrEmpty(frame.GetProp("method")))
                    {
                        frame.stacks = new List<Frame>();
                    }
                    break;
                // With IsPrefix set, a log-id frame whose logMsg and logData are both missing,
                // empty or the text "null" is marked insignificant. Otherwise the frame is
                // registered in uiTrace.LogObjects under logMsgId, falling back to id; a repeated
                // id replaces the earlier frame.
                case "StackifyLib.Models.LogMsg.SetLogMsgID":
                    if (IsPrefix)
                    {
                        string prefixLogMsg = frame.GetProp("logMsg");
                        string prefixLogData = frame.GetProp("logData");
                        if (prefixLogMsg == "null")
                        {
                            prefixLogMsg = null;
                        }
                        if (prefixLogData == "null")
                        {
                            prefixLogData = null;
                        }
                        if (string.IsNullOrEmpty(prefixLogMsg) && string.IsNullOrEmpty(prefixLogData))
                        {
                            SetInsignificant(frame, newprops);
                        }
                    }
                    else
                    {
                        string logId = frame.GetProp("logMsgId") ?? frame.GetProp("id");
                        if (!string.IsNullOrEmpty(logId))
                        {
                            uiTrace.LogObjects[logId] = frame;
                        }
                    }
                    break;
                // View execution shows the view path, or is marked insignificant when there is
                // none.
                case "System.Web.Mvc.ViewResultBase.ExecuteResult":
                    if (!string.IsNullOrWhiteSpace(frame.GetProp("viewPath")))
                    {
                        frame.displayHtml = "Execute View Result " + $"<span class=\"{PathClass}\">" + WebUtility.HtmlEncode(frame.GetProp("viewPath")) + "</span>";
                    }
                    else
                    {
                        SetInsignificant(frame, newprops);
                    }
                    break;                    
                case "System.Web.Mvc.Controller.ExecuteCore":
                    if (frame.stacks != null)
                    {
                        frame.stacks.RemoveAll(x => x.call == "System.Web.UI.Page.ProcessRequestMain");
                    }
                    break;
                // A razor render shows its view path, labelled as a partial when isPartial is "1".
                // Without a path, it is insignificant only below cutoffViewMs; longer renders keep
                // the default label.
                case "System.Web.Mvc.RazorView.RenderView":
                    if (!string.IsNullOrWhiteSpace(frame.GetProp("viewPath")))
                    {
                        if ((frame.GetProp("isPartial") ?? "0") == "1")
                        {
                            frame.displayHtml = "Render Partial View " + $"<span class=\"{PathClass}\">" + WebUtility.HtmlEncode(frame.GetProp("viewPath")) + "</span>";
                        }
                        else
                        {
                            frame.displayHtml = "Render View " + $"<span class=\"{PathClass}\">" + WebUtility.HtmlEncode(frame.GetProp("viewPath")) + "</span>";
                        }
                    }
                    else if (frame.GetTimingMillis() < cutoffViewMs)
                    {
                        SetInsignificant(frame, newprops);
                    }                    
                    break;
                // A pipeline step is labelled by its target-type prop. A missing type, or a plain
                // EventHandler, gives the generic "Execute Module".
                case "System.Web.HttpApplication.ExecuteStep":
                    var stepType = frame.GetProp("_target type");
                    if (string.IsNullOrEmpty(stepType) || stepType == "System.EventHandler")
                    {
                        frame.displayHtml = "Execute Module";
                    }
                    else
                    {
                        frame.displayHtml = $"Execute " + WebUtility.HtmlEncode(stepType);
                    }
                    break;
                case "System.Web.Mvc.DefaultControllerFactory.ReleaseController":
                    frame.displayHtml = "Controller Released";
                    break;
                case "System.Web.Mvc.Html.ChildActionExtensions.ActionHelper":
                    frame.displayHtml = "Child Action " + $"<span class=\"{PathClass}\">" + WebUtility.HtmlEncode(frame.GetProp("actionName")) + "</span>";
                    break;
                // Response download frames show the key prop, when present, after the help icon.
                case "SM.HttpClientListener.StartResponse":
                case "System.Net.HttpWebRequest.ProcessResponse":
                    {
                        frame.displayHtml = "Download full response";
                        frame.displayHtml += " <span class=\"fa fa-question-circle\" title=\"Time taken to download the rest of the response stream\"></span>";

                        string urlKey = frame.GetProp("key");
                        if (!string.IsNullOrEmpty(urlKey))
                        {
                            frame.displayHtml += $" <span class=\"{PathClass}\">{ WebUtility.HtmlEncode(urlKey) }</span>";
                        }
                        break;
                    }
                // Outbound request frames are shown as web external calls with status and key. A
                // statusDesc such as "Not Found" has its spaces removed, parses as
                // HttpStatusCode.NotFound and yields "Response: 404 Not Found"; a description that
                // does not parse is shown as is. With key "GET /items", the text becomes
                // "Response: 404 Not Found, GET /items".
                case "SM.HttpClientListener.StartRequest":
                case "System.Net.HttpWebRequest.GetResponse":
                case "System.Net.HttpWebRequest.BeginGetResponse":
                    newprops["displayType"] = "web external";
                    string statusCode = string.Empty;
                    string statusCodeDesc = frame.GetProp("statusDesc");
                    if (!string.IsNullOrEmpty(statusCodeDesc))
                    {
                        try
                        {
                            HttpStatusCode result;
                            if (Enum.TryParse<HttpStatusCode>(statusCodeDesc.Replace(" ", ""), out result))
                            {
                                statusCode = "Response: " + (int)result + " " + statusCodeDesc;
                            }
                            else
                            {
                                statusCode = "Response: " + statusCodeDesc;
                            }
                        }
                        catch { }

                    }
                    string requestUrlKey = frame.GetProp("key");
                    if (!string.IsNullOrEmpty(requestUrlKey))
                    {
                        if (!string.IsNullOrEmpty(statusCode))
                        {
                            statusCode += ", ";
                        }

                        statusCode += requestUrlKey;
                    }
                    frame.displayHtml = "Send Request & Receive Response";
                    frame.displayHtml += " <span class=\"fa fa-question-circle\" title=\"Time taken to send the request and receive the first part of the HTTP response, including headers\"></span>";

                    if (!string.IsNullOrEmpty(statusCode))
                    {
                        frame.displayHtml += $" <span class=\"{PathClass}\">{ WebUtility.HtmlEncode(statusCode) }</span>";
                    }

                    break;
                // MVC execution stores the route as the key: area Admin, controller Users and
                // action Edit give "Admin.Users.Edit". The display text is untouched, so the key
                // step after this switch appends the route.
                case "System.Web.Mvc.ControllerBase.Execute":
                    string area = frame.GetProp("area");
                    string action = frame.GetProp("action");
                    string controller = frame.GetProp("controller");
                    var routeDesc = CombineRoute(area, controller, action);
                    if (!string.IsNullOrWhiteSpace(routeDesc))
                    {
                        frame.props["key"] = routeDesc;
                    }
                    break;
                // These request frames are tagged with the "elastic" detailtype, which drives the
                // web-external handling after the switch. filterOutChildren forces the key to be
                // shown despite the new label.
                case "Elasticsearch.Net.Connection.Transport.DoRequest":
                    frame.displayHtml = "Elasticsearch DoRequest";
                    if (!"elastic".Equals(frame.GetProp("detailtype"), StringComparison.OrdinalIgnoreCase))
                    {
                        frame.props["detailtype"] = "elastic";
                    }
                    filterOutChildren = true;
                    break;
                case "Microsoft.ServiceBus.Common.Parallel.TaskHelpers.CreateTask":
                    frame.displayHtml = "Microsoft ServiceBus Called";
                    filterOutChildren = true;
                    break;
                case "Elasticsearch.Net.Connection.Transport.DoRequestAsync":
                    frame.displayHtml = "Elasticsearch DoRequestAsync";
                    if (!"elastic".Equals(frame.GetProp("detailtype"), StringComparison.OrdinalIgnoreCase))
                    {
                        frame.props["detailtype"] = "elastic";
                    }
                    filterOutChildren = true;
                    break;
                // When the feature is off, debug output is blanked; the empty call and displayHtml
                // let the parent's final RemoveAll drop the frame. When it is on, JSON embedded in
                // the message is split off into logData and the remaining text becomes logMsg, on
                // both newprops and the raw props that the log step below reads.
                case "System.Diagnostics.Debug.Write":
                case "System.Diagnostics.Debug.WriteLine":
                    //deal with log messages captured in the framework
                    if (!Features.DebugStatements)
                    {
                        frame.displayHtml = "";
                        frame.ChangeCall("");
                        frame.props["logMsg"] = "";
                    }
                    else
                    {
                        string tmpMsg;
                        string tmpData;
                        if (TryExtractLogData(frame.GetProp("logMsg"), out tmpMsg, out tmpData))
                        {
                            newprops["logData"] = tmpData;
                            frame.props["logData"] = tmpData;
                            newprops["logMsg"] = tmpMsg;
                            frame.props["logMsg"] = tmpMsg;
                        }
                    }
                    break;
                // Trace output follows the same rules as debug output, under its own feature flag.
                case "System.Diagnostics.Trace.Write":
                case "System.Diagnostics.Trace.WriteLine":
                    //deal with log messages captured in the framework
                    if (!Features.TraceStatements)
                    {
                        frame.displayHtml = "";
                        frame.ChangeCall("");
                        frame.props["logMsg"] = "";
                    }
                    else
                    {
                        string tmpMsg;
                        string tmpData;
                        if (TryExtractLogData(frame.GetProp("logMsg"), out tmpMsg, out tmpData))
                        {
                            newprops["logData"] = tmpData;
                            frame.props["logData"] = tmpData;
                            newprops["logMsg"] = tmpMsg;
                            frame.props["logMsg"] = tmpMsg;
                        }
                    }
                    break;
            }

            // Either capitalisation of the tracked-function prop is accepted; the upper-case one
            // wins when both exist.
            var trackFunc = frame.GetProp("TRACK_FUNC") ?? frame.GetProp("track_func") ?? "";
            if (!string.IsNullOrWhiteSpace(trackFunc))
            {
                newprops["trackedFunc"] = trackFunc;
            }

            //add log statements
            string logMsg = frame.GetProp("logMsg");
            string logData = frame.GetProp("logData");
            if (logData == "null")
            {
                frame.props.Remove("logData");
                logData = null;
            }
            if (logMsg == "null")
            {
                logMsg = null;
            }
            if (!string.IsNullOrWhiteSpace(logMsg) || !string.IsNullOrWhiteSpace(logData))
            {
                frame.displayHtml = "Log";
                newprops["displayType"] = "log";
                newprops["logMsg"] = logMsg;

                // Debug and trace calls get a matching label and level. The log-id call is renamed
                // and also carries data, level and an isError flag that defaults to "0". Other
                // calls show "Log" with their short name.
                switch (frame.call)
                {
                    case "System.Diagnostics.Debug.Write":
                    case "System.Diagnostics.Debug.WriteLine":
                        frame.displayHtml = $"<span class=\"{PathClass}\">Debug</span>";
                        newprops["logLevel"] = "DEBUG";
                        frame.props["logLevel"] = "DEBUG";
                        break;
                    case "System.Diagnostics.Trace.Write":
                    case "System.Diagnostics.Trace.WriteLine":
                        frame.displayHtml = $"<span class=\"{PathClass}\">Trace</span>";
                        newprops["logLevel"] = "TRACE";
                        frame.props["logLevel"] = "TRACE";
                        break;
                    case "StackifyLib.Models.LogMsg.SetLogMsgID":
                        frame.ChangeCall("Logging captured via StackifyLib");
                        if (string.IsNullOrEmpty(logMsg))
                        {
                            frame.props["logMsg"] = "Upgrade to latest StackifyLib to see logs here";
                        }
                        frame.displayHtml = $"<span class=\"{PathClass}\">Logging via StackifyLib</span>";
                        newprops["logLevel"] = frame.GetProp("logLevel");
                        newprops["logData"] = logData;
                        newprops["isError"] = frame.GetProp("isError") ?? "0";
                        break;
                    default:
                        frame.displayHtml = "Log " + $"<span class=\"{PathClass}\">" + WebUtility.HtmlEncode(frame.shortcall) + "</span>";
                        break;
                }
                
                // The level prefixes the message: level "warn" and message "disk low" give "WARN
                // disk low". The raw prop takes precedence over the level just set in newprops.
                string logLevel = frame.GetProp("logLevel") ?? newprops.GetValue("logLevel");
                if (!string.IsNullOrEmpty(logLevel))
                {
                    newprops["logMsg"] = logLevel.ToUpper() + " " + newprops["logMsg"];
                }
            }

            //extract out sql data
            string sqlHash = frame.GetProp("sqlHash");
            if (!string.IsNullOrEmpty(sqlHash))
            {
                string sqlDisplay = frame.GetProp("sqlDisplay") ?? uiTrace.SqlStatements.FirstOrDefault(x => x.hash == sqlHash)?.display;

                if (sqlDisplay != null)
                {
                    #region SQL records check
                    string records = frame.GetProp("Records");
                    if (!string.IsNullOrEmpty(records))
                    {
                        sqlDisplay += ", Records: " + records;
                    }
                    #endregion

                    frame.displayHtml += $" <span class=\"{PathClass}\">" + WebUtility.HtmlEncode(sqlDisplay) + "</span>";

                    // These keys override any icon or display type chosen earlier.
                    newprops["displayType"] = "sql";
                    newprops["sqlHash"] = sqlHash;
                    newprops["detailKey"] = sqlHash;
                    newprops["firstOfType"] = "database";
                    newprops["iconStyle"] = "fa fa-database";

                    string formattedSql = frame.GetProp("formattedSql");
                    if (!string.IsNullOrEmpty(formattedSql))
                    {
                        newprops["formattedSql"] = formattedSql;
                    }
                }
            }

            // The key is appended only when displayHtml is still the default or filterOutChildren
            // is set. It is prefixed with the host when it does not already contain it, so host
            // "api.local" with key "GET /items" shows "api.local | GET /items".
            string frameKey = frame.GetProp("key");
            string urlHost = frame.GetProp("host");
            if (!string.IsNullOrWhiteSpace(frameKey) && ((frame.displayHtml == WebUtility.HtmlEncode(frame.shortcall)) | filterOutChildren))
            {
                string keyText = frameKey;
                if (!string.IsNullOrEmpty(urlHost) && !frameKey.Contains(urlHost))
                {
                    keyText = urlHost + " | " + frameKey;
                }
                frame.displayHtml += $" <span class=\"{PathClass}\">{ WebUtility.HtmlEncode(keyText) }</span>";
            }

            // The longer detailtype spelling is normalised to "elastic" so both spellings are
            // handled the same way.
            var detailType = frame.GetProp("detailtype");
            if (detailType == "elasticsearch")
            {
                detailType = "elastic";
            }
            var detailKey = frame.GetProp("detailkey");
            // For search and web-external frames, detailkey becomes GetUrlRoot of detailkey, or of
            // key when detailkey is missing. The url prop is used when present; otherwise the key
            // after its first space is used, so "GET /items" gives "/items". displayType becomes
            // web external only when the root is non-blank.
            if (detailType == "elastic" || detailType == "web external")
            {
                string newKey = GetUrlRoot(detailKey ?? frame.GetProp("key"));

                string url = frame.GetProp("url");
                if (string.IsNullOrWhiteSpace(url))
                {
                    url = frame.GetProp("key");

                    if (!string.IsNullOrWhiteSpace(url) && url.IndexOf(" ", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        var pos = url.IndexOf(" ", StringComparison.OrdinalIgnoreCase);
                        url = url.Substring(pos).Trim();
                    }
                }
                if (!string.IsNullOrWhiteSpace(url))
                {
                    newprops["url"] = url;
                }
                newprops["iconStyle"] = "glyphicon glyphicon-cloud-download";
                newprops["firstOfType"] = "webservice";
                newprops["detailtype"] = detailType;
                newprops["detailkey"] = newKey;
                if (!string.IsNullOrWhiteSpace(newKey))
                {
                    newprops["displayType"] = "web external";
                }
            }

            // An errorType replaces the label with "Caught" plus the type. An errorBody, or else
            // an isError of "1" with a logMsg, makes the frame an exception entry. These
            // assignments come last, so they override log, SQL and web display types.
            var errorBody = frame.GetProp("errorBody");
            var errType = frame.GetProp("errorType");
            if (!string.IsNullOrWhiteSpace(errType))
            {
                frame.displayHtml = "Caught " + $"<span class=\"{PathClass}\">" + WebUtility.HtmlEncode(errType) + "</span>";
            }
            if (!string.IsNullOrWhiteSpace(errorBody))
            {
                newprops["firstOfType"] = "exception";
                newprops["displayType"] = "exception";
                newprops["errorBody"] = errorBody;
            }
            else if ((frame.GetProp("isError") ?? "") == "1" && !string.IsNullOrEmpty(frame.GetProp("logMsg")))
            {
                newprops["displayType"] = "exception";
                newprops["firstOfType"] = "exception";
                newprops["errorBody"] = frame.GetProp("logMsg");
            }

            // Runs after all display changes and before props is replaced.
            frame.SetUIFields(uiTrace);

            //audit displayType from all getters
            if (string.IsNullOrWhiteSpace(newprops.GetValue("displayType")) && frame.GetProp("displayType") != newprops.GetValue("displayType"))
            {
                newprops["displayType"] = frame.GetProp("displayType");
            }

            // An empty newprops becomes null, so consumers must handle a frame with no props;
            // SetHotPathLevels does.
            frame.props = newprops.Count > 0 ? newprops : null;

            #region recurse and cleanup sub-frames
            // Children are processed after the parent, so the restructuring above, such as new
            // group frames or dropped children, decides which frames are visited.
            if (frame.stacks.Count > 0)
            {
                foreach (var f in frame.stacks)
                {
                    // Links each child to this frame before cleaning it.
                    f.parent = frame;

                    CleanupFrames(uiTrace, f as UIProfileTrace.UIFrame);

                    switch (frame.call)
                    {
                        case "System.Net.HttpWebRequest.ProcessResponse": // we have to skip this "continue" processing or it will inject timeline Elements between the start and end, overwriting the x position of the download stream
                        case "System.Net.HttpWebRequest.BeginGetResponse":
                        case "SM.HttpClientListener.StartRequest":
                            break;
                        default:
                            // Filler frames are added to each child's children, except under the
                            // three parent calls listed above. When any are added, the list is
                            // re-sorted by start time and then end time so the fillers sit in
                            // timeline order.
                            if (AddFillerFrames(uiTrace, f.stacks, f as UIProfileTrace.UIFrame) > 0)
                            {
                                f.stacks = f.stacks.OrderBy(x => x.reqBegin).ThenBy(x => x.reqEnd).ToList();
                            }
                            break;
                    }

                }
                //adjust some timings upwards if needed
                var maxReqEnd = frame.stacks.Max(x => x.reqEnd);
                if (maxReqEnd > frame.reqEnd)
                {
                    frame.reqEnd = maxReqEnd;
                    frame.SetUIFields(uiTrace);
                }

                // Removes children left with neither a label nor a call, such as debug or trace
                // frames blanked while their feature is off, if nothing later relabelled them.
                frame.stacks.RemoveAll(x => string.IsNullOrWhiteSpace((x as UIProfileTrace.UIFrame).displayHtml) && string.IsNullOrWhiteSpace(x.call));
            }
            #endregion
        }

        /// <summary>
        /// Tries pref val -> extract -> parse json to find start of json, then returns trimmed values for logData and message
        /// </summary>
        private bool TryExtractLogData(string val, out string logMessage, out string logData)
        {
            // Needs both a '{' and a '}'. Otherwise, including for null or blank input, the value
            // comes back as the message with empty data and false. A value holding only an array
            // such as "[1,2]" is therefore not parsed.
            if (string.IsNullOrWhiteSpace(val) || !val.Contains("{") || !val.Contains("}"))
            {
                logMessage = val;
                logData = string.Empty;
                return false;
            }
            val = val.Trim();
            // The candidate object span runs from the first '{' to the last '}'.
            int start = val.IndexOf("{", StringComparison.OrdinalIgnoreCase);
            int end = val.LastIndexOf("}", StringComparison.OrdinalIgnoreCase);

            int altStart = val.IndexOf("[", StringComparison.OrdinalIgnoreCase);
            int altEnd = val.LastIndexOf("]", StringComparison.OrdinalIgnoreCase);
            // An array is preferred when its brackets enclose the object span: "items [{"a":1}]"
            // yields data [{"a":1}] and message "items". If the array text fails to parse, the
            // object span is tried next.
            if (altStart > -1 && altStart < start && altEnd > end)
            {
                try
                {
                    var json = JToken.Parse(val.Substring(altStart, altEnd - altStart + 1));
                    logData = json.ToString(Formatting.None);

                    // Text before the JSON becomes the message, and the JSON is reserialised
                    // without indentation as the data.
                    logMessage = altStart > 0 ? val.Substring(0, altStart) : string.Empty;
                    if (altEnd < val.Length - 1)
                    {
                        // Trailing text after the JSON is kept with a " [...] " marker.
                        logMessage += " [...] " + val.Substring(altEnd + 1);
                    }
                    logMessage = logMessage.Trim();
                    return true;
                }
                catch { }
            }

            try
            {
                // If the last '}' comes before the first '{', as in "a } b {", Substring throws;
                // that and any parse error are caught, and the input comes back unchanged with
                // false. A successful example: "Saved {"id":5}" gives message "Saved" and data
                // {"id":5}.
                var json = JToken.Parse(val.Substring(start, end - start + 1));
                logData = json.ToString(Formatting.None);

                logMessage = start > 0 ? val.Substring(0, start) : string.Empty;
                if (end < val.Length - 1)
                {
                    logMessage += " [...] " + val.Substring(end + 1);
                }
                logMessage = logMessage.Trim();
                return true;
            }
            catch
            {
                logMessage = val;
                logData = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Pretty-prints a JSON response body that follows the exact, case-sensitive response
        /// marker, keeping the header part as is. Blank input returns null. The input comes back
        /// unchanged when there is no marker, when the body does not start and end with brackets or
        /// braces, or when parsing fails. Example: "HTTP/1.1 200 OK\r\nResponse:\r\n{"a":1}"
        /// returns the headers followed by the indented object.
        /// </summary>
        public string FormatResponse(string endHeaders)
        {
            if (string.IsNullOrWhiteSpace(endHeaders))
            {
                return null;
            }
            int indexOfResp = endHeaders.IndexOf(FindResponseString, StringComparison.Ordinal);
            if (indexOfResp > -1)
            {
                // end at the response line
                string rawEndData = endHeaders.Substring(indexOfResp + FindResponseString.Length);

                try
                {
                    if (rawEndData.StartsWith("[") || rawEndData.StartsWith("{"))
                    {
                        // Any trailing whitespace or newline after the closing bracket makes the
                        // EndsWith test fail, so such bodies stay unformatted.
                        if (rawEndData.EndsWith("]") || rawEndData.EndsWith("}"))
                        {
                            var parsed = JToken.Parse(rawEndData);
                            return endHeaders.Substring(0, indexOfResp + FindResponseString.Length) + parsed.ToString(Formatting.Indented);
                        }
                    }
                }
                catch (Exception) { }
            }

            return endHeaders;
        }

        /// <summary>
        /// Builds "method url" text: POST and /orders give "POST /orders". Without a method it
        /// returns just the url, or "" when that is also null. With a method but no url, the result
        /// ends with a space.
        /// </summary>
        private static string GetWebRequestCallDetail(UIProfileTrace.UIFrame frame)
        {
            string url = frame.GetProp("url");
            string method = frame.GetProp("httpMethod");
            if (!string.IsNullOrEmpty(method))
            {
                return method + " " + url;
            }
            return url ?? "";
        }

        /// <summary>
        /// Joins route segments with dots, skipping null or empty ones. (null, "Users", "Edit")
        /// gives "Users.Edit", and ("Admin", "Users", null) gives "Admin.Users." with a trailing
        /// dot. All empty gives "".
        /// </summary>
        public static string CombineRoute(string area, string controller, string action)
        {
            string result = "";
            if (!string.IsNullOrEmpty(area))
            {
                result = area + ".";
            }
            if (!string.IsNullOrEmpty(controller))
            {
                result = result + controller + ".";
            }
            if (!string.IsNullOrEmpty(action))
            {
                result += action;
            }
            return result;
        }

        /// <summary>
        /// Tags a frame with a pathlevel prop based on its duration. Frames under 2 ms and the
        /// listed wrapper calls get "hide"; otherwise over 200 ms is "hot", over 50 ms is "warm",
        /// and anything else gets no prop. Examples: 120 ms gives warm, exactly 200 ms gives warm,
        /// and 1.5 ms gives hide.
        /// </summary>
        public override void SetHotPathLevels(UIProfileTrace uiTrace, UIProfileTrace.UIFrame frame)
        {
            string pathlevel = null;

            // A missing begin or end counts as 0 ms, which is below 2 and hides the frame.
            decimal timingMillis = 0;
            if (frame.reqEnd != null && frame.reqBegin != null)
            {
                timingMillis = (decimal)(frame.reqEnd - frame.reqBegin);
            }

            if(timingMillis < 2)
            {
                pathlevel = "hide";
            }

            // hide ones that aren't too insightful
            switch (frame.call)
            {
                // Marker, handler and framework dispatch frames in this list are hidden regardless
                // of duration, which also keeps them from being tagged hot or warm.
                case "HTTP Modules Begin":
                case "Middleware Begin":
                case "Primary Handler":
                case "HTTP Modules End":
                case "Middleware End":
                case "Browser Rendering":
                case "NUnit Test":
                case "System.Web.Mvc.MvcHandler.BeginProcessRequest":
                case "System.Web.Mvc.ControllerBase.Execute":
                case "System.Web.Mvc.Controller.ExecuteCore":
                case "System.Web.Http.Controllers.ActionFilterResult.ExecuteAsync":
                case "System.Web.Http.Controllers.ReflectedHttpActionDescriptor.ExecuteAsync":
                case "System.Web.Http.ApiController.ExecuteAsync":
                case "System.Web.Http.WebHost.HttpControllerHandler.BeginProcessRequest":
                case "System.Web.Http.WebHost.HttpControllerHandler.System.Web.IHttpAsyncHandler.BeginProcessRequest":
                case "System.Web.Http.WebHost.HttpControllerHandler.ProcessRequestAsync":
                case "System.Web.Http.WebHost.HttpControllerHandler.ProcessRequestAsyncCore":
                case "System.Web.UI.Page.ProcessRequestMain":
                case "System.ServiceModel.Dispatcher.SyncMethodInvoker.Invoke":
                case "System.ServiceModel.Activation.HostedHttpRequestAsyncResult.BeginRequest":
                case "System.ServiceModel.Dispatcher.ChannelHandler.HandleRequest":
                case "System.ServiceModel.Dispatcher.DispatchOperationRuntime.InvokeBegin":
                case "Microsoft.Owin.Extensions.UseHandlerMiddleware.Invoke":
                case "Nancy.Routing.DefaultRouteInvoker.Invoke":
                case "ServiceStack.Host.ServiceRunner`1.Execute":
                case "System.Web.WebPages.WebPageHttpHandler.ProcessRequest":
                case "System.Web.Mvc.Async.AsyncControllerActionInvoker.BeginInvokeAction":
                case "System.Web.Mvc.ControllerActionInvoker.InvokeAuthorizationFilters":
                case "System.Web.Mvc.ControllerActionInvoker.InvokeActionMethod":
                case "StackifyLib.ProfileTracer.ExecInternal":
                case "StackifyLib.ProfileTracer.ExecInternal2":
                case "StackifyLib.ProfileTracer.ExecInternalOperation":
                    pathlevel = "hide";
                    break;
            }

            if (string.IsNullOrEmpty(pathlevel))
            {
                if (timingMillis > 200)
                {
                    pathlevel = "hot";
                }
                else if (timingMillis > 50)
                {
                    pathlevel = "warm";
                }
            }

            if (!string.IsNullOrEmpty(pathlevel))
            {
                // props may be null after CleanupFrames replaced an empty newprops, so it is
                // created on demand. When no level applies, props is left untouched.
                if (frame.props == null)
                {
                    frame.props = new Dictionary<string, string>();
                }
                frame.props["pathlevel"] = pathlevel;
            }
        }

    }
}
