using System;

namespace DevDash.Models
{
	/// <summary>
	/// Account data are the values used to define a profiled application.
	/// The credentials (id and api key) are used to define trace headers so that a profiled request
	/// can be correctly routed to the correct developer dashboard profiling session.
	/// The email is intended to be the user's account email, but only used in conjunction with a device id for sharing.
	/// Device id is only to be used in conjunction with an application id to share locally profiled traces.
	/// The rest of the data can be specified in the developer dashboard settings ui and/or used in the trace filter.
	/// </summary>
	public class AccountData
	{
		public string Id { get; set; }
		public string DeviceId { get; set; }
		public string Email { get; set; }
		public short? DeviceLicense { get; set; }
		public short? UserLicense { get; set; }
		public Guid? AuthToken { get; set; }
		public string MachineName { get; set; }
		public bool DemoMode { get; set; }
		public int? FunctionType { get; set; }
		public DateTimeOffset? LicenseExpirationDate { get; set; }
		public string CurrentBearer { get; set; }

		/// <summary>
		/// The hash leaves out AuthToken, FunctionType and CurrentBearer, so changing only those
		/// keeps the same hash. Strings are hashed ignoring case, and a null string adds 0.
		/// </summary>
		public override int GetHashCode()
		{
			// ReSharper disable NonReadonlyMemberInGetHashCode
			var hashCode = (Id != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(Id) : 0);
			// Multiplying by 397 before each XOR makes the result depend on field order, so
			// swapping two equal-typed values changes the hash.
			hashCode = (hashCode*397) ^ (DeviceId != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(DeviceId) : 0);
			hashCode = (hashCode*397) ^ (Email != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(Email) : 0);
			// Nullable.GetHashCode returns 0 when there is no value, so null and a licence of 0
			// hash the same.
			hashCode = (hashCode*397) ^ DeviceLicense.GetHashCode();
			hashCode = (hashCode*397) ^ UserLicense.GetHashCode();
			hashCode = (hashCode*397) ^ (MachineName != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(MachineName) : 0);
			hashCode = (hashCode*397) ^ DemoMode.GetHashCode();
			hashCode = (hashCode*397) ^ LicenseExpirationDate.GetHashCode();
			return hashCode;
		}
	}
}
