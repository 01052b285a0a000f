/*
 * Shapes of a user lookup reply: a success flag, message and email around a PrefixUser holding the
 * user id and optional account and license-mode values.
 */
namespace DevDash.PelleVik
{
    public class PrefixUser
    {
        public string UserID { get; set; }
        public bool? IsStackifyAccount { get; set; }
        public short? UserLicenseMode { get; set; }
        public short? DeviceLicenseMode { get; set; }
    }

    public class PrefixUserResponse
    {
        public PrefixUser UserInfo { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Email { get; set; }
    }
}
