/*
 * Holds one transaction setting as plain properties; each nullable member stays null until
 * assigned, keeping null distinct from an explicit false or zero.
 */
using System;

namespace PrileRix.Core.Models
{
	public class TransactionSetting
	{
		public int TransactionSettingID	{ get; set; }
		public string UrlKey { get; set; }
		public decimal? ApdexTarget	{ get; set; }
		public bool? ExcludeFromAppTotals { get; set; }
		public bool? DoNotTrack	{ get; set; }
		public Guid? AppName_ResourceGroupID { get; set; }
		public Guid? AppEnv_ResourceGroupID { get; set; }
		public bool? DoNotCollectErrors { get; set; }
	}
}
