/*
 * Serves the dashboard's Web API endpoints. Trace and dashboard pages are built by passing token
 * objects to StaticController.GetFile, and the page chosen depends on whether the trace id is
 * still in ProfileCache. TraceModel turns a cached request and its optional JS trace into a view
 * model through a converter configured from settings and authorization. The settings endpoints
 * read from SettingsManager.DashSettings, write changes to an ini file, then refresh and re-read
 * them. ReplayFile pauses global log processing, empties the in-memory caches, reprocesses one
 * profile file and uploads the resulting requests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading.Tasks;
using System.Web.Http;
using CLRProfiler;
using CLRProfiler.Models;
using CLRProfiler.Models.ProfileDataSource;
using DevDash.Models;
using Profiler.Models;
using Profiler.UIConverters;
using StackifyLib;

namespace DevDash.Controllers
{ 

	public class DashController : _ApiController
	{

		[HttpGet]
		[Route("ping")]
		public HttpResponseMessage GetPing()
		{
			return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("Pong :-)") };
		}

		[HttpPost]
		[Route("event/{type}")]
		public HttpResponseMessage UserEvent([FromUri] string type, UserEventData data)
		{
			// The match ignores case, and a missing body sends a null connection id.
			if ("windowlostfocus".Equals(type, StringComparison.OrdinalIgnoreCase))
			{
				MarketingManager.SendPopup(data?.connectionid);
			}
			return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("Acknowledged") };
		}
		
		[HttpGet]
		[Route("trace/{id}")]
		public HttpResponseMessage ViewTrace(string id)
		{
			// The trace page or the missing-trace page is chosen by whether this id is still
			// cached. Both get the same tokens, and modelPath points at the TraceModel route
			// below.
			var request = ProfileCache.GetProfileRequestFromCache(id);
			var licenseType = AccountManager.GetAccountInfo().GetLicenseType();

			var tokens = new TraceTokens
			{
				pageTitle = "Stackify Prefix Trace",
				title = "Trace",
				subtitle = "Trace Details",
				modelPath = $"/trace/model/{id}",
				id = id,
				licenseType = (int)licenseType
			};

			if (request != null)
			{
				return StaticController.GetFile("pages\\trace.html", tokens);
			}

			return StaticController.GetFile("pages\\missingtrace.html", tokens);
		}

		[HttpGet, HttpPost]
		[Route("norequests")]
		public HttpResponseMessage NoRequests()
		{
			var licenseType = AccountManager.GetAccountInfo().GetLicenseType();
			var tokens = new TraceTokens
			{
				licenseType = (int)licenseType
			};
			return StaticController.GetFile("pages\\norequests.html", tokens);
		}
			
		/// <summary>
		/// This action answers the site root as well as "dash". Order 9999 makes the root route the
		/// last one tried.
		/// </summary>
		[HttpGet]
		[Route("~/", Name = "default", Order = 9999)]
		[Route("dash")]
		public HttpResponseMessage Index()
		{
			var tokens = new DashboardTokens();

			return StaticController.GetFile("pages\\index.html", tokens);
		}
			
		[HttpGet]
		[Route("trace/list")]
		public List<RequestSummary> Traces()
		{
			return DataManager.List();
		}

		[HttpGet]
		[Route("trace/model/{id}")]
		public UiProfileTraceViewModel TraceModel(string id)
		{
			var accountInfo = AccountManager.GetAccountInfo();
			LicenseType licenseType = accountInfo.GetLicenseType();

			// A request that is no longer cached returns null rather than an error.
			var request = ProfileCache.GetProfileRequestFromCache(id);
			if (request == null)
			{
				return null;
			}
			// The JS trace may be absent; it is passed to the converter as it is.
			var trace = ProfileCache.GetJSTraceFromCache(id);
			var converter = request.GetConverter();

			// The feature flags must be set before Process, which reads them.
			converter.PathClass = "text-info";
			converter.Features.DebugStatements = SettingsManager.DashSettings.DebugLogs;
			converter.Features.TraceStatements = SettingsManager.DashSettings.TraceLogs;
			converter.Features.Suggestions = AuthorizationProvider.IsAuthorized(ResourceType.Suggestions);
			converter.Features.CustomCode = AuthorizationProvider.IsPremium();
			converter.IsPrefix = true;
			converter.IsPremium = AuthorizationProvider.IsPremium();

			// The test is on the "setAppName" property, and when that is empty the shown appName
			// is replaced with "Not set".
			if (string.IsNullOrEmpty(request.GetProp("setAppName")))
			{
				request.appName = "Not set";
			}

			var finalTrace = converter.Process(request, trace);
			finalTrace.AddLinksToOtherRequests();

			// An empty list stands in for null, so callers can always iterate SqlStatements.
			if (finalTrace.SqlStatements == null)
			{
				finalTrace.SqlStatements = new List<SqlStatement>();
			}

			var model = new UiProfileTraceViewModel()
			{
				LicenseType = licenseType,
				Trace = finalTrace
			};

			return model;
		}
			
		[HttpGet]
		[Route("settings")]
		public DashSettingsModel Settings()
		{
			var settings = SettingsManager.DashSettings;

			var settingsModel = new DashSettingsModel
			{
				CacheSize = settings.CacheSize,
				DebugLogs = settings.DebugLogs,
				MaxCacheAgeMins = settings.MaxCacheAgeMins,
				Port = settings.Port,
				RawUrls = settings.RawUrls,
				TraceLogs = settings.TraceLogs,
                ShowSuggestions = settings.ShowSuggestions
            };
			return settingsModel;
		}

		/// <summary>
		/// Change to the settings for the dash. Not all can be changed
		/// </summary>
		/// <param name="settings">New app settings to save.</param>
		/// <returns>The final settings used</returns>
		[HttpPost]
		[Route("settings")]
		public DashSettingsModel Settings(DashSettingsModel settings)
		{
			// In demo mode, or when account info is null (treated as not demo), the posted values
			// are ignored and the current settings are returned.
			if (AccountManager.GetAccountInfo()?.DemoMode ?? false) {
				return Settings();
			}
			var prevSettings = SettingsManager.DashSettings;
			var config = new PrileRix.Core.IniParser("stackify.ini");
			bool requiresRestart = false;

			// A port of 0 or below keeps the previous port. A new port is only written to the file
			// and not to DashSettings, so it needs a service restart.
			if (settings.Port > 0)
			{
				if (SettingsManager.DashSettings.Port != settings.Port)
				{
					requiresRestart = true;
					config.AddSetting("Settings", "Port", settings.Port.ToString());
				}
			}
			else
			{
				settings.Port = prevSettings.Port;
			}


			// These three are written to the file on every call but are not assigned on
			// DashSettings here.
			config.AddSetting("Settings", "CaptureDebug", settings.DebugLogs.ToString());
			config.AddSetting("Settings", "CaptureTrace", settings.TraceLogs.ToString());
			config.AddSetting("Settings", "RawUrls", settings.RawUrls.ToString());


			// Only 100 to 1000 inclusive is accepted. For example, 500 is stored as a short, while
			// 50 or 2000 falls back to the previous size.
			if (settings.CacheSize >= 100 && settings.CacheSize <= 1000)
			{
				SettingsManager.DashSettings.CacheSize = (short)settings.CacheSize;
				config.AddSetting("Settings", "MaxRequestCount", settings.CacheSize.ToString());
			}
			else
			{
				settings.CacheSize = prevSettings.CacheSize;
			}
            // ShowSuggestions is saved only when it differs from the current value.
            if(settings.ShowSuggestions != SettingsManager.DashSettings.ShowSuggestions)
            {
                SettingsManager.DashSettings.ShowSuggestions = settings.ShowSuggestions;
                config.AddSetting("Settings", "ShowSuggestions", settings.ShowSuggestions.ToString());
            }
            

            // Saving comes before RefreshSettings so that the returned Settings() shows the
            // refreshed values rather than the posted object.
            config.SaveSettings();

			if (requiresRestart)
			{
				DataManager.SendToastMessage("Restart the Stackify Prefix Windows Service to finish changing the port", ToastLevel.Warning);
			}

			SettingsManager.RefreshSettings();
			return Settings();
		}

		[HttpPost]
		[Route("settings/restartiis")]
		public bool RestartIisPost()
		{
			return PrefixEventManager.RestartIIS();
		}

		[HttpPost]
		[Route("settings/profiler/{enabled}")]
		public bool Profiler(bool enabled)
		{
			// Demo mode blocks the change, shows a warning toast and returns false. Otherwise the
			// call returns true.
			if (AccountManager.GetAccountInfo()?.DemoMode ?? false) {
				DataManager.SendToastMessage("Demo mode does not allow the Profiler to be changed", ToastLevel.Warning);
				return false;
			}
			if (enabled)
			{
				PrefixEventManager.EnableDotNetProfiler();
				// The client is dynamic and may be null; hideWelcome is called only when one is
				// returned.
				dynamic response = PrefixEventManager.SignalR_Client(null);
				if (response != null)
				{
					response.hideWelcome();
				}
			}
			else
			{
				PrefixEventManager.DisableDotNetProfiler(true);
				DataManager.SendToastMessage("Profiler has been disabled", ToastLevel.Warning);
			}
			return true;
		}

		/// <summary>
		/// Upload JS browser data after the page has loaded.
		/// </summary>
		/// <param name="data"></param>
		[HttpPost]
		[Route("jstrace")]
		public void JsTrace(JSPerformanceTrace data)
		{
			ProfileCache.SaveToDisk(data);
		}

		/// <summary>
		/// Clear cache and replay a file 
		/// </summary>
		[HttpGet]
		[Route("replay")]
		public ScanFileResult ForceFileReplay(string file, bool isjava = false)
		{
			return ReplayFile(file, isjava);
		}

		/// <summary>
		/// Clear cache and replay a file
		/// </summary>
		/// <param name="file">Full path to the file</param>
		/// <returns>File result</returns>
		internal static ScanFileResult ReplayFile(string file, bool isjava)
		{
			// A missing path throws a plain exception instead of returning a result.
			if (!File.Exists(file))
			{
				throw new Exception("File not found");
			}
			// Processing stays paused while the caches are emptied and the file replays. The
			// finally block clears the flag even when processing throws.
			ProfileLogManager.GLOBAL_PAUSE_PROCESSING = true;
			var cache = MemoryCache.Default;
			// The keys are projected first, then each cached entry is removed in parallel.
			Parallel.ForEach(cache.Select(o => o.Key), key =>
			{
				cache.Remove(key);
			});

			// The static request and async-link collections are replaced with new empty ones so
			// the replay starts from nothing.
			RequestCache.Items = new ConcurrentDictionary<string, RequestContextCache>();
			AsyncLinks._Links = new Dictionary<string, AsyncLinks.Link>();
			AsyncLinks._LinksReference = new SortedDictionary<long, HashSet<string>>();
			ScanFileResult results;
			try
			{
				ProfileLogProcessor processor = new ProfileLogProcessor(0, true);

				// Batches of requests produced during processing go to DataManager for upload.
				processor.UploadRequestQueue = (queue) =>
				{
					return DataManager.UploadProfileRequests(queue);
				};

				// The ProfileFile is described from the file's metadata, and the source name is
				// the bare file name.
				ProfileFile profileFile = new ProfileFile();
				FileInfo fileInfo = new FileInfo(file);
				profileFile.CreationTimeUtc = fileInfo.CreationTimeUtc;
				profileFile.FileFullPath = file;
				profileFile.FileName = fileInfo.Name;
				profileFile.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
				profileFile.Source = new ProfileDataSource()
				{
					IsJava = isjava,
					SourceName = fileInfo.Name
				};

				// The window runs from ten years back to two days ahead, so timestamps in the file
				// are expected to fall inside it.
				results = processor.ProcessFile(profileFile, 0, DateTime.UtcNow.AddYears(-10), DateTime.UtcNow.AddDays(2), true);

				// Requests left partial are closed with the same upper bound, and anything still
				// in the static queue is uploaded afterwards.
				ProfileLogManager.FinishPartialRequests(processor, DateTime.UtcNow.AddDays(2));
				//clear the request  queue to send
				if (ProfileLogProcessor.RequestQueue.Count > 0)
				{
					DataManager.UploadProfileRequests(ProfileLogProcessor.RequestQueue);
				}
			}
			finally
			{
				ProfileLogManager.GLOBAL_PAUSE_PROCESSING = false;
			}
			//so we don't leak a model meant for logs
			results.ProfilerRequests = null;
			return results;
		}

	}

}
