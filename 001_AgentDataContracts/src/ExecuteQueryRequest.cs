/*
 * Describes one query to run: the data connection and stored login IDs, the server, database and
 * SQL text, the requesting user, whether it is limited by query plan, and where results are
 * uploaded.
 */
using System;

namespace AgentDataContracts
{
  [Serializable]
  public class ExecuteQueryRequest
  {
    public int ClientDataConnectionID { get; set; }
    public int ClientDeviceAuthID { get; set; }
    public int ClientQueryRequestID { get; set; }
    public string DatabaseName { get; set; }
    public short DataConnectionTypeID { get; set; }
    public string UploadUrl { get; set; }
    public bool LimitByQueryPlan { get; set; }
    public int RequestedByUserID { get; set; }
    public string ServerAddress { get; set; }
    public string SQLStatement { get; set; }
    /// <summary>
    /// The login here sits in fields named as encrypted, unlike the plain UserID and Password of
    /// ExecuteQueryMonitor.
    /// </summary>
    public string EncryptedUserID { get; set; }
    public string EncryptedPassword { get; set; }
  }
}
