/*
 * Carries an email address, a token and whether to send the token.
 */
namespace Profiler.Models
{
    public class EmailVerificationRequest
    {
        public string Email { get; set; }
        public string Token { get; set; }
        public bool SendToken { get; set; }
    }
}
