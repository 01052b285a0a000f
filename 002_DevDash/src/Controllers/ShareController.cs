/*
 * Web API endpoints that move profiled request traces in and out of the dashboard. A cached trace,
 * looked up by id in ProfileCache, can be saved through a share provider chosen by source id or
 * downloaded as a JSON .trace attachment. Traces can also be imported from an uploaded file or
 * from a remote URL, and shared traces can be rendered or listed. Uploads are first streamed into
 * an UploadCache folder, and recognized traces are then moved into the OnlineShare cache directory
 * under a free, length-limited name from GenerateFileName. URL imports are run through
 * share-service resolvers, a custom redirect header and HTML meta refresh before the result is
 * deserialized, while uploaded log files are handed to a background replay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using CLRProfiler;
using DevDash.Models;
using DevDash.PelleVik;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Profiler.Models;
using Profiler.UIConverters;
using PrileRix.Core;

namespace DevDash.Controllers
{
    public class ShareController : _ApiController
    {
        [HttpPost]
        [Route("~/share/{sourceid}/{id}", Order = 500)]
        [NotDemoAuthorize]
        [PremiumAuthorize]
        public HttpResponseMessage Save(string sourceid, string id)
        {
            // Both the request profile and the JS trace are keyed by the same id, but only a
            // missing request profile ends the call with 404. The JS trace is passed on to the
            // provider without a null check.
            var reqProfile = ProfileCache.GetProfileRequestFromCache(id);

            if (reqProfile == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound) { ReasonPhrase = "Unable to find the trace to save." };
            }

            var jsProfile = ProfileCache.GetJSTraceFromCache(id);
            // The whole posted form goes to provider.Save, so any provider-specific options come
            // from the form fields.
            var form = Request.ReadAsFormData();
            var baseFileName = reqProfile.GenerateName();
            // An unknown sourceid gives a null provider and a 404.
            var provider = ShareProviderFactory.GetProvider(sourceid);
            if (provider == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound) { ReasonPhrase = "Unable to find the provider." };
            }

            try
            {
                // The string the provider returns becomes the plain-text body the client receives
                // as the share link.
                var shareUrl = provider.Save(reqProfile, jsProfile, baseFileName, form);
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(shareUrl, Encoding.UTF8, "text/plain")
                };
            }
            catch (Exception ex)
            {
                // On any exception the body is an HTML page built from the exception message and
                // stack trace, encoded with Encoding.Unicode rather than the UTF-8 used for the
                // success body.
                return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(
                        $"<html><heade><title>{ex.Message}</title><body><h4>{ex.Message}</h4><pre>{ex.StackTrace}</pre></body></html>",
                        Encoding.Unicode, "text/html")
                };
            }
        }

        [Route("~/download/{id}")]
        [HttpPost]
        [PremiumAuthorize]
        public HttpResponseMessage Download(string id)
        {
            var reqProfile = ProfileCache.GetProfileRequestFromCache(id);

            if (reqProfile == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    ReasonPhrase = "Unable to find the trace to download."
                };
            }

            var jsProfile = ProfileCache.GetJSTraceFromCache(id);

            // The attachment is the serialized SavedTrace that combines the request and JS traces.
            // Its name is SavedTraceCache.GenerateId plus .trace, the same id scheme
            // HandleUploadFile applies when such a file is uploaded again.
            var trace = reqProfile.CreateSavedTrace(jsProfile);
            var fileName = SavedTraceCache.GenerateId(trace);

            var result = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(JsonConvert.SerializeObject(trace), Encoding.UTF8, "application/json")
            };
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = $"{fileName}.trace"
            };

            return result;
        }

        [HttpPost]
        [Route("~/share/uploadFile")]
        [PremiumAuthorize]
        public HttpResponseMessage UploadFile()
        {
            // Only multipart bodies are accepted; anything else gets 403.
            if (!Request.Content.IsMimeMultipartContent())
            {
                return new HttpResponseMessage(HttpStatusCode.Forbidden) { ReasonPhrase = "No files were posted" };
            }

            try
            {
                var root = $@"{DataManager.GetBaseDirectory()}UploadCache\";
                EnsurePath(new DirectoryInfo(root));
                var provider = new MultipartFormDataStreamProvider(root);
                // The multipart read is continued and then blocked on with Wait. If the
                // continuation throws, for example when First finds no file parts, the exception
                // surfaces wrapped in an AggregateException, is logged and becomes a 500.
                var task = Request.Content.ReadAsMultipartAsync(provider).ContinueWith(o =>
                {
                    var fileData = provider.FileData.First();
                    var fileInfo =
                        new FileInfo(
                            fileData
                                .LocalFileName); // Create FileInfo object to get file extension and save with correct extension
                    // The client-supplied file name is used only to check for a .log extension
                    // when parsing fails; the content stays in the provider's generated local
                    // file.
                    var fileName =
                        fileData.Headers.ContentDisposition.FileName.CleanNameForFileSystem();

                    return HandleUploadFile(fileInfo, fileName);
                });

                task.Wait();
                return task.Result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Classifies the upload by its first line: a line starting with "{" is treated as JSON and
        /// read as a SavedTrace, and any other first line marks a log file. An empty file gives a
        /// null line and so also counts as a log. If reading or deserializing throws, the file
        /// counts as a log only when the original name ends in .log, compared case-insensitively.
        /// JSON that yields no Trace falls through to 406.
        /// </summary>
        private HttpResponseMessage HandleUploadFile(FileInfo file, string filename)
        {
            var isTrace = false;
            var isLogFile = false;
            var isJava = false;

            var id = string.Empty;

            try
            {
                var serializer = new JsonSerializer();
                using (var reader = file.OpenText())
                {
                    if (reader.ReadLine()?.StartsWith("{") == true)
                    {
                        // The reader is set back to position 0 because ReadLine already consumed
                        // the first line, which the serializer needs to see.
                        reader.SetPosition(0);
                        var trace = (SavedTrace)serializer.Deserialize(reader, typeof(SavedTrace));
                        if (trace?.Trace != null)
                        {
                            isTrace = true;
                            id = SavedTraceCache.GenerateId(trace);
                        }
                    }
                    else
                    {
                        isLogFile = true;
                    }
                }
            }
            catch
            {
                if (Path.GetExtension(filename)?.Equals(".log", StringComparison.OrdinalIgnoreCase) == true)
                {
                    isLogFile = true;
                }
            }

            if (isTrace)
            {
                // Probes id.trace, then id(1).trace, and so on up to id(50).trace until a path is
                // free. For example, if abc.trace and abc(1).trace exist, the file goes to
                // abc(2).trace. If the 50th candidate also exists, a success=false JSON with
                // status 200 tells the user to clear the cache directory.
                var maxAttempts = 50;
                var attempt = 0;
                var destination = GenerateFileName(id, attempt);
                var newFile = new FileInfo(destination);
                while (newFile.Exists && attempt < maxAttempts)
                {
                    attempt++;
                    destination = GenerateFileName(id, attempt);
                    newFile = new FileInfo(destination);
                }

                if (newFile.Exists && attempt == maxAttempts)
                {
                    return new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content = new StringContent(
                            JsonConvert.SerializeObject(new
                            {
                                success = false,
                                message =
                                    $"Unable to upload trace. Please clear your cache <a href=\"file:{OnlineShare.GetCacheDirectory()}\">'{
                                        OnlineShare.GetCacheDirectory()}'</a>"
                            }), Encoding.UTF8, "application/json")
                    };
                }

                // Move uploaded file to online share cache
                EnsurePath(newFile.Directory);
                // The temp file is moved out of UploadCache. The returned url uses the final file
                // name without its extension, so any suffix such as (2) becomes part of the share
                // id.
                File.Move(file.FullName, destination);

                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(
                        JsonConvert.SerializeObject(new { success = true, url = $"/share/Online/{Path.GetFileNameWithoutExtension(destination)}" }), Encoding.UTF8,
                        "application/json")
                };
            }

            if (isLogFile)
            {
                try
                {
                    // Replay runs on a background task that gets the file path as its state, so
                    // the response reports success at once. A replay failure only shows up later
                    // as an error toast and never in this response.
                    Task.Factory.StartNew(i => DashController.ReplayFile(i.ToString(), isJava), file.FullName)
                        .ContinueWith(t =>
                        {
                            if (t.Exception != null)
                            {
                                DataManager.SendToastMessage("An error occurred while replaying requests",
                                    ToastLevel.Error);
                            }
                        });

                    return new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content = new StringContent(
                            JsonConvert.SerializeObject(new
                            {
                                success = true,
                                message = "Starting replay of requests"
                            }), Encoding.UTF8, "application/json")
                    };
                }
                catch
                {
                    // ignored
                }
            }

            // Reached by files that did not parse and are not named .log, by JSON without a Trace,
            // or when starting the replay throws.
            return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { ReasonPhrase = "Unrecognized File Format" };
        }

        /// <summary>
        /// Recursively creates missing ancestors first, root-most first, then the directory itself;
        /// an existing directory stops the recursion.
        /// </summary>
        private void EnsurePath(DirectoryInfo directory)
        {
            if (directory.Exists)
            {
                return;
            }

            EnsurePath(directory.Parent);
            directory.Create();
        }

        /// <summary>
        /// Builds a full path in the OnlineShare cache directory, budgeting maxLength (248 by
        /// default) against the directory's length. If fewer than 25 characters remain, the name
        /// collapses to just the version number. For example, a 230-character directory leaves 18,
        /// so version 3 gives "3.trace". If the name is merely too long, it becomes "~" plus
        /// name.Right(availableLength - 2).
        /// </summary>
        public string GenerateFileName(string fileName, int version, int maxLength = 248)
        {
            var name = version > 0 ? $"{fileName}({version}).trace" : $"{fileName}.trace";
            var dir = OnlineShare.GetCacheDirectory();
            var availableLength = maxLength - dir.Length;
            if (availableLength < 25)
            {
                name = $"{version}.trace";
            }
            else if (availableLength < name.Length)
            {
                name = $"~{name.Right(availableLength - 2)}";
            }

            return Path.Combine(dir, name);
        }

        /// <summary>
        /// ResolveUrl tries these resolvers in this order, and the first non-blank result wins.
        /// </summary>
        private static readonly List<IUrlResolver> UrlResolvers = new List<IUrlResolver>
        {
            new DropBoxResolver(),
            new GoogleDriveResolver(),
            new OneDriveResolver()
        };

        [Route("~/share/uploadUrl")]
        [HttpPost]
        [PremiumAuthorize]
        public HttpResponseMessage UploadUrl(string url = null)
        {
            // A blank url parameter falls back to the "url" form field.
            if (string.IsNullOrWhiteSpace(url))
            {
                var form = Request.ReadAsFormData();
                if (form.ContainsKey("url"))
                {
                    url = form["url"] ?? url;
                }
            }

            SavedTrace remoteTrace;
            try
            {
                // The async fetch is blocked on synchronously. Any exception, including running
                // past the lookup limit, becomes a 404 that names the url.
                remoteTrace = GetFromUrl<SavedTrace>(url).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Error(url, ex);
                return new HttpResponseMessage(HttpStatusCode.NotFound) { ReasonPhrase = $"Trace not found at {url}" };
            }

            // The cache file is named "<author>-<trace name>", cleaned for the file system, with
            // "anonymous" when the author is blank. An existing file with that name is deleted and
            // replaced, whereas uploads get numbered copies.
            var author = string.IsNullOrWhiteSpace(remoteTrace.Author) ? "anonymous" : remoteTrace.Author;
            var traceId = ExtensionMethod.CleanNameForFileSystem($"{author}-{remoteTrace.Trace.GenerateName()}");
            var fileInfo = new FileInfo(Path.Combine(OnlineShare.GetCacheDirectory(), $"{traceId}.trace"));
            if (fileInfo.Exists)
            {
                fileInfo.Delete();
            }

            var serializer = new JsonSerializer();
            using (var writer = fileInfo.CreateText())
            {
                serializer.Serialize(writer, remoteTrace, typeof(SavedTrace));
            }

            // The body has the same success/url shape that UploadFile returns for traces, so the
            // client can open /share/Online/{id} either way.
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("{\"success\":true,\"url\":\"/share/Online/[ID]\"}".Replace("[ID]", traceId),
                    Encoding.UTF8, "application/json")
            };
        }

        /// <summary>
        /// Loops while the url differs from the one last fetched, so an iteration continues only if
        /// it changed the url through the download header, a meta refresh or the http-to-https
        /// retry. Header and meta redirects count toward a limit of 10. The https retry does not
        /// count. A response that changes nothing ends the loop and reaches the throw at the end.
        /// </summary>
        private static async Task<T> GetFromUrl<T>(string url)
            where T : class
        {
            var testingHttp = false;
            var lastUrl = string.Empty;
            // A url without a scheme is tried as http first, and testingHttp allows exactly one
            // retry as https after the first failure of any kind.
            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            {
                testingHttp = true;
                url = $"http://{url}";
            }

            var count = 0;
            while (count < 10 && !lastUrl.Equals(url, StringComparison.OrdinalIgnoreCase))
            {
                HttpResponseMessage response;
                try
                {
                    // Resolution runs on every pass, so redirect targets that point at a share
                    // service are rewritten too. A malformed url makes UriBuilder throw, which the
                    // catches below handle like a failed request.
                    url = ResolveUrl(url);
                    lastUrl = url;
                    using (var client = new HttpClient())
                        response = await client.GetAsync(url);

                    // A non-success status throws here and takes the same retry-or-rethrow path as
                    // a network error.
                    response.EnsureSuccessStatusCode();
                }
                catch (AggregateException exAggregate)
                {
                    if (!testingHttp)
                    {
                        throw exAggregate.InnerExceptions.First();
                    }

                    testingHttp = false;
                    url = url.Replace("http://", "https://");
                    continue;
                }
                catch (Exception)
                {
                    if (!testingHttp)
                    {
                        throw;
                    }

                    testingHttp = false;
                    url = url.Replace("http://", "https://");
                    continue;
                }

                // A "prefix.trace.download" header names the next URL to fetch; its first value
                // replaces url and counts as a hop.
                if (response.Headers.Contains("prefix.trace.download"))
                {
                    url = response.Headers.GetValues("prefix.trace.download").First();
                    count++;
                    continue;
                }

                // JSON and octet-stream bodies are deserialized directly as T. HTML is searched
                // for a meta refresh. Any other type leaves url unchanged, so the loop condition
                // stops and the method throws.
                var contentType = response.Content.Headers.ContentType.MediaType;
                switch (contentType)
                {
                    case "application/json":
                    case "application/octet-stream":
                        var serializer = new JsonSerializer();
                        using (var streamReader = new StreamReader(await response.Content.ReadAsStreamAsync()))
                        using (var reader = new JsonTextReader(streamReader))
                            return serializer.Deserialize<T>(reader);
                    case "text/html":
                        break;
                    default:
                        continue;
                }

                var document = new HtmlDocument();
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    document.Load(stream);
                }

                var meta = document.DocumentNode.Descendants("meta").FirstOrDefault(node =>
                    node.Attributes.Contains("http-equiv") && node.Attributes["http-equiv"].Value == "refresh" &&
                    node.Attributes.Contains("content"));

                var refreshIndex = meta?.Attributes["content"]?.Value?.IndexOf("url=", StringComparison.OrdinalIgnoreCase);
                var refresh = refreshIndex.HasValue ? refreshIndex.GetValueOrDefault() : -1;
                if (meta != null && refresh > -1)
                {
                    var testUrl = meta.Attributes["content"]?.Value?.Substring(refresh + 4) ?? "";
                    testUrl = WebUtility.HtmlDecode(testUrl);
                    if (Uri.IsWellFormedUriString(testUrl, UriKind.RelativeOrAbsolute))
                    {
                        url = testUrl;
                        count++;
                    }
                }
            }

            // Reached after 10 counted hops or once an iteration leaves the url unchanged.
            throw new Exception("Exceeded lookup limit while trying to find remote trace");
        }

        /// <summary>
        /// Each resolver gets its own UriBuilder built from the original url, and the url is
        /// returned as given if every resolver yields a blank result.
        /// </summary>
        private static string ResolveUrl(string url)
        {
            foreach (var resolver in UrlResolvers)
            {
                var uri = new UriBuilder(url);
                var newUrl = resolver.Resolve(uri);
                if (!string.IsNullOrWhiteSpace(newUrl))
                {
                    return newUrl;
                }
            }

            return url;
        }

        /// <summary>
        /// Returns null when the provider is unknown or the trace is not found. Otherwise the trace
        /// goes through its converter, configured with the dashboard's debug and trace log
        /// settings. A missing setAppName shows as "Not set", and host and env fall back to the
        /// saved trace's Machine and Author.
        /// </summary>
        [HttpGet]
        [Route("~/share/model/{sourceid}/{*name}")]
        public UiProfileTraceViewModel Get(string sourceid, string name)
        {
            var provider = ShareProviderFactory.GetProvider(sourceid);
            var savedTrace = provider?.Get(name);
            if (savedTrace == null)
            {
                return null;
            }

            var processor = savedTrace.Trace.GetConverter();
            processor.PathClass = "text-info";
            processor.ShowDebugStatements = SettingsManager.DashSettings.DebugLogs;
            processor.ShowTraceStatements = SettingsManager.DashSettings.TraceLogs;
            processor.IsPrefix = true;
            if (string.IsNullOrEmpty(savedTrace.Trace.GetProp("setAppName")))
            {
                savedTrace.Trace.appName = "Not set";
            }

            var trace = processor.Process(savedTrace.Trace, savedTrace.JS);
            trace.AddLinksToOtherRequests();
            trace.props["isSavedTrace"] = "true";
            trace.host = trace.host ?? savedTrace.Machine;
            trace.env = trace.env ?? savedTrace.Author;

            var licenseType = AccountManager.GetAccountInfo().GetLicenseType();

            return new UiProfileTraceViewModel {LicenseType = licenseType, Trace = trace};
        }

        /// <summary>
        /// Serves the static trace page with tokens, whose modelPath points at the Get route above
        /// for the page's data. A missing trace serves the missingtrace page with the same tokens.
        /// </summary>
        [HttpGet]
        [Route("~/share/{sourceid}/{*name}")]
        public HttpResponseMessage ViewTrace(string sourceid, string name)
        {
            var provider = ShareProviderFactory.GetProvider(sourceid);
            var savedTrace = provider?.Get(name);
            var licenseType = AccountManager.GetAccountInfo().GetLicenseType();
            var tokens = new TraceTokens
            {
                pageTitle = "Stackify Prefix Trace",
                title = "Shared Trace",
                subtitle = "Shared Trace Details",
                modelPath = $"/share/model/{sourceid}/{name}",
                id = name,
                licenseType = (int) licenseType
            };

            return savedTrace != null
                ? StaticController.GetFile("pages\\trace.html", tokens)
                : StaticController.GetFile("pages\\missingtrace.html", tokens);
        }

        /// <summary>
        /// Always answers 200 once a provider is found. The summaries are pushed one at a time to
        /// the SignalR client named by connId from a background task, and nothing is pushed when
        /// SignalR is not connected.
        /// </summary>
        [HttpPost]
        [Route("~/share/{sourceid}", Order = 998)]
        public HttpResponseMessage ViewSavedTraces(string sourceid)
        {
            string connId = null;
            string filter = null;
            var data = Request.ReadAsFormData();
            if (data.ContainsKey("connId"))
            {
                connId = data["connId"] ?? connId;
            }

            if (data.ContainsKey("Filter"))
            {
                filter = data["Filter"] ?? filter;
            }

            var provider = ShareProviderFactory.GetProvider(sourceid);
            if (provider == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound)
                    { ReasonPhrase = "Unable to find the provider." };
            }

            if (PrefixEventManager.IsSignalRConnected())
            {
                Task.Factory.StartNew(state =>
                {
                    var parms = state as ViewTracesTaskParms;
                    var client = PrefixEventManager.SignalR_Client(parms?.ConnId);
                    foreach (var summary in provider.Traces(parms?.Filter))
                    {
                        client.savedTrace(summary);
                    }
                }, new ViewTracesTaskParms {ConnId = connId, Filter = filter});
            }

            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        /// <summary>
        /// State object handed to StartNew, carrying the connection id and filter into the
        /// background task.
        /// </summary>
        private class ViewTracesTaskParms
        {
            public string ConnId { get; set; }
            public string Filter { get; set; }
        }
    }
}
