/*
 * Tests reading app settings through Configs and the shared SQL retry policy and failover in
 * TransientFaults. The failover test points both connection strings at loopback ports with nothing
 * listening, so each connect fails fast. The retry test throws SqlException objects built by
 * reflection in SqlError. It counts how many times the shared ConnectionRetryPolicy runs an
 * action, and checks the log lines for retried and non-retried errors.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Knock.Tools;
using Microsoft.Practices.TransientFaultHandling;
using Xunit;

namespace Knock.Tests
{
    // Settings, and retry and failover. No SQL Server here: the connections go to closed
    // loopback ports.
    public class SettingsAndRetryTests
    {
        [Fact]
        public void ConfigsReadAndConvertAppSettings()
        {
            // These values come from the test project's app settings.
            var configs = Configs.Current;
            Assert.True(configs.GetBoolean(Configs.Keys.General.EnableTransientFaultHandling));
            Assert.Equal(250, configs.GetInt(Configs.Keys.General.ClientTrimDataBatchSize));
            Assert.Equal(2.5m, configs.GetDecimalNullable("Rate"));
            // A missing key gives null from the nullable getters, 0 from GetInt and false from
            // GetBoolean, even with refresh.
            Assert.Null(configs.GetIntNullable("NoSuchSetting"));
            Assert.Equal(0, configs.GetInt("NoSuchSetting"));
            Assert.False(configs.GetBoolean("NoSuchSetting", refresh: true));
            // Passing true makes a missing key throw instead of returning a default.
            Assert.Throws<ConfigurationErrorsException>(() => configs.GetConfig("NoSuchSetting", true));
            Assert.Throws<ArgumentNullException>(() => Configs.GetStaticConfig(" "));
        }

        /// <summary>
        /// Records, in order, which connection string was requested and with which failover flag.
        /// </summary>
        private class FaultPolicy : IConnectionFaultPolicy
        {
            public readonly List<string> Calls = new List<string>();
            public string Primary, Secondary;

            public string GetConnectionString()
            {
                Calls.Add("primary");
                return Primary;
            }

            public string GetSecondaryConnection(bool dueToConnectionFailure = false)
            {
                Calls.Add("secondary:" + dueToConnectionFailure);
                return Secondary;
            }
        }

        private static string ClosedPort()
        {
            // Port 0 lets the system pick a free port. Stopping the listener leaves nothing bound,
            // so a connect is refused at once, and the 1-second connect timeout caps any wait.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "Data Source=127.0.0.1," + port + ";Connect Timeout=1;User ID=app;Password=secret";
        }

        [Fact]
        public void ConnectionFailsOverToSecondary()
        {
            var policy = new FaultPolicy { Primary = ClosedPort(), Secondary = ClosedPort() };
            var retries = new List<int>();
            EventHandler<RetryingEventArgs> onRetry = (s, e) => retries.Add(e.CurrentRetryCount);
            // The retry policy is static and shared, so the handler is removed in finally to keep
            // other tests from adding to this list.
            TransientFaults.ConnectionRetryPolicy.Retrying += onRetry;
            SqlConnection connection = null;
            try
            {
                // The primary fails, the secondary is requested once with the failure flag set,
                // and the secondary's exception reaches the caller.
                Assert.Throws<SqlException>(() => TransientFaults.GetConnection(policy, Configs.Current, false));
            }
            finally
            {
                TransientFaults.ConnectionRetryPolicy.Retrying -= onRetry;
            }
            Assert.Equal(new[] { "primary", "secondary:True" }, policy.Calls);
            // Mono's client reports a refused connection as error number 0, which is not transient.
            Assert.Empty(retries);
        }

        // Mono's SqlException has no public constructor; this builds one with the given number.
        internal static SqlException SqlError(int number)
        {
            // The error type, its collection and the exception factory are not public here, so
            // each is reached through non-public members.
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // Picks the shortest non-public SqlError constructor with at least 8 parameters.
            var ctor = typeof(SqlError).GetConstructors(flags).OrderBy(c => c.GetParameters().Length).First(c => c.GetParameters().Length >= 8);
            // Strings get "error N" so the number shows in logged messages; value types get
            // defaults and reference types get null.
            var args = ctor.GetParameters().Select(p => p.ParameterType == typeof(string) ? "error " + number : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
            // The first constructor parameter has to be the error number, which the retry strategy
            // reads.
            args[0] = number;
            var errors = (SqlErrorCollection)Activator.CreateInstance(typeof(SqlErrorCollection), true);
            typeof(SqlErrorCollection).GetMethod("Add", flags).Invoke(errors, new[] { ctor.Invoke(args) });
            // The internal static factory builds the exception from the error collection and an
            // empty message.
            return (SqlException)typeof(SqlException).GetMethod("CreateException", BindingFlags.NonPublic | BindingFlags.Static, null,
                new[] { typeof(SqlErrorCollection), typeof(string) }, null).Invoke(null, new object[] { errors, "" });
        }

        [Fact]
        public void TransientErrorsAreRetriedOthersAreNot()
        {
            LogCapture.Start();
            // This is the same static policy the connection code uses.
            var policy = TransientFaults.ConnectionRetryPolicy;
            int attempts = 0;
            Assert.Throws<SqlException>(() => policy.ExecuteAction(() => { attempts++; throw SqlError(40613); }));
            // 4 attempts: the first run plus three retries, matching the "3x" in the logged retry
            // message.
            Assert.Equal(4, attempts);

            attempts = 0;
            Assert.Throws<SqlException>(() => policy.ExecuteAction(() => { attempts++; throw SqlError(2627); }));
            // A non-transient number is not retried: the action runs once and the exception
            // propagates.
            Assert.Equal(1, attempts);
            Assert.Contains(LogCapture.For(typeof(TransientFaults).FullName).Select(e => e.RenderedMessage), m => m.Contains("#retry; count: 3x") && m.Contains("exception: System.Data.SqlClient.SqlException"));
            // The strategy logs the non-transient error with the exception text, which carries the
            // "error 2627" string from SqlError.
            Assert.Contains(LogCapture.For("Knock.Tools.StackifyTransientStrategy").Select(e => e.RenderedMessage), m => m.StartsWith("#NonTransient #SQLConnectionError: SQL Error: NON Transient Error ... System.Data.SqlClient.SqlException") && m.Contains("error 2627"));
        }
    }
}
