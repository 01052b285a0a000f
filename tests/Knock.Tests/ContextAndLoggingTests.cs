/*
 * Tests request context providers, structured log4net helpers, a method-logging aspect, a
 * TextWriter that logs each write and a polling retry helper. Logging tests call LogCapture.Start
 * first and then read back only the events of the logger they expect, by its type's full name, so
 * events from other tests do not interfere. The aspect test calls the aspect hooks by hand in
 * entry, success, entry, exception order, reusing one arguments object.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Knock.Enums;
using Knock.Tools;
using Knock.Tools.ContextProvider;
using Knock.Tools.Tokens;
using Knock.Tools.Utility;
using log4net.Core;
using PostSharp.Aspects;
using Xunit;

namespace Knock.Tests
{
    // Context providers and structured log helpers; aspect log, debug text writer, polling retry.
    public class ContextAndLoggingTests
    {
        [Fact]
        public async Task CallContextFlowsToLaterWork()
        {
            // The constructor takes the user id first and the client id second: 5 comes back as
            // UserId and 7 as ClientId.
            var provider = new CallContextProvider(5, 7, true, "10.0.0.1");

            var inTask = await Task.Run(() => provider.ClientId + ":" + provider.UserId + ":" + provider.IsSuperUser + ":" + provider.SourceIpAddress);
            // A provider built inside another task must not change what the first provider reports
            // afterwards, as the next assertions check.
            await Task.Run(() => new CallContextProvider(1, 2));

            Assert.Equal("7:5:True:10.0.0.1", inTask);
            Assert.Equal(7, provider.ClientId);
            // A super user is authorized even for the default permission.
            Assert.True(provider.IsAuthorized(default(PermissionType)));
        }

        /// <summary>
        /// Stub mechanism: it reads "client:link" text as a link token, reports every token valid
        /// and leaves protected data unchanged.
        /// </summary>
        private class Mechanism : ITokenMechansim
        {
            public TokenType TokenType { get { return TokenType.MachineKeyToken; } }
            public string BuildToken(IToken input) { throw new NotSupportedException(); }
            public bool IsValid(IToken input) { return true; }
            public string Protect(string data, Encoding encoding = null) { return data; }
            public string Unprotect(string data, Encoding encoding = null) { return data; }

            public IToken GetToken(string token)
            {
                var parts = token.Split(':');
                return new LinkTokenModel { ClientId = int.Parse(parts[0]), LinkId = int.Parse(parts[1]) };
            }
        }

        [Fact]
        public void LinkTokenContextAcceptsOnlyWholeTokens()
        {
            LogCapture.Start();
            var direct = new LinkTokenContextProvider(7, 3);
            // The test expects "7:-2" from ToString here, so the link id 3 is not part of this
            // text.
            Assert.Equal("7:-2", direct.ToString());
            Assert.Equal(3, direct.GetLinkId());
            Assert.True(direct.IsValid());
            // A link-token context grants no permission, not even the default one.
            Assert.False(direct.IsAuthorized(default(PermissionType)));

            var parsed = new LinkTokenContextProvider("9:4", new Mechanism());
            Assert.Equal(9, parsed.ClientId);
            Assert.Equal(4, parsed.GetLinkToken().LinkId);

            // A parsed link id of 0 is refused even though the mechanism calls every token valid.
            var refused = new LinkTokenContextProvider("9:0", new Mechanism());
            Assert.False(refused.IsValid());
            // A refused token reports int.MinValue as its link id.
            Assert.Equal(int.MinValue, refused.GetLinkId());
            var logged = LogCapture.For(typeof(LinkTokenContextProvider).FullName).Select(e => e.RenderedMessage).ToList();
            // The refusal is logged as text plus JSON naming the provider type; ClientId is 0
            // there, so the parsed client 9 is not kept.
            Assert.Contains(logged, m => m.Contains("LinkId not greater than zero") && m.Contains("\"Type\":\"LinkTokenContextProvider\"") && m.Contains("\"ClientId\":0"));
        }

        [Fact]
        public void LogHelpersCarryDataAndException()
        {
            LogCapture.Start();
            var log = log4net.LogManager.GetLogger(typeof(ContextAndLoggingTests));
            var error = new InvalidOperationException("boom");

            // This overload renders the message, a space and the data object as JSON, and attaches
            // the exception to the event.
            log.Warn("#Upload failed", new { File = "a.log", Size = 12 }, error);

            var e = LogCapture.For(typeof(ContextAndLoggingTests).FullName).Last();
            Assert.Equal(Level.Warn, e.Level);
            Assert.Equal("#Upload failed {\"File\":\"a.log\",\"Size\":12}", e.RenderedMessage);
            Assert.Same(error, e.ExceptionObject);
        }

        /// <summary>
        /// Target method for the aspect; its ToString supplies the this={worker} text in the log
        /// lines.
        /// </summary>
        public class Worker
        {
            public int Add(int a, int? b) { return a + (b ?? 0); }
            public override string ToString() { return "worker"; }
        }

        [Fact]
        public void AspectLogsEntryExitAndException()
        {
            LogCapture.Start();
            var aspect = new AspectLogAttribute();
            // CompileTimeInitialize must run before the hooks; it supplies the method whose full
            // name appears in each line.
            aspect.CompileTimeInitialize(typeof(Worker).GetMethod("Add"), new AspectInfo());
            // Arguments render in braces, and a null argument renders as a bare null.
            var args = new MethodExecutionArgs(new Worker(), new Arguments(2, null));

            // Entry, success and exception lines are prefixed "+", "-" and "!" and go to the
            // logger named after the declaring type.
            aspect.OnEntry(args);
            args.ReturnValue = 2;
            aspect.OnSuccess(args);
            aspect.OnEntry(args);
            args.Exception = new ArgumentException("bad");
            // The exception line is logged at Error level with the exception attached, which the
            // last two assertions check.
            aspect.OnException(args);

            var events = LogCapture.For(typeof(Worker).FullName);
            var name = typeof(Worker).FullName + ".Add(this={worker}, {2}, null)";
            Assert.Equal(new[] { "+ Entering " + name, "- Exiting " + name + " with value {2}", "+ Entering " + name, "! Exiting " + name + " with exception ArgumentException: bad" },
                events.Select(e => e.RenderedMessage));
            Assert.Equal(Level.Error, events.Last().Level);
            Assert.Same(args.Exception, events.Last().ExceptionObject);
        }

        public class SqlTrace
        {
        }

        [Fact]
        public void DebugWriterLogsEachWrite()
        {
            LogCapture.Start();
            // Each Write call becomes one event under the logger named after the type argument;
            // WriteLine(42) logs "42" with no line break.
            var writer = new DebugLog4NetTextWriter<SqlTrace>();
            writer.Write("select 1");
            writer.WriteLine(42);
            writer.Write("abc".ToCharArray(), 1, 2);

            Assert.Equal(new[] { "select 1", "42", "bc" }, LogCapture.For(typeof(SqlTrace).FullName).Select(e => e.RenderedMessage));
            // ToString returns the most recent written text, not the whole history.
            Assert.Equal("bc", writer.ToString());
        }

        [Fact]
        public void UntilTrueRetriesUntilSuccessOrTimeout()
        {
            int calls = 0;
            // The condition is polled every 10 ms until it returns true, here on the third call.
            Assert.True(Retry.UntilTrue(() => ++calls == 3, TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(10)));
            Assert.Equal(3, calls);

            calls = 0;
            // With 100 ms allowed and 20 ms between calls, only a handful of calls fit before
            // false is returned; the range allows for timer jitter.
            Assert.False(Retry.UntilTrue(() => ++calls < 0, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(20)));
            Assert.InRange(calls, 2, 10);

            calls = 0;
            // A zero timeout still gets one call, and false returns without waiting the 5-second
            // interval.
            Assert.False(Retry.UntilTrue(() => ++calls < 0, TimeSpan.Zero, TimeSpan.FromSeconds(5)));
            Assert.Equal(1, calls);
        }
    }
}
