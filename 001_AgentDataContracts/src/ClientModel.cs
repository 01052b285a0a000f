namespace AgentDataContracts
{
    /// <summary>
    /// Client record holding the IDs of the resources assigned to it.
    /// </summary>
    public class ClientModel
    {
		/// <summary>
		/// ClientID
		/// </summary>
        public int ClientID { get; set; }

		/// <summary>
		/// ClientName
		/// </summary>
        public string ClientName { get; set; }

		/// <summary>
		/// SQLDatabaseID
		/// </summary>
        public int SQLDatabaseID { get; set; }

		/// <summary>
		/// ServiceNamespaceID
		/// </summary>
        public int ServiceNamespaceID { get; set; }

		/// <summary>
		/// PusherConfigID
		/// </summary>
        public int PusherConfigID { get; set; }

		/// <summary>
		/// AzureStorageID
		/// </summary>
        public int AzureStorageID { get; set; }

		/// <summary>
		/// PrimaryAddressID
		/// </summary>
        public int PrimaryAddressID { get; set; }

		/// <summary>
		/// CacheID
		/// </summary>
        public int CacheID { get; set; }

		/// <summary>
		/// DataLocationID
		/// </summary>
        public int DataLocationID { get; set; }

		/// <summary>
		/// RecordStatus
		/// </summary>
        public int RecordStatus { get; set; }
    }
}
