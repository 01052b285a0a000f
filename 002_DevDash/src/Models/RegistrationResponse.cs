/*
 * Carries a registration outcome: success flag, message, device id, version and the account's
 * AccountInfo.
 */
namespace DevDash.Models
{
	public class RegistrationResponse
	{
		public AccountInfo Account { get; set; }
		public bool Success { get; set; }
		public string Message { get; set; }
		public bool TryInBrowser { get; set; }
		public string DeviceID { get; set; }
		public string Version { get; set; }

	}
}
