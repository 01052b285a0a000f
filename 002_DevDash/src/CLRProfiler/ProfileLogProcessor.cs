using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CLRProfiler.Models;
using CLRProfiler.Models.ProfileDataSource;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Profiler.Models;
using PrileRix.Core;
using PrileRix.Windows;

namespace CLRProfiler
{
	/// <summary>
	/// Reads profiler log files (README, "Profiler log format") into requests. One processor reads
	/// the files of one source in order, so method names and threads carry from file to file.
	/// </summary>
	public class ProfileLogProcessor
	{
		/// <summary>
		/// Finished requests waiting to be handed on, from every processor.
		/// </summary>
		public static ConcurrentQueue<IProfileRequest> RequestQueue = new ConcurrentQueue<IProfileRequest>();

		/// <summary>
		/// Takes the queue once it holds more requests than the batch size, and empties it.
		/// </summary>
		public Func<ConcurrentQueue<IProfileRequest>, int> UploadRequestQueue { get; set; }

		class Header
		{
			public string lang, host, app, env;
			public decimal freq = 1000, ticks, ms;
		}

		readonly int _uploadBatchSize;
		readonly bool _collectCleanSql;
		readonly Dictionary<short, string> _methods = new Dictionary<short, string>();
		readonly Dictionary<int, RequestContextCache> _threads = new Dictionary<int, RequestContextCache>();
		Header _header;
		bool _java;
		DateTime _from, _to;
		ScanFileResult _result;

		/// <param name="uploadBatchSize">queue size above which finished requests are handed on</param>
		/// <param name="collectCleanSql">keep each SQL statement's formatted text</param>
		public ProfileLogProcessor(int uploadBatchSize, bool collectCleanSql)
		{
			_uploadBatchSize = uploadBatchSize;
			_collectCleanSql = collectCleanSql;
		}

		/// <summary>
		/// Reads the file from line startLine on (earlier lines give only the header and method
		/// names). Requests that began outside from..to are dropped. Unless final, a last line with
		/// no line break yet is left for the next pass.
		/// </summary>
		public ScanFileResult ProcessFile(ProfileFile file, int startLine, DateTime from, DateTime to, bool final)
		{
			string text;
			using (var stream = new FileStream(file.FileFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using (var reader = new StreamReader(stream, Encoding.UTF8))
			{
				text = reader.ReadToEnd();
			}
			var lines = text.Split('\n');
			var count = lines.Length - 1;
			if (final && lines[count].Trim().Length > 0)
			{
				count++;
			}

			_header = new Header();
			_java = file.Source?.IsJava == true;
			_from = from;
			_to = to;
			_result = new ScanFileResult { Lines = Math.Max(count, startLine), ProfilerRequests = new List<IProfileRequest>() };
			for (var i = 0; i < count; i++)
			{
				var line = lines[i].TrimEnd('\r');
				if (line.Length == 0 || line[0] == '#' || (i < startLine && line[0] != 'H' && line[0] != 'M'))
				{
					continue;
				}
				try
				{
					ReadLine(line);
				}
				catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is JsonException || ex is OverflowException)
				{
					_result.BadLines++;
				}
			}
			return _result;
		}

		void ReadLine(string line)
		{
			var kind = line[0];
			if (kind == 'H')
			{
				_header = JsonConvert.DeserializeObject<Header>(line.Substring(1)) ?? throw new FormatException();
				_java |= _header.lang == "java";
				return;
			}
			if (kind == 'M')
			{
				var parts = line.Split(new[] { ' ' }, 3);
				_methods[short.Parse(parts[1])] = parts[2];
				return;
			}

			var fields = line.Split(new[] { ' ' }, kind == 'E' ? 4 : 5);
			var thread = int.Parse(fields[1]);
			var counter = long.Parse(fields[2]);
			var ms = _header.ms + (counter - _header.ticks) * 1000m / _header.freq;
			if (kind == 'B')
			{
				Begin(thread, counter, ms, fields[3], fields.Length > 4 ? fields[4] : null);
				return;
			}
			if (kind == 'C')
			{
				Continue(thread, fields[3], fields[4]);
				return;
			}

			var ctx = Bound(thread);
			if (ctx == null)
			{
				// the thread is in no request that was read
				return;
			}
			ctx.LastCounter = counter;
			ctx.LastMs = ms;
			ctx.LastActivityUtc = DateTime.UtcNow;
			var open = ctx.Open[thread];
			var current = open.Count > 0 ? open.Peek() : ctx.Anchors[thread];
			switch (kind)
			{
				case '>':
					var id = short.Parse(fields[3]);
					var frame = new Frame(_methods.TryGetValue(id, out var call) ? call : fields[3], id)
					{
						props = Props(fields.Length > 4 ? fields[4] : null),
						parent = current
					};
					frame.ChangeBegin(ms, counter);
					(current == null ? ctx.Request.stacks : current.stacks ?? (current.stacks = new List<Frame>())).Add(frame);
					open.Push(frame);
					break;
				case '<':
					var leaving = short.Parse(fields[3]);
					if (open.Any(x => x.id == leaving))
					{
						Frame left;
						do
						{
							left = open.Pop();
							left.ChangeEnd(ms, counter);
						}
						while (left.id != leaving);
						Merge(left.props, fields.Length > 4 ? fields[4] : null);
					}
					break;
				case 'A':
					lock (AsyncLinks.Sync)
					{
						var started = AsyncLinks.Get(fields[3], fields[4]);
						started.Pointer.Started = current;
						started.RequestId = ctx.Request.requestUniqueId;
					}
					break;
				case 'L':
					lock (AsyncLinks.Sync)
					{
						AsyncLinks.Get(fields[3], fields[4]).Targets.Add(ctx.Request.requestUniqueId);
					}
					break;
				case 'E':
					ctx.Request.reqEnd = ms;
					Merge(ctx.Request.props, fields.Length > 3 ? fields[3] : null);
					Finish(ctx);
					break;
				default:
					throw new FormatException();
			}
		}

		void Begin(int thread, long counter, decimal ms, string id, string props)
		{
			var request = new SavedProfileTrace
			{
				id = id,
				requestUniqueId = id,
				lang = _java ? "java" : _header.lang ?? "dotnet",
				host = _header.host,
				appName = _header.app,
				env = _header.env,
				threadId = thread,
				reqBegin = ms,
				props = Props(props),
				stacks = new List<Frame>()
			};
			var ctx = new RequestContextCache
			{
				Request = request,
				Owner = this,
				LastCounter = counter,
				LastMs = ms,
				LastActivityUtc = DateTime.UtcNow
			};
			RequestCache.Items[id] = ctx;
			Bind(thread, ctx, null);
		}

		/// <summary>
		/// The thread goes on with work that a request of this source handed off: its frames hang
		/// under the frame that handed off.
		/// </summary>
		void Continue(int thread, string type, string key)
		{
			var link = AsyncLinks.Find(new AsyncPointer { AsyncType = type, MatchKey = key }.GetUniqueKey());
			RequestContextCache ctx = null;
			if (link?.RequestId != null && RequestCache.Items.TryGetValue(link.RequestId, out ctx) && ctx.Owner == this)
			{
				link.Pointer.MatchFound = true;
				Bind(thread, ctx, link.Pointer.Started);
			}
			else
			{
				Bind(thread, null, null);
			}
		}

		void Bind(int thread, RequestContextCache ctx, Frame anchor)
		{
			if (_threads.TryGetValue(thread, out var was))
			{
				Close(was, thread);
				_threads.Remove(thread);
			}
			if (ctx != null)
			{
				_threads[thread] = ctx;
				ctx.Open[thread] = new Stack<Frame>();
				ctx.Anchors[thread] = anchor;
			}
		}

		RequestContextCache Bound(int thread)
		{
			if (_threads.TryGetValue(thread, out var ctx) && RequestCache.Items.TryGetValue(ctx.Request.requestUniqueId, out var live) && live == ctx)
			{
				return ctx;
			}
			_threads.Remove(thread);
			return null;
		}

		/// <summary>
		/// Ends the frames still open on the thread at the request's last reading.
		/// </summary>
		static void Close(RequestContextCache ctx, int thread)
		{
			if (ctx.Open.TryGetValue(thread, out var open))
			{
				foreach (var frame in open)
				{
					frame.ChangeEnd(ctx.LastMs, ctx.LastCounter);
				}
				ctx.Open.Remove(thread);
				ctx.Anchors.Remove(thread);
			}
		}

		/// <summary>
		/// Completes the request and queues it; a request cut short ends at its last reading.
		/// </summary>
		internal void Finish(RequestContextCache ctx)
		{
			var request = ctx.Request;
			RequestCache.Items.TryRemove(request.requestUniqueId, out _);
			foreach (var thread in ctx.Open.Keys.ToList())
			{
				Close(ctx, thread);
				if (_threads.TryGetValue(thread, out var bound) && bound == ctx)
				{
					_threads.Remove(thread);
				}
			}
			request.reqEnd = request.reqEnd ?? ctx.LastMs;
			Complete(request);

			var began = Profiler.Models.ExtensionMethods.EPOCH_START.AddMilliseconds((double)request.reqBegin.Value);
			if (began < _from || began > _to)
			{
				return;
			}
			RequestQueue.Enqueue(request);
			_result.Requests++;
			_result.ProfilerRequests.Add(request);
			if (RequestQueue.Count > _uploadBatchSize && UploadRequestQueue != null)
			{
				UploadRequestQueue(RequestQueue);
			}
		}

		/// <summary>
		/// Orders the frames, turns raw SQL into statements, counts the calls by type and sums their
		/// times by name (DetailItems) and by type (MainItems).
		/// </summary>
		void Complete(SavedProfileTrace request)
		{
			var java = request.lang == "java";
			if (java)
			{
				// The summary reads a Java request's URL as its relative URL, and its STATUS also
				// when the request never ended.
				request.props["relativeUrl"] = request.GetProp("URL");
				request.props["STATUS"] = request.GetProp("STATUS");
			}
			var items = new Dictionary<string, Item>();
			var statements = new Dictionary<string, SqlStatement>();
			Sort(request.stacks);
			foreach (var frame in request.FindFrames(x => true).ToList())
			{
				Sort(frame.stacks);
				if (frame.GetProp("errorType") != null || frame.GetProp("errorBody") != null || frame.GetProp("isError") == "1")
				{
					request.Errors++;
				}

				var sql = frame.GetProp(java ? "SQL" : "sql");
				var name = frame.GetProp("key") ?? frame.GetProp("URL") ?? frame.call;
				string hash = null, type;
				switch ((frame.GetProp("tt") ?? frame.GetProp("TT") ?? (sql != null ? "db" : ""))?.ToLower())
				{
					case "db":
						request.DBCalls++;
						type = "sql";
						var statement = sql == null ? null : ParseSql(sql, java);
						if (statement != null)
						{
							hash = statement.hash;
							name = statement.display;
							frame.props[java ? "SQLHASH" : "sqlHash"] = hash;
							frame.props["formattedSql"] = statement.cleanSql;
							if (!statements.TryGetValue(hash, out var seen))
							{
								statements[hash] = seen = statement;
							}
							seen.timeTaken += frame.GetTimingMillis() ?? 0;
						}
						break;
					case "web":
						request.WSCalls++;
						type = "rest";
						break;
					case "cache":
						request.CacheCalls++;
						type = "cache";
						break;
					default:
						continue;
				}
				if (!items.TryGetValue(type + name, out var item))
				{
					items[type + name] = item = new Item { type = type, name = name, sqlHash = hash };
				}
				item.cnt++;
				item.AddTiming((float)(frame.GetTimingSecs() ?? 0));
			}
			request.SqlStatements = statements.Values.ToList();
			request.DetailItems = items.Values.ToList();
			// the same calls by type
			request.MainItems = request.DetailItems.GroupBy(x => x.type).Select(calls =>
			{
				var main = new Item { type = calls.Key, name = calls.Key };
				calls.ForEach(main.MergeTiming);
				return main;
			}).ToList();
		}

		/// <summary>
		/// The one call into the SQL parser. A cached statement is shared, so the request gets a copy.
		/// </summary>
		SqlStatement ParseSql(string sql, bool java)
		{
			var vendor = java ? SqlParserBase.DbVendorType.Generic : SqlParserBase.DbVendorType.MicrosoftSql;
			return GuduSqlParser.ParseStatic(sql, _collectCleanSql, vendor)?.Clone();
		}

		static void Sort(List<Frame> frames)
		{
			if (frames == null)
			{
				return;
			}
			var i = 0;
			frames.ForEach(x => x.index = i++);
			frames.Sort(new ProfileRequestFrameComparer());
		}

		static Dictionary<string, string> Props(string json)
		{
			var props = new Dictionary<string, string>();
			Merge(props, json);
			return props;
		}

		static void Merge(Dictionary<string, string> props, string json)
		{
			if (string.IsNullOrWhiteSpace(json))
			{
				return;
			}
			foreach (var p in JObject.Parse(json).Properties())
			{
				props[p.Name] = p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None);
			}
		}
	}
}
