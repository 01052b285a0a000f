/*
 * Token register and auth responses, each built through success and failure factories.
 */
using System;

namespace Profiler.Models
{
	public class TokenRegisterResponse : ResponseBase
	{
		public static TokenRegisterResponse CreateSuccess(Guid authToken, string userId, string bearerToken)
		{
			// Sets Success to true together with all three token values.
			return new TokenRegisterResponse { AuthToken = authToken, UserId = userId, BearerToken = bearerToken, Success = true };
		}

		public static TokenRegisterResponse CreateFailure()
		{
			// A failure leaves every token field null and Success false.
			return new TokenRegisterResponse { AuthToken = null, UserId = null, BearerToken = null, Success = false };
		}

		public Guid? AuthToken { get; set; }
		public String BearerToken { get; set; }
		public String UserId { get; set; }
	}

	public class TokenAuthResponse : ResponseBase
	{
		public static TokenAuthResponse CreateSuccess(string token, string email)
		{
			return new TokenAuthResponse { EmailAddress = email, Token = token, Success = true };
		}
		public static TokenAuthResponse CreateFailure()
		{
			// Token is not assigned here, so it stays null, as EmailAddress does.
			return new TokenAuthResponse { EmailAddress = null, Success = false };
		}

		public string EmailAddress { get; set; }
		public string Token { get; set; }
	}


}
