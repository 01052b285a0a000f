/*
 * Holds account email, license, function type and expiration; UpgradeLink defaults to
 * Uris.UpgradeLink unless reassigned.
 */
using Profiler.Models;
using System;

namespace DevDash.Models
{
	public class AccountInfo
	{
		public string Email { get; set; }
		public LicenseType License { get; set; }
		public AvailableFunctionType FunctionType { get; set; }
		public DateTimeOffset? LicenseExpiration { get; set; }
		public string UpgradeLink { get; set; } = Uris.UpgradeLink;
	}
}
