/*
 * Stores one name/value setting row for an agent, with nullable fields for the user who created
 * and last edited it and when.
 */
using System;

namespace Monitors.DAL
{
    public class ClientAgentSettings
    {
        public int ClientAgentSettingsID { get; set; }
        public int AgentID { get; set; }
        public string SettingName { get; set; }
        public string SettingValue { get; set; }
        public int? CreatedByUserID { get; set; }
        public DateTime? CreatedTime { get; set; }
        public int? LastEditByUserID { get; set; }
        public DateTime? LastEditTime { get; set; }
    }
}
