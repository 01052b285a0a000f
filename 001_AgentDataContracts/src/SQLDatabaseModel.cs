using System.Collections.Generic;

namespace AgentDataContracts
{
    // these are MonDemandClient (N) to MonDemandCentralService (1) relationship
    // so ALL clients use this set of server data
    // allowing a central management system for the monitoring servers

    public class SQLDatabaseModel
    {
        /// <summary>
        /// No data contract attributes here, so this type is not part of the WCF data contracts in
        /// this group.
        /// </summary>
        public int SQLDatabaseID { get; set; }
        public string Description { get; set; }
        public string ServerAddress { get; set; }
        public string DatabaseName { get; set; }
        public int ClientCount { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int DatacenterLocationID { get;set;}
        public int RecordStatus { get; set; }
    }

    /// <summary>
    /// Wrapper list, serialized on the same terms as SQLDatabaseModel.
    /// </summary>
    public class SQLDatabaseListModel
    {
        public List<SQLDatabaseModel> SqlDatabases { get; set; }
    }
}
