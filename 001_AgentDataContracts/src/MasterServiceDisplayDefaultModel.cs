/*
 * Maps a service name and type to its display name and a default for whether it is shown.
 */
using System;

namespace AgentDataContracts
{
  [Serializable]
  public class MasterServiceDisplayDefaultModel
  {
    public int ServiceItemID { get; set; }
    public int ServiceTypeID { get; set; }
    public string ServiceType { get; set; }
    public string ServiceName { get; set; }
    public string ServiceDisplayName { get; set; }
    /// <summary>
    /// Nullable, so having no default stays distinct from false.
    /// </summary>
    public Boolean? IsDisplayedDefault { get; set; }
  }
}
