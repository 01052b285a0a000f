/*
 * Holds one named setting value for a client, with creator and last-editor user IDs and times that
 * are nullable, so a row nobody has edited keeps them null.
 */
using System;

namespace AgentDataContracts
{
  [Serializable]
  public class ClientSettingsModel
  {
    public int ClientSettingsID { get; set; }
    public int ClientID { get; set; }
    public string SettingName { get; set; }
    public string SettingValue { get; set; }
    public int? CreatedByUserID { get; set; }
    public DateTime? CreatedTime { get; set; }
    public int? LastEditByUserID { get; set; }
    public DateTime? LastEditTime { get; set; }
  }
}
