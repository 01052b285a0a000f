/*
 * Per-URL transaction settings row holding an Apdex target, tracking and error-collection
 * switches, and optional resource-group GUIDs. Every setting is nullable, so an unset value stays
 * distinct from false or zero.
 */
using System;

namespace Monitors.DAL
{
    public class TransactionSetting
    {
        public int TransactionSettingID { get; set; }
        public string UrlKey { get; set; }
        public Nullable<decimal> ApdexTarget { get; set; }
        public Nullable<bool> ExcludeFromAppTotals { get; set; }
        public Nullable<bool> DoNotTrack { get; set; }
        public Nullable<System.Guid> AppName_ResourceGroupID { get; set; }
        public Nullable<System.Guid> AppEnv_ResourceGroupID { get; set; }
        public Nullable<bool> DoNotCollectErrors { get; set; }
    }
}
