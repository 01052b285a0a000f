/*
 * Fetches a profiler trace for one browser connection on the local SignalR hub and pushes progress
 * messages and the finished trace back to that browser. The trace comes from the local cache when
 * it is there; otherwise a client connection to a remote hub is opened with authentication
 * headers, "findTraceUpdate" messages are subscribed to, and "findTrace" is invoked. A
 * caller-owned CancellationTokenSource and two captured flags, completed and disposed, link the
 * message handler, the invoke continuation and a cleanup callback. That callback unsubscribes,
 * stops the connection and, if no final message was sent, tells the browser the trace could not be
 * retrieved.
 */
using DevDash.Models;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using Profiler.Models;
using Profiler.UIConverters;
using PrileRix.Core;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace DevDash.PelleVik
{
	public static class HubApi
	{
		/// <summary>
		/// Public entry point. It rejects null arguments and a blank connection id, and does
		/// nothing when the token is already cancelled. Cancelling the source later, from outside,
		/// runs the cleanup registered in GetRemoteTrace.
		/// </summary>
		public static void TriggerGetRemoteTrace(TraceKey traceKey, string connId, CancellationTokenSource cancel)
		{
			if (traceKey == null)
			{
				throw new ArgumentNullException("traceKey");
			}
			if (string.IsNullOrWhiteSpace(connId))
			{
				throw new ArgumentNullException("connId");
			}
			if (cancel == null)
			{
				throw new ArgumentNullException("cancel");
			}

			if (!cancel.IsCancellationRequested)
			{
				GetRemoteTrace(traceKey, connId, cancel);
			}
		}

		/// <summary>
		/// Returns as soon as findTrace has been invoked. Everything after that happens on SignalR
		/// callbacks and the invoke continuation, and all of them end by cancelling the shared
		/// source.
		/// </summary>
		private static void GetRemoteTrace(TraceKey traceKey, string connId, CancellationTokenSource cancel)
		{
			if (traceKey == null)
				throw new ArgumentNullException("traceKey", "TrackeKey cannot be null");
			if (String.IsNullOrWhiteSpace(connId))
				throw new ArgumentNullException("connId", "ConnectionId cannot be null/empty");
			if (cancel == null)
				throw new ArgumentNullException("cancelSource", "CancelSource cannot be null");
			if (cancel.IsCancellationRequested)
				return;

			// Clients.Client gives a dynamic proxy for the single browser connection, so every
			// message below goes only to the requester.
			var hubContext = GlobalHost.ConnectionManager.GetHubContext<SignalHub>();
			var connection = hubContext.Clients.Client(connId);

			// On a cache hit the trace is sent at once and the method returns. No remote
			// connection is opened and the token is not cancelled on this path.
			var trace = ProfileCache.GetSavedTraceFromCache(traceKey.TraceId);
			if (trace != null)
			{
				RespondWithRemoteTrace(connection, traceKey.TraceId, trace);
				return;
			}

			Log.Info("Starting GetRemoteTrace for " + traceKey.TraceId);

			var conn = new HubConnection(Uris.RemoteTraceHub);

			// Headers are copied onto the connection before Start so they are sent when the
			// connection is negotiated.
			var headers = ApiClient.GetAuthenticationHeaders(true);
			foreach (var header in headers)
			{
				conn.Headers.Add(header.Key, header.Value);
			}

			// The SignalR client needs hub proxies and their handlers created before the
			// connection starts.
			var stackifyHubProxy = conn.CreateHubProxy("prefixclienthub");
			connection.remoteTraceMessage(traceKey.TraceId, "Connecting to Stackify", RemoteTraceMessageType.Status.ToString().ToLower(), "");

			// completed stops the cleanup from adding a generic error after a final message was
			// already sent. disposed lets the invoke continuation skip cancelling once the cleanup
			// has run.
			bool completed = false;
			bool disposed = false;

			Action<string, RemoteTraceMessageType, string> messageHandler = null;
			// Every branch except Status ends the request by cancelling the token, which runs the
			// cleanup registered below; Status only relays progress and keeps the connection open.
			messageHandler = new Action<string, RemoteTraceMessageType, string>((message, status, moreinfo) =>
			{
				// An update that arrives after cancellation is answered with an error and ignored.
				if (cancel.IsCancellationRequested)
				{
					SendRemoteTraceUpdate(connection, traceKey.TraceId, "Whoops, it appears that our request was canceled, please try again in a few moments", RemoteTraceMessageType.Error, "");
					return;
				}

				switch (status)
				{
					// NoLongerCached means the live lookup failed but a stored copy may exist, so
					// the trace is fetched from the account API, written to disk and sent to the
					// browser before the connection is torn down.
					case RemoteTraceMessageType.NoLongerCached:
						SendRemoteTraceUpdate(connection, traceKey.TraceId, message, status, moreinfo);
						try
						{
							Log.Info("Calling GetTableTrace for " + traceKey);
							var savedTrace = AccountApi.GetTableTrace(traceKey).GetAwaiter().GetResult();
							if (savedTrace != null)
							{
								ProfileCache.SaveToDisk(savedTrace);
								RespondWithRemoteTrace(connection, traceKey.TraceId, savedTrace);
								completed = true;
							}
							else
							{
								SendRemoteTraceUpdate(connection, traceKey.TraceId, "Apologies, we couldn't find that trace, please try again in a few moments.", RemoteTraceMessageType.Error, "");
							}
						}
						catch (LicenseTypeException lte)
						{
							Log.Error("GetRemoteTrace error: " + lte.Code + " " + lte.Message, lte);
							SendRemoteTraceUpdate(connection, traceKey.TraceId, "An authorization error occurred while retrieving the trace: " + lte.Message, RemoteTraceMessageType.Error, lte.Message);
						}
						catch (Exception x)
						{
							Log.Error("GetRemoteTrace error", x);
							SendRemoteTraceUpdate(connection, traceKey.TraceId, "An error occurred while retrieving the trace, please try again in a few moments.", RemoteTraceMessageType.Error, x.Message);
						}
						finally
						{
							// Cancel runs whether the stored fetch succeeded, returned null or
							// threw, so the hub connection is always closed after a NoLongerCached
							// message; each outcome has sent its own, so the cleanup adds none.
							completed = true;
							cancel.Cancel();
						}
						break;
					// Status is the only case that leaves completed false and the connection open.
					case RemoteTraceMessageType.Status:
						SendRemoteTraceUpdate(connection, traceKey.TraceId, message, status, moreinfo);
						break;
					case RemoteTraceMessageType.TeaseTrial:
						SendRemoteTraceUpdate(connection, traceKey.TraceId, message, status, moreinfo);
						completed = true;

						// Ping is started and not waited for, so the handler goes on to cancel
						// without delay.
						AccountApi.Ping().ConfigureAwait(false); // we can hit this endpoint for stats

						cancel.Cancel();
						break;
					case RemoteTraceMessageType.Tease:
						SendRemoteTraceUpdate(connection, traceKey.TraceId, message, status, moreinfo);
						completed = true;

						AccountApi.Ping().ConfigureAwait(false); // we can hit this endpoint for stats

						cancel.Cancel();
						break;
					case RemoteTraceMessageType.Unauthorized:
						SendRemoteTraceUpdate(connection, traceKey.TraceId, message, status, moreinfo);
						completed = true;
						cancel.Cancel();
						break;
					case RemoteTraceMessageType.Error:
						SendRemoteTraceUpdate(connection, traceKey.TraceId, message, status, moreinfo);
						completed = true;
						cancel.Cancel();
						break;
					default:
						SendRemoteTraceUpdate(connection, traceKey.TraceId, message, status, moreinfo);
						completed = true;
						cancel.Cancel();
						break;
				}
			});

			// The subscription returned here is disposed in the cleanup, so later findTraceUpdate
			// messages are no longer handled.
			var proxyHandle = stackifyHubProxy.On("findTraceUpdate", messageHandler);

			// Don't cancel until we get the response or we just cancel
			cancel.Token.Register(() =>
			{
				// Runs once, on the first Cancel from any path or from the caller. If the token is
				// already cancelled when Register is called, .NET runs the callback straight away
				// on the registering thread.
				if (!completed)
				{
					SendRemoteTraceUpdate(connection, traceKey.TraceId, "Apologies, we were unable to retrieve the trace, please try again in a few moments.", RemoteTraceMessageType.Error, "");
				}
				proxyHandle.Dispose();
				conn.Stop();
				disposed = true;
			});

			try
			{
				// Errors from Start, such as a timeout or a rejected negotiation, arrive as an
				// AggregateException and are handled below.
				conn.Start().Wait(cancel.Token);

				connection.remoteTraceMessage(traceKey.TraceId, "Connected", RemoteTraceMessageType.Status.ToString().ToLower(), "");
			}
			catch (AggregateException ax)
			{
				// Each inner exception is logged and sends its own message. Returning true marks
				// them all handled, so nothing is rethrown.
				ax.Handle((x) =>
				{
					Log.Error("#GetRemoteTrace failed", x);
					if (x is TimeoutException)
					{
						SendRemoteTraceUpdate(connection, traceKey.TraceId, "Sorry, there was a timeout connecting to Stackify's API", RemoteTraceMessageType.Error, "");
					}
					else if (x.Message.Contains(HttpStatusCode.Unauthorized.ToString()))
					{
						SendRemoteTraceUpdate(connection, traceKey.TraceId, "Oh no!  We couldn't authenticate your request.", RemoteTraceMessageType.Unauthorized, "");

						try
						{
							// The ping runs synchronously with the current UTC time. A failure is
							// only logged, so it cannot replace the unauthorized message already
							// sent.
							AccountApi.Ping(DateTime.UtcNow).GetAwaiter().GetResult();
						}
						catch (Exception ex)
						{
							Log.Error("#GetRemoteTrace ping failed", ex);
						}
					}
					else
					{
						SendRemoteTraceUpdate(connection, traceKey.TraceId, "Apologies, we seem to be having technical difficulties, please try again in a few moments.", RemoteTraceMessageType.Error, "");
					}

					return true;
				});

				// completed is set before Cancel so the cleanup does not send a second error.
				completed = true;
				cancel.Cancel();

				return;
			}

			// The continuation is scheduled with cancel.Token. If the source is cancelled before
			// the invoke finishes, for example by a terminal findTraceUpdate message, the
			// continuation is cancelled and never runs.
			var traceKeyString = traceKey.ToString();
			Log.Info("#GetRemoteTrace call findTrace " + traceKeyString);
			var findRequest = new FindTraceRequest()
			{
				requestDateUtc = DateTime.UtcNow,
				TraceKey = traceKeyString
			};

			// Catch the response
			stackifyHubProxy.Invoke<RemoteTraceResponseType>("findTrace", findRequest)
				.ContinueWith((Task<RemoteTraceResponseType> invoke) =>
				{
					Log.Info("Response received for findTrace. TaskStatus: " + invoke.Status);

					switch (invoke.Status)
					{
						case TaskStatus.Canceled:
							Log.Error($"#GetRemoteTrace canceled invoke #findtrace on #prefixclienthub for traceKey {traceKeyString}");
							SendRemoteTraceUpdate(connection, traceKey.TraceId, "Apologies, we were unable to retrieve that trace, please try again in a few moments.", RemoteTraceMessageType.Error, "");
							// The error is always sent, but Cancel is skipped when the cleanup has
							// already run.
							if (!disposed)
							{
								completed = true;
								cancel.Cancel();
							}
							break;
						case TaskStatus.Faulted:
							if (invoke.Exception != null)
							{
								// Handle marks every inner exception observed after logging it, so
								// the faulted task does not raise an unobserved-exception event.
								invoke.Exception.Handle((ex) =>
								{
									Log.Error($"#GetRemoteTrace faulted invoke #findtrace on #prefixclienthub for traceKey {traceKeyString}", ex);
									return true;
								});
							}
							else
							{
								Log.Error($"#GetRemoteTrace faulted invoke #findtrace on #prefixclienthub for traceKey {traceKeyString}");
							}

							SendRemoteTraceUpdate(connection, traceKey.TraceId, "Apologies, we seem to be having technical difficulties, please try again in a few moments.", RemoteTraceMessageType.Error, "");
							if (!disposed)
							{
								completed = true;
								cancel.Cancel();
							}
							break;
						case TaskStatus.RanToCompletion:
							switch (invoke.Result)
							{
								// Authorized only confirms the request was accepted; the trace or its
								// outcome arrives later through the findTraceUpdate handler.
								case RemoteTraceResponseType.Authorized:
									// do nothing, handled by message callback
									break;
								case RemoteTraceResponseType.Ping:
									// do nothing, handled by ping callback
									break;
								case RemoteTraceResponseType.Pong:
									break;
								case RemoteTraceResponseType.Error:
									SendRemoteTraceUpdate(connection, traceKey.TraceId, "Apologies, we seem to be having technical difficulties, please try again in a few moments.", RemoteTraceMessageType.Error, "");
									completed = true;
									cancel.Cancel();
									break;
								case RemoteTraceResponseType.Unauthenticated:
									SendRemoteTraceUpdate(connection, traceKey.TraceId, "Oh no!  We couldn't authenticate your request.", RemoteTraceMessageType.Unauthorized, "");
									completed = true;
									cancel.Cancel();
									break;
								case RemoteTraceResponseType.Unauthorized:
									SendRemoteTraceUpdate(connection, traceKey.TraceId, "Whoops, appears you don't have access to that resource.", RemoteTraceMessageType.Unauthorized, "");
									completed = true;
									cancel.Cancel();
									break;
								case RemoteTraceResponseType.Teaser:
									SendRemoteTraceUpdate(connection, traceKey.TraceId, "Remote trace requires a premium license.  Ready to upgrade?", RemoteTraceMessageType.Tease, "");
									completed = true;
									cancel.Cancel();
									break;
								case RemoteTraceResponseType.TeaserTrial:
									SendRemoteTraceUpdate(connection, traceKey.TraceId, "Remote trace requires a premium license.  Ready to trial or upgrade?", RemoteTraceMessageType.TeaseTrial, "");
									completed = true;
									cancel.Cancel();
									break;
								// OK ends the request without sending anything from this point.
								// completed = true stops the cleanup from reporting a failure.
								case RemoteTraceResponseType.OK:
									completed = true;
									cancel.Cancel();
									break;
								// Unknown responses leave the connection open, the same as
								// Authorized.
								default:
									break;
							}
							break;
					}
				}, cancel.Token);
		}

		/// <summary>
		/// Gets a converter suited to the trace, applies the dashboard's debug and trace log
		/// settings, and converts the trace together with its JS into a UI model. The model is then
		/// sent to the browser's remoteTraceData method. connection is typed object because the hub
		/// client proxy is dynamic.
		/// </summary>
		private static void RespondWithRemoteTrace(object connection, string traceId, SavedTrace trace)
		{
			BaseTraceConverter converter = trace.Trace.GetConverter();
			converter.PathClass = "text-info";

			converter.ShowDebugStatements = SettingsManager.DashSettings.DebugLogs;
			converter.ShowTraceStatements = SettingsManager.DashSettings.TraceLogs;
			converter.IsPrefix = true;

			// When the trace has no setAppName property value, appName is set to "Not set" before
			// conversion.
			if (string.IsNullOrEmpty(trace.Trace.GetProp("setAppName")))
			{
				trace.Trace.appName = "Not set";
			}

			UIProfileTrace newTrace = converter.Process(trace.Trace, trace.JS);
			newTrace.AddLinksToOtherRequests();

			((dynamic)connection).remoteTraceData(traceId, newTrace);
		}

		/// <summary>
		/// Logs the message and calls the browser's remoteTraceMessage method with the message type
		/// in lower case. The browser gets the same kind of type string as the status messages sent
		/// directly to the connection.
		/// </summary>
		private static void SendRemoteTraceUpdate(object connection, string traceId, string message, RemoteTraceMessageType type, string moreinfo)
		{
			Log.Info("SendRemoteTraceUpdate: " + message);
			((dynamic)connection).remoteTraceMessage(traceId, message, type.ToString().ToLower(), moreinfo);
		}
	}
}
