namespace DevDash.PelleVik
{
	public enum AuthorizationCodes
	{
		/// <summary>
		/// These reuse HTTP status numbers with meanings that are local to this app, so 401 is
		/// taken to mean an expired token.
		/// </summary>
		TokenExpired = 401, // normally means unauthorized. don't have username/password? Or the client refuses to perform authenticated requests
		PaymentRequired = 402, // no active license to use for the action
		InvalidCredentials = 403, // access not allowed. bad username/pw provided? For this case, throw AppAuthorizationException
		/// <summary>
		/// Matches HTTP 429 and means the licence key has hit its activation limit.
		/// </summary>
		TooManyActivations = 429 //max activations exceeded for this license key
	}
}
