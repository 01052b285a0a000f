/*
 * Flags for the functions open to an account, and license modes for users and devices.
 */
using System;

namespace Profiler.Models
{
	public interface IFunctionTypes
	{
		AvailableFunctionType FunctionType { get; set; }
	}
	public interface ILicenseType
	{
		LicenseType UserLicenseMode { get; set; }
		LicenseType DeviceLicenseMode { get; set; }
	}
	/// <summary>
	/// The values are powers of two, so they can be combined, e.g. PremiumTrialEligible | Dev = 5.
	/// </summary>
	[Flags]
	public enum AvailableFunctionType: int
	{
		None = 0,
		PremiumTrialEligible = 1,
		NeedEmailVerification = 2,
		Dev = 4,
	}
	/// <summary>
	/// Not a flags enum, so each value stands alone and values must not be combined.
	/// </summary>
	public enum LicenseType
	{
		Unknown = 0,
		Demo = 1,
		Standard = 2,
		PremiumTrial = 3,
		Premium = 4,
		Degraded = 5,
		Enterprise = 6,
	}
}
