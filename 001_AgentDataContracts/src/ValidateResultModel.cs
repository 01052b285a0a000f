/*
 * Reports whether the connection with ConnectionID is valid, with a message.
 */
using System;

namespace AgentDataContracts
{
  [Serializable]
  public class ValidateResultModel
  {
    public int ConnectionID { get; set; }
    public bool IsValid { get; set; }
    public string Message { get; set; }
  }
}
