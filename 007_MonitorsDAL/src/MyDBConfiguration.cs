using System;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;

namespace Monitors.DAL
{
    /// <summary>
    /// Code-based Entity Framework configuration for the local SQL Server Compact database.
    /// </summary>
    public class MyDBConfiguration : DbConfiguration
    {
        public MyDBConfiguration()
        {
            // Both registrations use the SQL Server Compact 4.0 provider name, so they only apply
            // to connections using that provider.
            SetProviderServices("System.Data.SqlServerCe.4.0", System.Data.Entity.SqlServerCompact.SqlCeProviderServices.Instance);
            // Failed operations are retried up to 3 times, with at most 5 seconds between
            // attempts.
            SetExecutionStrategy("System.Data.SqlServerCe.4.0", () => new SqlAzureExecutionStrategy(3, TimeSpan.FromSeconds(5)));
        }

    }
}
