/*
 * Carries a connection's ID, type, server, database and encrypted login for a validity check.
 * ValidateResultModel has a matching ConnectionID.
 */
using System;

namespace AgentDataContracts
{
  [Serializable]
  public class ValidateQueryConnection
  {
    public int ConnectionID { get; set; }
    public short DataConnectionTypeID { get; set; }
    public string ServerAddress { get; set; }
    public string DatabaseName { get; set; }
    public string EncryptedUserID { get; set; }
    public string EncryptedPassword { get; set; }
  }
}
