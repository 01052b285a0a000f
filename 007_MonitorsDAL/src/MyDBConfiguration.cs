using System;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.IO;
using System.Linq;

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
            // The store's SQL calls ISNULL(a, b), which SQLite lacks; every connection gets it.
            SQLiteFunction.RegisterFunction("ISNULL", 2, FunctionType.Scalar, null,
                (SQLiteInvokeDelegate)((name, args) => args[0] is DBNull ? args[1] : args[0]), null);
            SetDatabaseInitializer(new CreateTablesInNewFile());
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
