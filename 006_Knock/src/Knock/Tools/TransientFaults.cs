using log4net;
using Microsoft.Practices.EnterpriseLibrary.WindowsAzure.TransientFaultHandling.SqlAzure;
using Microsoft.Practices.TransientFaultHandling;
using System;
using System.Data;
using System.Data.SqlClient;

namespace Knock.Tools
{
    public static class TransientFaults
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TransientFaults));
        private static readonly RetryPolicy CommandPolicy = GetCommandRetryPolicy();
        public static RetryPolicy ConnectionRetryPolicy = GetConnectionRetryPolicy();
        private static bool? _useFaultBlock;

        /// <summary>
        /// Gets the retry policy for SQL Commands
        /// </summary>
        public static RetryPolicy CommandRetryPolicy
        {
            get { return CommandPolicy; }
        }

        /// <summary>
        /// Sets the retry policy to be used by the raptor sql connection
        /// </summary>
        /// <returns></returns>
        private static RetryPolicy GetConnectionRetryPolicy()
        {
            // Three retries. The first is immediate, then waits back off from 300 ms by steps of
            // 500 ms, capped at one second.
            RetryStrategy retryStrategy = new ExponentialBackoff(3, TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(500))
            {
                FastFirstRetry = true
            };

            var policy = new RetryPolicy<StackifyTransientStrategy>(retryStrategy);

            policy.Retrying += (sender, args) =>
            {
                string message = String.Format("#sql connection #retry; count: {0}x, delay: {1:0.000}s, exception: {2}",
                    args.CurrentRetryCount, args.Delay.TotalSeconds, args.LastException);
                Log.Debug(message);
            };

            return policy;
        }

        /// <summary>
        /// Sets the retry policy to be used for the raptor sql command/execution
        /// </summary>
        /// <returns></returns>
        private static RetryPolicy GetCommandRetryPolicy()
        {
            // Command retries: three tries, one millisecond apart, for errors the SQL Azure
            // strategy counts as transient.
            RetryStrategy retryStrategy = new FixedInterval(3, TimeSpan.FromMilliseconds(1));
            var policy = new RetryPolicy<SqlAzureTransientErrorDetectionStrategy>(retryStrategy);
            policy.Retrying += (sender, args) =>
            {
                string message = String.Format("#sql command #retry; count: {0}x, delay: {1:0.000}s, exception: {2}",
                    args.CurrentRetryCount, args.Delay.TotalSeconds, args.LastException);
                Log.Debug(message);
            };

            return policy;
        }

        /// <summary>
        /// Indicates whether to use the fault block. E.g. in unit test scenarios, we want to disable this
        /// because it causes pauses in the code.
        /// </summary>
        private static bool UseFaultBlock
        {
            get
            {
                // Read once, then cached for the life of the process. It defaults to off.
                if (!_useFaultBlock.HasValue)
                    _useFaultBlock = Configs.Current.GetBoolean(Configs.Keys.General.EnableTransientFaultHandling);
                return _useFaultBlock.Value;
            }
        }

        /// <summary>
        /// Gets and opens sql connection with retry policy from configuration
        /// </summary>
        /// <returns>SQL Connection</returns>
        public static IDbConnection GetConnection(string connStr, IConfig config)
        {
            // With the fault block off, the connection is returned unopened and the caller must
            // open it.
            if (UseFaultBlock)
            {
                var connection = new SqlConnection(connStr);
                connection.OpenWithRetry(ConnectionRetryPolicy);
                return connection;
            }
            return new SqlConnection(connStr);
        }

        /// <summary>
        /// Returns a sql connection using the providing fault policy with failover support.
        /// </summary>
        /// <param name="connectionFaultPolicy">Connection fault policy details</param>
        /// <returns>The SQL Connection</returns>
        public static IDbConnection GetConnection(IConnectionFaultPolicy connectionFaultPolicy, IConfig config, bool isReadonlyQuery)
        {
            string connStr = connectionFaultPolicy.GetConnectionString();
            // With the fault block off, there is no failover, and the connection returned by the
            // other overload is left unopened.
            if (UseFaultBlock)
            {
                var connection = new SqlConnection(connStr);
                connection.OpenWithRetryAndFailover(ConnectionRetryPolicy, connectionFaultPolicy);
                return connection;
            }

            return GetConnection(connStr, config);
        }

        /// <summary>
        /// Opens a connection in the Sql Server.
        /// </summary>
        public static void OpenWithRetryAndFailover(this IDbConnection connection, IConnectionFaultPolicy connectionFaultPolicy)
        {
            OpenWithRetryAndFailover(connection, ConnectionRetryPolicy, connectionFaultPolicy);
        }

        /// <summary>
        /// Opens a connection in the Sql Server.
        /// </summary>
        public static void OpenWithRetryAndFailover(this IDbConnection connection, RetryPolicy retryPolicy, IConnectionFaultPolicy connectionPolicy)
        {
            // A null policy means a single attempt.
            retryPolicy = retryPolicy ?? RetryPolicy.NoRetry;

            try
            {
                retryPolicy.ExecuteAction(connection.Open);
            }
            catch (SqlException e)
            {
                // Only a SqlException triggers the fallback to the secondary connection with
                // readonly intent. Other exceptions propagate right away.
                Log.Info("#SqlConnectionFailure for primary. Attempting to use readonly connection.", e);

                try
                {
                    // The connection string is replaced, so after a failover the connection stays
                    // pointed at the secondary.
                    connection.ConnectionString = connectionPolicy.GetSecondaryConnection(dueToConnectionFailure: true);

                    retryPolicy.ExecuteAction(connection.Open);
                }
                catch (SqlException e1)
                {
                    Log.Fatal("#SqlConnectionFailure for secondary. Unable access any of the configured data sources for the provided connection fault policy.", e1);
                    // Rethrows the secondary's failure. The primary's error is only logged.
                    throw;
                }
            }
        }
    }
}
