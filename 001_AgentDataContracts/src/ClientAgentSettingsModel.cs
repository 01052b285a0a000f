/*
 * Holds one named setting value for a client and agent pair, with nullable creator and last-editor
 * user IDs and times.
 */
using System;

namespace AgentDataContracts
{
  /// <summary>
  /// Passing false makes any use a build warning rather than an error, so code that still uses the
  /// type keeps building.
  /// </summary>
  [Obsolete("This isn't used",false)]
  [Serializable]
  public class ClientAgentSettingsModel
  {
    public int ClientAgentSettingsID { get; set; }
    public int ClientID { get; set; }
    public int AgentID { get; set; }
    public string SettingName { get; set; }
    public string SettingValue { get; set; }
    public int? CreatedByUserID { get; set; }
    public DateTime? CreatedTime { get; set; }
    public int? LastEditByUserID { get; set; }
    public DateTime? LastEditTime { get; set; }
  }
}
