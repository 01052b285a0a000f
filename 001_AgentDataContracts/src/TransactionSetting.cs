/*
 * Holds the transaction options for one URL key: an Apdex target, resource group IDs for app name
 * and environment, and tracking and error-collection flags. Each is nullable, so an unset option
 * stays distinct from false.
 */
using System;

namespace AgentDataContracts {
  public class TransactionSetting {

    public int TransactionSettingID { get; set; }
    public String UrlKey { get; set; }
    public Decimal? ApdexTarget { get; set; }
    public Boolean? ExcludeFromAppTotals { get; set; }
    public Boolean? DoNotTrack { get; set; }
    public Guid? AppName_ResourceGroupID { get; set; }
    public Guid? AppEnv_ResourceGroupID { get; set; }
    public Boolean? DoNotCollectErrors { get; set; }
  }
}
