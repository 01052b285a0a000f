using System;
using System.Data.SqlClient;
using log4net;
using Microsoft.Practices.TransientFaultHandling;

namespace Knock.Tools {
    /// <summary>
    /// Tells the transient fault handling library which SQL failures are worth retrying, and logs
    /// each error it inspects.
    /// </summary>
    internal class StackifyTransientStrategy : ITransientErrorDetectionStrategy {
        private static readonly ILog log = LogManager.GetLogger(typeof(StackifyTransientStrategy));

        /// <summary>
        /// Any one recognised error number in the collection makes the answer true; errors with
        /// other numbers are only logged. Non-SQL exceptions are not inspected.
        /// </summary>
        bool ITransientErrorDetectionStrategy.IsTransient(Exception ex) {
            bool result = false;
            if (ex != null) {
                if (ex is SqlException) {
                    foreach (SqlError err in (ex as SqlException).Errors) {
                        // Every error in the collection is visited, so one exception can write
                        // several log entries.
                        switch (err.Number) {
                            // SQL Error Code: 40613
                            // Database XXXX on server YYYY is not currently available. 
                            // Please retry the connection later. If the problem persists, contact customer support, 
                            // and provide them the session tracing ID of ZZZZZ.
                            case 40613:
                                Log("SQL Error: The database is currently unavailable.", ex);
                                result = true;
                                break;

                            // SQL Error Code: 40501
                            // The service is currently busy. Retry the request after 10 seconds. 
                            // Code: (reason code to be decoded).
                            case 40501:
                                Log("SQL Error: The server is busy.", ex);
                                result = true;
                                break;

                            // SQL Error Code: 40197
                            // The service has encountered an error processing your request. Please try again.
                            // Error code %d. 
                            // You may receive this error due to heavy loads on the server. Please wait a few minutes 
                            // before you try again.
                            case 40197:
                                Log("SQL Error: The service encountered an error processing your request.", ex);
                                result = true;
                                break;

                            case 40143:
                                Log("SQL Error: Connection could not be initialized.", ex);
                                result = true;
                                break;

                            // Sql Exception: A connection was successfully established with the server, but then an error occurred 
                            // during the login process. (provider: TCP Provider, error: 0 - An existing connection was forcibly closed by the remote host.)
                            case 64:
                                Log("SQL Error: An error occurred during login.", ex);
                                result = true;
                                break;

                            // SQL Exception: A connection was successfully established with the server, but then an error occurred 
                            // during the pre-login handshake. 
                            // (provider: TCP Provider, error: 0 - An existing connection was forcibly closed by the remote host.)
                            case 233:
                                Log("SQL Error: Connection initialization error.", ex);
                                result = true;
                                break;

                            // SQL Exception: An existing connection was forcibly closed by the remote host
                            case 10054:
                                Log("SQL Error: A transport-level error occurred when sending the request to the server.", ex);
                                result = true;
                                break;

                            // SQL Exception: A transport-level error has occurred when receiving results from the server. 
                            // An established connection was aborted by the software in your host machine.
                            case 10053:
                                Log("SQL Error: A transport-level error occurred when receiving results from the server.", ex);
                                result = true;
                                break;

                            // SQL Error Code: -2
                            // Timeout expired.  The timeout period elapsed prior to completion of the operation or the server is not responding.
                            case -2:
                                Log("SQL Error: Timeout expired Retrying ...", ex);
                                result = true;
                                break;

                            // SQL Error Code: 1205
                            // Transaction (Process ID %d) was deadlocked on resources with another process and has been chosen as 
                            // the deadlock victim. Rerun the transaction
                            case 1205: // Deadlock
                                Log("SQL Error: Deadlock condition Retrying ...", ex);
                                result = true;
                                break;

                            // SQL Error Code: 10060
                            // A network-related or instance-specific error occurred while establishing a connection to SQL Server.
                            // The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server 
                            // is configured to allow remote connections
                            case 10060: // Network or instance-specific error
                                Log("SQL Error: Network or instance-specific error.", ex);
                                result = true;
                                break;
                            default:
                                LogNonTransient("SQL Error: NON Transient Error ...", ex);
                                break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Entries go out at Debug level, so they only appear when log4net is set to Debug.
        /// </summary>
        private void Log(string msg, Exception ex) {
            log.Debug(string.Format("#Transient #SQLConnectionError: {0} {1}", msg, ex));
        }

        private void LogNonTransient(string msg, Exception ex) {
            log.Debug(string.Format("#NonTransient #SQLConnectionError: {0} {1}", msg, ex));
        }
    }
}
