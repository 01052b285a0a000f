namespace DevDash
{
	/// <summary>
	/// used in web app. so preserve the enum int values. Do not insert into list, only append.
	/// </summary>
	public enum ToastLevel
	{
		/// <summary>
		/// Values are implicit from 0 upward, so reordering changes what the web app receives.
		/// </summary>
		Success,
		Info,
		Error,
		Warning,
		Banner,
		MissedRequests
	}
}
