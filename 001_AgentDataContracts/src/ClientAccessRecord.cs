/*
 * Pairs a client's ID and name with a nullable user access type and a service password.
 */
namespace AgentDataContracts
{
  public class ClientAccessRecord
  {
    public int ClientID { get; set; }
    public short? UserAccessTypeID { get; set; }
    public string  ClientName { get; set; }
    public string ServicePassword { get; set; }
  }
}
