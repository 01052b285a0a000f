using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.Interception;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Monitors.DAL
{
    /// <summary>
    /// Code-based Entity Framework configuration for the local SQLite database file.
    /// </summary>
    public class MyDBConfiguration : DbConfiguration
    {
        public MyDBConfiguration()
        {
            // The model names the EF6 provider; the connections it opens are System.Data.SQLite ones,
            // so both invariant names resolve to the same provider services.
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            var services = (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices));
            SetProviderServices("System.Data.SQLite", services);
            SetProviderServices("System.Data.SQLite.EF6", services);
            SetProviderFactoryResolver(new SQLiteFactoryResolver());
            AddInterceptor(new IsNullAsIfNull());
            SetDatabaseInitializer(new CreateTablesInNewFile());
        }

        /// <summary>
        /// The .NET Standard build of System.Data.SQLite that loads here does not report its factory
        /// from a connection, so Entity Framework is told it.
        /// </summary>
        private class SQLiteFactoryResolver : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection)
            {
                return connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
            }
        }

        /// <summary>
        /// The store's SQL calls ISNULL(a, b). In SQLite ISNULL is a keyword (the postfix "a ISNULL"),
        /// so no function of that name can be called unquoted; SQLite's IFNULL(a, b) does the same.
        /// </summary>
        private class IsNullAsIfNull : DbCommandInterceptor
        {
            public override void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
            {
                command.CommandText = Regex.Replace(command.CommandText, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            }
        }

        /// <summary>
        /// Runs the schema embedded in this assembly (BelnoniaDB.sql) when the database file is new,
        /// that is, holds no table yet.
        /// </summary>
        private class CreateTablesInNewFile : IDatabaseInitializer<BelnoniaDBContext>
        {
            public void InitializeDatabase(BelnoniaDBContext context)
            {
                if (context.Database.SqlQuery<long>("SELECT count(*) FROM sqlite_master WHERE type = 'table'").Single() > 0)
                {
                    return;
                }
                using (var schema = new StreamReader(typeof(MyDBConfiguration).Assembly.GetManifestResourceStream("BelnoniaDB.sql")))
                {
                    context.Database.ExecuteSqlCommand(schema.ReadToEnd());
                }
            }
        }
    }
}
