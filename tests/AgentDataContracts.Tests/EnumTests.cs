/*
 * Checks two enum helpers: the short format strings of comparison operators, filled by
 * string.Format with one or two thresholds, and AllExceptThis, which removes a permission set's
 * flags from the full set.
 */
using System;
using Knock.Enums;
using Knock.Enums.Monitor;
using Xunit;

namespace AgentDataContracts.Tests
{
	public class EnumTests
	{
		[Fact]
		public void ShortStringFormatsFillTheThresholds()
		{
			Assert.Equal(">= 5", string.Format(ComparisonOperatorEnum.GreaterOrEqual.getShortStringFormat(), 5));
			Assert.Equal("!= 5", string.Format(ComparisonOperatorEnum.NotEqual.getShortStringFormat(), 5));
			Assert.Equal("not between 1 and 9", string.Format(ComparisonOperatorEnum.NotBetween.getShortStringFormat(), 1, 9));
			// The raw value 0 still yields the equals format.
			Assert.Equal("= 5", string.Format(((ComparisonOperatorEnum)0).getShortStringFormat(), 5));
			// Between's format needs two arguments; given only one, string.Format throws instead
			// of leaving a placeholder.
			Assert.Throws<FormatException>(() => string.Format(ComparisonOperatorEnum.Between.getShortStringFormat(), 1));
		}

		[Fact]
		public void AllExceptThisLeavesTheOtherPermissions()
		{
			var rest = PermissionTypes.Passwords.AllExceptThis();
			Assert.False(rest.HasFlag(PermissionType.EditPassword) || rest.HasFlag(PermissionType.ViewPassword));
			Assert.Equal(PermissionTypes.All, rest | PermissionTypes.Passwords);
			// For SupportUser the result is the full set.
			Assert.Equal(PermissionTypes.All, PermissionType.SupportUser.AllExceptThis());
		}
	}
}
