/*
 * Login credentials, and a DataContract response with optional user, client and added values.
 */
using System.Runtime.Serialization;

namespace Profiler.Models
{
	public class UserModel
	{
		public string Email { get; set; }
		public string Password { get; set; }
	}

	/// <summary>
	/// The DataContract serializer only writes the members marked DataMember.
	/// </summary>
	[DataContract]
	public class UserResponse
	{
		[DataMember]
		public int? UserID { get; set; }
		[DataMember]
		public int? ClientID { get; set; }
		[DataMember]
		public bool? Added { get; set; }
	}
}
