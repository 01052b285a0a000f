// Stand-in for the Enterprise Library SQL Azure pieces of the transient fault handling block (not
// served here): the error detection strategy and the SqlConnection.OpenWithRetry extension.
using System;
using System.Data.SqlClient;
using Microsoft.Practices.TransientFaultHandling;

namespace Microsoft.Practices.EnterpriseLibrary.WindowsAzure.TransientFaultHandling.SqlAzure
{
    /// <summary>Counts timeouts and the SQL error numbers of a busy, throttled or unreachable server as transient.</summary>
    public class SqlAzureTransientErrorDetectionStrategy : ITransientErrorDetectionStrategy
    {
        private static readonly int[] TransientNumbers = { -2, 20, 64, 233, 1205, 10053, 10054, 10060, 10928, 10929, 40143, 40197, 40501, 40540, 40613 };

        public bool IsTransient(Exception ex)
        {
            var sql = ex as SqlException;
            if (sql == null)
                return ex is TimeoutException;
            foreach (SqlError error in sql.Errors)
                if (Array.IndexOf(TransientNumbers, error.Number) >= 0)
                    return true;
            return false;
        }
    }

    public static class SqlConnectionExtensions
    {
        public static void OpenWithRetry(this SqlConnection connection, RetryPolicy retryPolicy)
        {
            retryPolicy.ExecuteAction(connection.Open);
        }
    }
}
