/*
 * Stores one name/value setting row for a client, keyed by a required ClientID, with the same
 * nullable created-by and last-edit fields as ClientAgentSettings.
 */
using System;

namespace Monitors.DAL
{
    public class ClientSettings
    {
        public int ClientSettingsID { get; set; }
        public int ClientID { get; set; }
        public string SettingName { get; set; }
        public string SettingValue { get; set; }
        public int? CreatedByUserID { get; set; }
        public DateTime? CreatedTime { get; set; }
        public int? LastEditByUserId { get; set; }
        public DateTime? LastEditTime { get; set; }
    }
}
