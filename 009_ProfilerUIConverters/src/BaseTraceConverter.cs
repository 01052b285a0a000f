using System;
using System.Collections.Generic;
using System.Linq;
using Profiler.Models;
using System.Diagnostics;

namespace Profiler.UIConverters
{
	public abstract class BaseTraceConverter : ITraceConverter
	{
		/// <summary>
		/// Minimum number of milliseconds for a gap to show up as filler
		/// </summary>
		const int FILLER_MINIMUM = 20;
		const string UntrackedApplicationCode = "Untracked Application Code";

		/// <summary>
		/// Process calls this once for each top-level frame before fillers are added, so the
		/// cleanup sees only the copied children.
		/// </summary>
		protected abstract void CleanupFrames(UIProfileTrace uiTrace, UIProfileTrace.UIFrame frame);

		protected BaseTraceConverter()
		{
			PathClass = "text-info";
		}

		/// <summary>
		/// A null or empty argument keeps the default help link that is written into every filler
		/// frame's "help-link" prop.
		/// </summary>
		protected BaseTraceConverter(string unknownApplicationCodeLink)
			: this()
		{
			if (!string.IsNullOrEmpty(unknownApplicationCodeLink))
			{
				unknownappblocklink = unknownApplicationCodeLink;
			}
		}

		string unknownappblocklink = "http://support.example/hc/en-us/articles/205564809-Configuring-Custom-APM-Profiling";
		public string PathClass { get; set; }

		/// <summary>
		/// Indicates whether or not Debug.WriteLine statements will be shown
		/// </summary>
		[Obsolete("Use Features.DebugStatements")]
		public bool ShowDebugStatements { get { return Features.DebugStatements; } set { Features.DebugStatements = value; } }

		/// <summary>
		/// Indicates whether or not Trace.WriteLine statements will be shown
		/// </summary>
		[Obsolete("Use Features.TraceStatements")]
		public bool ShowTraceStatements { get { return Features.TraceStatements; } set { Features.TraceStatements = value; } }

		[Obsolete("Use Features.Suggestions")]
		public bool ShowAdvancedFeatures { get { return Features.Suggestions; } set { Features.Suggestions = value; } }

		/// <summary>
		/// Features that are turned on and off
		/// </summary>
		public FeatureSettings Features { get; } = new FeatureSettings();

		/// <summary>
		/// All four flags default to true; Suggestions decides whether ConvertRequest copies the
		/// suggestion count.
		/// </summary>
		public sealed class FeatureSettings
		{
			public bool Suggestions { get; set; } = true;
			public bool DebugStatements { get; set; } = true;
			public bool TraceStatements { get; set; } = true;
			public bool CustomCode { get; set; } = true;
		}

		public bool IsPrefix { get; set; }

		[Obsolete("Use Features.CustomCode")]
		public bool IsPremium { get; set; }

		protected string GetUrlRoot(string url)
		{
			if (string.IsNullOrWhiteSpace(url))
				return url;

			var index = url.IndexOf("http", StringComparison.OrdinalIgnoreCase);
			if (index > -1 && Uri.IsWellFormedUriString(url.Substring(index).Trim(), UriKind.Absolute))
			{
				var uri = new Uri(url.Substring(index).Trim());
				return uri.Scheme + "://" + uri.Host + (uri.IsDefaultPort ? "" : ":" + uri.Port);
			}
			return url;
		}

		private UIProfileTrace ConvertRequest(IProfileRequest trace)
		{
			var uiTrace = new UIProfileTrace
			{
				appname = trace.appName,
				host = trace.host,
				id = trace.id,
				SqlStatements = trace.SqlStatements,
				stacks = new List<Frame>(),
				reqBegin = trace.reqBegin,
				reqEnd = trace.reqEnd,
				LogObjects = new Dictionary<string, UIProfileTrace.UIFrame>(),
				requestType = trace.requestType,
				props = trace.props,
				WSCalls = trace.WSCalls,
				DBCalls = trace.DBCalls,
				CacheCalls = trace.CacheCalls,
				Errors = trace.Errors,
				MissingModule = trace.GetProp("missingModule") == null ? 0 : 1,
				lang = trace.lang,
				env = trace.env,
				cdid = trace.cdid,
				cdappid = trace.cdappid,
				cdwebappid = trace.cdwebappid,
			};
			// When suggestions are off, SuggestionCount keeps its default instead of the request's
			// value.
			if (Features.Suggestions)
			{
				uiTrace.SuggestionCount = trace.SuggestionCount;
			}
			// Refines the 0/1 set above: "true" gives 1, a number such as "3" gives 3, and any
			// other non-null text stays 1.
			var missingModule = trace.GetProp("missingModule");
			int missingModuleStatus;
			if (missingModule != null && missingModule == "true")
				uiTrace.MissingModule = 1;
			else if (missingModule != null && int.TryParse(missingModule, out missingModuleStatus))
				uiTrace.MissingModule = missingModuleStatus;

			// Null item lists become empty so that AddFillerFrames can call DetailItems.Any
			// without a null check.
			uiTrace.DetailItems = trace.DetailItems ?? new List<Item>();
			uiTrace.MainItems = trace.MainItems ?? new List<Item>();

			// tookMs stays unset unless both timestamps are known.
			if (trace.reqBegin != null && trace.reqEnd != null)
				uiTrace.tookMs = trace.reqEnd - trace.reqBegin;

			uiTrace.stacks = new List<Frame>();
			// Root frames are copied with a null parent, so top-level UIFrames have no parent
			// link.
			foreach (var frame in trace.stacks)
				CopyFrames(null, uiTrace.stacks, frame);

			return uiTrace;
		}

		/// <summary>
		/// Recursively mirrors the source subtree and sets each copy's parent, which
		/// RecursiveRemoveDisplayType later walks upward. Children are appended to the new frame's
		/// stacks, so the UIFrame(source) constructor must leave that list non-null when the source
		/// has children.
		/// </summary>
		private void CopyFrames(Frame newParent, List<Frame> destination, Frame source)
		{
			var uiFrame = new UIProfileTrace.UIFrame(source)
			{
				parent = newParent as UIProfileTrace.UIFrame,
			};
			destination.Add(uiFrame);

			if (source.stacks != null)
				foreach (var child in source.stacks)
					this.CopyFrames(uiFrame, uiFrame.stacks, child);
		}

		public UIProfileTrace Process(IProfileRequest trace, JSPerformanceTrace jsperf)
		{
			var uiTrace = this.ConvertRequest(trace);

			foreach(Frame frame in uiTrace.stacks)
			{
				UIProfileTrace.UIFrame uiFrame = frame as UIProfileTrace.UIFrame;
				if (uiFrame != null)
				{
					this.CleanupFrames(uiTrace, uiFrame);

					// only reset sort order if fillers are added
					if (this.AddFillerFrames(uiTrace, uiFrame.stacks, uiFrame) > 0)
						uiFrame.stacks = uiFrame.stacks.OrderBy(x => x.reqBegin).ThenBy(x => x.reqEnd).ToList();

					// Top-level frames start as "hide". SetHotPathLevels later overwrites this
					// with "hot" or "warm" when the frame exceeds 50 ms, and leaves it in place
					// for durations from 2 to 50 ms.
					if (uiFrame.props == null)
						uiFrame.props = new Dictionary<string, string>();
					uiFrame.props["pathlevel"] = "hide";
				}
			}

			// The browser subtree is added after the filler pass, so it gets no fillers, but it
			// still receives path levels below.
			if (jsperf != null)
			{
				this.AppendClientSideStuff(uiTrace, jsperf);
			}
			this.AutoExpandStuff(uiTrace);
			this.SetHotPathLevels(uiTrace, uiTrace.stacks, null);
			return uiTrace;
		}

		/// <summary>
		/// Builds one root, "Browser Rendering" (0 to loadend), with these children: server
		/// response (0 to ttfb), download (ttfb to ttlb), one frame per resource (start to
		/// start+ttlb), and zero-length markers for DOM ready and load end. Each frame is laid out
		/// against loadend through SetUIFieldsForBrowser.
		/// </summary>
		public void AppendClientSideStuff(UIProfileTrace uiTrace, JSPerformanceTrace jsperf)
		{
			UIProfileTrace.UIFrame timeBrowserRenderingSegment = new UIProfileTrace.UIFrame("Browser Rendering");
			timeBrowserRenderingSegment.stacks = new List<Frame>();
			timeBrowserRenderingSegment.reqBegin = 0;
			timeBrowserRenderingSegment.reqEnd = jsperf.loadend;
			timeBrowserRenderingSegment.displayHtml = timeBrowserRenderingSegment.call;
			timeBrowserRenderingSegment.SetUIFieldsForBrowser(jsperf.loadend);
			uiTrace.stacks.Add(timeBrowserRenderingSegment);

			UIProfileTrace.UIFrame timeFromRootToTTFB = new UIProfileTrace.UIFrame("Server response");
			timeFromRootToTTFB.stacks = new List<Frame>();
			timeFromRootToTTFB.reqBegin = 0;
			timeFromRootToTTFB.reqEnd = jsperf.ttfb;
			timeFromRootToTTFB.displayHtml = timeFromRootToTTFB.call;
			timeFromRootToTTFB.SetUIFieldsForBrowser(jsperf.loadend);
			timeBrowserRenderingSegment.stacks.Add(timeFromRootToTTFB);

			UIProfileTrace.UIFrame timeFromTTFBtoTTLB = new UIProfileTrace.UIFrame("Download full server response");
			timeFromTTFBtoTTLB.stacks = new List<Frame>();
			timeFromTTFBtoTTLB.reqBegin = jsperf.ttfb;
			timeFromTTFBtoTTLB.reqEnd = jsperf.ttlb;
			timeFromTTFBtoTTLB.displayHtml = timeFromTTFBtoTTLB.call;
			timeFromTTFBtoTTLB.SetUIFieldsForBrowser(jsperf.loadend);
			timeBrowserRenderingSegment.stacks.Add(timeFromTTFBtoTTLB);


			var rawUrl = uiTrace.GetProp("rawUrl");
			var relativeUrl = uiTrace.GetProp("relativeUrl");
			var queryString = uiTrace.GetProp("queryString");
			var baseUrl = "http://localhost/opsmanager/";

			if (jsperf.resources != null)
			{
				foreach (var res in jsperf.resources)
				{
					// Resource names have a fixed base-URL prefix stripped so that shorter
					// relative paths are shown.
					UIProfileTrace.UIFrame timeFromTTFBtoResourceLoadComplete = new UIProfileTrace.UIFrame(res.url.Replace(baseUrl, ""));
					timeFromTTFBtoResourceLoadComplete.stacks = new List<Frame>();
					timeFromTTFBtoResourceLoadComplete.reqBegin = res.start;
					timeFromTTFBtoResourceLoadComplete.reqEnd = res.start + res.ttlb;
					timeFromTTFBtoResourceLoadComplete.displayHtml = timeFromTTFBtoResourceLoadComplete.call;
					timeFromTTFBtoResourceLoadComplete.SetUIFieldsForBrowser(jsperf.loadend);
					timeBrowserRenderingSegment.stacks.Add(timeFromTTFBtoResourceLoadComplete);
				}
			}

			UIProfileTrace.UIFrame timeRenderingStart = new UIProfileTrace.UIFrame("DOM Ready");
			timeRenderingStart.stacks = new List<Frame>();
			timeRenderingStart.reqBegin = jsperf.ttdom;
			timeRenderingStart.reqEnd = jsperf.ttdom;
			timeRenderingStart.displayHtml = timeRenderingStart.call;
			timeRenderingStart.SetUIFieldsForBrowser(jsperf.loadend);
			timeBrowserRenderingSegment.stacks.Add(timeRenderingStart);

			UIProfileTrace.UIFrame timeLoadEventEnd = new UIProfileTrace.UIFrame("Browser Load Completed");
			timeLoadEventEnd.stacks = new List<Frame>();
			timeLoadEventEnd.reqBegin = jsperf.loadend;
			timeLoadEventEnd.reqEnd = jsperf.loadend;
			timeLoadEventEnd.displayHtml = timeLoadEventEnd.call;
			timeLoadEventEnd.SetUIFieldsForBrowser(jsperf.loadend);
			timeBrowserRenderingSegment.stacks.Add(timeLoadEventEnd);
		}

		public void AutoExpandStuff(UIProfileTrace uiTrace)
		{
			if (uiTrace == null)
			{
				return;
			}
			// Matches frames shown as exceptions or marked with suggestion "1", so that these are
			// visible without manual expansion.
			foreach (var s in uiTrace.FindFrames(x => x.GetProp("displayType") == "exception" || x.GetProp("suggestion") == "1"))
			{
				this.RecursiveRemoveDisplayType(s, "frameCollapsed");
			}
		}

		/// <summary>
		/// Walks from the frame itself up through parent links to the root, removing a
		/// "frameCollapsed" displayType at each level that has one.
		/// </summary>
		public void RecursiveRemoveDisplayType(Frame frame, string displayType)
		{
			if (frame.GetProp("displayType") == "frameCollapsed")
			{
				frame.props.Remove("displayType");
			}
			if (frame.parent != null)
			{
				this.RecursiveRemoveDisplayType(frame.parent, displayType);
			}
		}

		/// <summary>
		/// Post-order walk: each frame's children are classified before the frame itself.
		/// </summary>
		public void SetHotPathLevels(UIProfileTrace uiTrace, List<Frame> frames, UIProfileTrace.UIFrame parentFrame)
		{
			if (frames == null)
			{
				return;
			}

			foreach (var frame in frames)
			{
				SetHotPathLevels(uiTrace, frame.stacks, frame as UIProfileTrace.UIFrame);

				var uiFrame = frame as UIProfileTrace.UIFrame;
				this.SetHotPathLevels(uiTrace, uiFrame);
			}
		}
		/// <summary>
		/// Classifies by duration in ms: under 2 is "hide", over 200 is "hot", over 50 is "warm",
		/// and anything else leaves props untouched. For example, 120 gives "warm" and 30 is
		/// unchanged. A frame missing either timestamp counts as 0 and is hidden.
		/// </summary>
		public virtual void SetHotPathLevels(UIProfileTrace uiTrace, UIProfileTrace.UIFrame frame)
		{
			string pathlevel = null;

			decimal totalTime = 0;
			if (frame.reqEnd.HasValue && frame.reqBegin.HasValue)
			{
				totalTime = frame.reqEnd.Value - frame.reqBegin.Value;
			}
			if (totalTime < 2)
			{
				pathlevel = "hide";
			}
			if (string.IsNullOrEmpty(pathlevel))
			{
				if (totalTime > 200)
				{
					pathlevel = "hot";
				}
				else if (totalTime > 50)
				{
					pathlevel = "warm";
				}
			}

			if (!string.IsNullOrEmpty(pathlevel))
			{
				if (frame.props == null)
					frame.props = new Dictionary<string, string>();
				frame.props["pathlevel"] = pathlevel;
			}
		}

		/// <summary>
		/// Returns the number of fillers appended, and Process re-sorts only when this is positive.
		/// Traces with a "Compilation" detail item get no fillers unless a debugger is attached.
		/// </summary>
		protected int AddFillerFrames(UIProfileTrace uiTrace, List<Frame> frames, UIProfileTrace.UIFrame parentFrame)
		{
			var min = FILLER_MINIMUM;
			if (uiTrace.DetailItems.Any(x => x.type == "Compilation") && !Debugger.IsAttached)
			{
				return 0;
			}

			if (frames == null || frames.Count == 0)
				return 0;

			var fillers = new List<Frame>();

			Frame prevFrame = null;

			if (parentFrame == null)
			{
				// A placeholder parent lets the timing reads below run without null checks.
				parentFrame = new UIProfileTrace.UIFrame();
			}

			// Starts from the parent's end, or its begin when the end is missing, and grows to the
			// latest child end seen.
			decimal? parentEnd = parentFrame.reqEnd ?? parentFrame.reqBegin;

			foreach (var frame in frames)
			{
				if (frame.reqBegin != null && frame.reqEnd != null)
				{
					// The first fully timed child only seeds prevFrame. Children missing either
					// timestamp are skipped and do not reset prevFrame.
					if (prevFrame == null)
					{
						prevFrame = frame;
						continue;
					}
					else if (parentFrame.call == "Deserialize/process incoming stream")
						continue; //stores currently lie about end times

					if (parentEnd == null || frame.reqEnd > parentEnd)
						parentEnd = frame.reqEnd.Value;

					// Example: if the previous frame ends at 100 and this one begins at 135, the
					// 35 ms gap exceeds 20, so a filler spanning 100 to 135 is built. A gap of
					// exactly 20, or overlapping frames (negative diff), produce none.
					var diff = frame.reqBegin - prevFrame.reqEnd;
					if (diff > min)
					{
						var fillerFrame = new UIProfileTrace.UIFrame(UntrackedApplicationCode)
						{
							displayHtml = UntrackedApplicationCode,
							reqBegin = prevFrame.reqEnd,
							reqEnd = frame.reqBegin,
							stacks = new List<Frame>(),
							props = new Dictionary<string, string>
							{
								{"displayType", "unknown_app_block"}, //tells ui how to show it
								{"help-link", this.unknownappblocklink},
								{"frame-class", "text-unknown"}
							}
						};
						// The candidate is checked against the whole trace, not just this sibling
						// list.
						if (this.ShouldCreateFillerFrame(fillerFrame, uiTrace.stacks))
						{
							fillerFrame.SetUIFields(uiTrace);
							fillers.Add(fillerFrame);
						}
					}
					prevFrame = frame;
				}

			}

			// Stretches the parent to cover a child that ends later. If the parent has no end, the
			// lifted comparison is false and nothing changes.
			if (parentEnd > parentFrame.reqEnd)
			{
				parentFrame.reqEnd = parentEnd;
				parentFrame.SetUIFields(uiTrace);
			}

			// All-null child ends give 0, which skips the trailing-gap check.
			decimal maxChildEnd = frames.Max(x => x.reqEnd) ?? 0;
			if (maxChildEnd > 0 && prevFrame != null)
			{
				// Trailing gap: if the parent ends at 500 and the last child at 450, the 50 ms
				// exceeds 20 and a filler spans 450 to 500. Parents whose call has the given
				// prefix, or that carry a "nounknown" prop, are exempt.
				if (parentFrame.reqEnd > maxChildEnd && !parentFrame.call.StartsWith("ServiceStack.Redis") && parentFrame.GetProp("nounknown") == null)
				{
					var diff = parentFrame.reqEnd - maxChildEnd;
					if (diff > min)
					{
						var fillerFrame = new UIProfileTrace.UIFrame(UntrackedApplicationCode)
						{
							displayHtml = UntrackedApplicationCode,
							reqBegin = maxChildEnd,
							reqEnd = parentFrame.reqEnd,
							stacks = new List<Frame>(),
							props = new Dictionary<string, string>
							{
								{"displayType", "unknown_app_block"}, //tells ui how to show it
								{"help-link", this.unknownappblocklink},
								{
									"frame-class",
									"text-info"
								}
							}
						};
						if (this.ShouldCreateFillerFrame(fillerFrame, uiTrace.stacks))
						{
							fillerFrame.SetUIFields(uiTrace);
							fillers.Add(fillerFrame);
						}
					}
				}
			}

			// Fillers are appended after the real frames, which is why Process re-sorts by begin
			// and then end.
			frames.AddRange(fillers);

			return fillers.Count;
		}

		/// <summary>
		/// Rejects the filler if any frame at any depth lies entirely inside it, with missing begin
		/// or end read as 0. For example, a frame from 110 to 120 blocks a 100 to 135 filler.
		/// Frames wholly before or after it are skipped, and overlapping frames have their children
		/// checked recursively.
		/// </summary>
		private bool ShouldCreateFillerFrame(Frame proposedFrame, List<Frame> frames)
		{
			//check that it doesn't overlap any other frames
			foreach (var f in frames)
			{

				if ((f.reqBegin ?? 0) >= proposedFrame.reqBegin && (f.reqEnd ?? 0) <= proposedFrame.reqEnd)
				{
					return false;
				}

				if (f.reqEnd < proposedFrame.reqBegin)
				{
					continue;
				}

				if (f.reqBegin > proposedFrame.reqEnd)
				{
					continue;
				}

				if (f.stacks != null && !this.ShouldCreateFillerFrame(proposedFrame, f.stacks))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Applies only to leaf frames. It clears the shown text and writes the display type into
		/// the supplied dictionary rather than into frame.props.
		/// </summary>
		protected static void SetInsignificant(UIProfileTrace.UIFrame frame, Dictionary<string, string> newProps)
		{
			if (frame.stacks != null && frame.stacks.Count > 0)
				return;
			frame.displayHtml = "";
			newProps["displayType"] = "insignificant";
		}

		public string GetUntrackedApplicationCodeText()
		{
			return UntrackedApplicationCode;
		}
	}
}
