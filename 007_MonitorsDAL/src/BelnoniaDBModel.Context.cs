/*
 * Entity Framework 6 context over a SQLite database whose model is loaded from compiled
 * conceptual, storage and mapping metadata rather than built from these classes. It exposes one
 * DbSet per mapped table, and all queries and saves go through the inherited DbContext members.
 * Because OnModelCreating throws, every instance must carry the metadata-bearing connection string
 * that the parameterless constructor supplies.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace Monitors.DAL
{
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;

    public class BelnoniaDBContext : DbContext
    {
        public BelnoniaDBContext()
            : base("metadata=res://*/BelnoniaDB.csdl|res://*/BelnoniaDB.ssdl|res://*/BelnoniaDB.msl;provider=System.Data.SQLite.EF6;provider connection string=\"data source=|DataDirectory|belnonia.db\"")
        {
        }
    
        /// <summary>
        /// EF calls this only when it would build a code-first model. Throwing
        /// UnintentionalCodeFirstException makes the context fail outright if the metadata is
        /// missing, instead of inferring a wrong schema by convention.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            throw new UnintentionalCodeFirstException();
        }
    
        /// <summary>
        /// DbContext assigns these public-setter sets when it is constructed. They are virtual so a
        /// derived or test context can replace them.
        /// </summary>
        public virtual DbSet<AgentConfig> AgentConfig { get; set; }
        public virtual DbSet<AzureStorage> AzureStorage { get; set; }
        public virtual DbSet<ClientDevice> ClientDevice { get; set; }
        public virtual DbSet<ClientDeviceApplication> ClientDeviceApplication { get; set; }
        public virtual DbSet<ClientDeviceDrive> ClientDeviceDrive { get; set; }
        public virtual DbSet<ClientDeviceNIC> ClientDeviceNIC { get; set; }
        public virtual DbSet<ClientDeviceProcess> ClientDeviceProcess { get; set; }
        public virtual DbSet<ClientDeviceService> ClientDeviceService { get; set; }
        public virtual DbSet<ClientDeviceTask> ClientDeviceTask { get; set; }
        public virtual DbSet<ClientDeviceWebApp> ClientDeviceWebApp { get; set; }
        public virtual DbSet<ClientDeviceWebAppPool> ClientDeviceWebAppPool { get; set; }
        public virtual DbSet<ClientDeviceWebsite> ClientDeviceWebsite { get; set; }
        public virtual DbSet<ClientMask> ClientMask { get; set; }
        public virtual DbSet<Monitor> Monitor { get; set; }
        public virtual DbSet<MonitorResultCache> MonitorResultCache { get; set; }
        public virtual DbSet<ServiceUrls> ServiceUrls { get; set; }
        public virtual DbSet<WebSiteLogStatus> WebSiteLogStatus { get; set; }
        public virtual DbSet<WebSiteLogUploadQueue> WebSiteLogUploadQueue { get; set; }
        public virtual DbSet<WebSiteLogUrlUploadQueue> WebSiteLogUrlUploadQueue { get; set; }
        public virtual DbSet<ClientAgentSettings> ClientAgentSettings { get; set; }
        public virtual DbSet<ClientDeviceAuth> ClientDeviceAuth { get; set; }
        public virtual DbSet<ClientSettings> ClientSettings { get; set; }
        public virtual DbSet<ServiceNamespace> ServiceNamespace { get; set; }
        public virtual DbSet<BelnoniaVersionInfo> BelnoniaVersionInfo { get; set; }
        public virtual DbSet<ClientDeviceApplicationConfigFile> ClientDeviceApplicationConfigFile { get; set; }
        public virtual DbSet<ClientDeviceApplicationLogLocation> ClientDeviceApplicationLogLocation { get; set; }
        public virtual DbSet<MonitorResultQueue> MonitorResultQueue { get; set; }
        public virtual DbSet<ClientDeviceLogCollector> ClientDeviceLogCollector { get; set; }
        public virtual DbSet<TransactionSetting> TransactionSetting { get; set; }
        public virtual DbSet<SqlQueryCache> SqlQueryCache { get; set; }
    }
}
