/*
 * Describes a user's identity and login together with the clients the user can reach, one
 * ClientAccessRecord per client; the list is null until assigned.
 */
using System.Collections.Generic;

namespace AgentDataContracts
{
  public class UserAccessModel
  {
    public int UserID { get; set; }
    public string EmailAddress { get; set; }
    public string Password { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public List<ClientAccessRecord> ClientAccess { get; set; }
  }
}
