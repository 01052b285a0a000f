/*
 * Guard checks that throw when a value breaks a rule and otherwise return the value, so they can
 * be chained inline during assignment. The date checks cover DateTime and DateTimeOffset with
 * matching overloads. The other checks cover arbitrary predicates, default values, empty Guids and
 * null, empty or whitespace strings.
 */
using System;

namespace System
{
	public static class GuardExtensions
	{
		/// <summary>
		/// Both values are turned into UTC calendar dates and the days between them are counted
		/// inclusively: a start on day 1 and an end on day 3 of the same month count as 3. A
		/// DateTime of unspecified kind is treated as local by ToUniversalTime.
		/// </summary>
		public static DateTime CheckCalendarDayDistance(this DateTime startValue, DateTime endValue, int maxCalendarDays, string paramName = null, string message = null)
		{
			var endDate = endValue.ToUniversalTime();
			var calendarDayDistance = (endDate.Date - startValue.ToUniversalTime().Date).Days + 1;

			if (calendarDayDistance > maxCalendarDays)
			{
				throw new ArgumentOutOfRangeException(paramName, message);
			}

			return startValue;
		}


		public static DateTime CheckNotMaxValue(this DateTime date, string paramName = null, string message = null)
		{
			if (date == DateTime.MaxValue)
			{
				throw new ArgumentOutOfRangeException(paramName, message);
			}
			return date;
		}

		public static DateTime CheckNotMinValue(this DateTime date, string paramName = null, string message = null)
		{
			if (date == DateTime.MinValue)
			{
				throw new ArgumentOutOfRangeException(paramName, message);
			}
			return date;
		}

		/// <summary>
		/// MinValue and MaxValue throw the same exception, so a caller can't tell them apart from
		/// the exception type.
		/// </summary>
		public static DateTime CheckNotMinOrMaxValue(this DateTime date, string paramName = null, string message = null)
		{
			if (date == DateTime.MinValue)
			{
				throw new ArgumentOutOfRangeException(paramName, message);
			}
			if (date == DateTime.MaxValue)
			{
				throw new ArgumentOutOfRangeException(paramName, message);
			}
			return date;
		}

		/// <summary>
		/// Uses the same inclusive UTC day count as the DateTime overload. The exception also
		/// carries the counted distance as its actual value, and records the limit in Source.
		/// </summary>
		public static DateTimeOffset CheckCalendarDayDistance(this DateTimeOffset startValue, DateTimeOffset endValue, int maxCalendarDays, string paramName = null, string message = null)
		{
			var endDate = endValue.UtcDateTime;
			var calendarDayDistance = (endDate.Date - startValue.UtcDateTime.Date).Days + 1;

			if (calendarDayDistance > maxCalendarDays)
			{
				throw new ArgumentOutOfRangeException(paramName, calendarDayDistance, message) { Source = $"maxCalendarDays = {maxCalendarDays}" };
			}

			return startValue;
		}


		public static DateTimeOffset CheckNotMaxValue(this DateTimeOffset date, string paramName = null, string message = null)
		{
			if (date == DateTimeOffset.MaxValue)
			{
				throw new ArgumentOutOfRangeException(paramName, message);
			}
			return date;
		}

		public static DateTimeOffset CheckNotMinValue(this DateTimeOffset date, string paramName = null, string message = null)
		{
			if (date == DateTimeOffset.MinValue)
			{
				throw new ArgumentOutOfRangeException(paramName, message);
			}
			return date;
		}

		public static DateTimeOffset CheckNotMinOrMaxValue(this DateTimeOffset date, string paramName = null, string message = null)
		{
			if (date == DateTimeOffset.MinValue)
			{
				throw new ArgumentOutOfRangeException(paramName, message);
			}
			if (date == DateTimeOffset.MaxValue)
			{
				throw new ArgumentOutOfRangeException(paramName, message);
			}
			return date;
		}

		/// <summary>
		/// Passes only when date is strictly earlier than compare, so equal values throw. With no
		/// message given, one is built from the two parameter names.
		/// </summary>
		public static void CheckIfBefore(this DateTimeOffset date, DateTimeOffset compare, string paramName1 = null, string paramName2 = null, string message = null)
		{
			if (date < compare) return;
			message = message ?? $"{paramName1} must be before {paramName2}";
			throw new ArgumentOutOfRangeException(paramName1, message);
		}

		/// <summary>
		/// A false condition throws ArgumentException with the given message and parameter name.
		/// </summary>
		public static T CheckCondition<T>(this T value, Func<T, bool> condition, string paramName = null, string message = null)
		{
			if (!condition(value))
			{
				throw new ArgumentException(message, paramName);
			}

			return value;
		}

		public static Guid CheckEmptyGuid( this Guid value, string paramName = null, string message = null)
		{
			if( value == Guid.Empty )
			{
				throw new ArgumentException( message, paramName );
			}

			return value;
		}

		/// <summary>
		/// For reference types the default is null, so only a null value throws here. For value
		/// types, a value Equal to the default throws, such as 0 or Guid.Empty. A string that
		/// passes is then also rejected when empty or whitespace, with a NullReferenceException
		/// naming the parameter.
		/// </summary>
		public static T CheckDefault<T>(this T value, string paramName = null, string message = null)
        {
            var defaultValue = default(T);

            if ((defaultValue == null && value == null) || (defaultValue != null && defaultValue.Equals(value)))
            {
                throw new ArgumentOutOfRangeException(paramName, message);
            }

            if (value is string && string.IsNullOrWhiteSpace(value as string))
            {
                throw new NullReferenceException($"{paramName} is empty");
            }

            return value;
        }

        public static T CheckNull<T>(this T value, string paramName = null, string message = null)
            where T : class
        {
			if( value == null)
			{
				throw new ArgumentNullException(paramName, message);
			}
			return value;
		}

		/// <summary>
		/// Null throws ArgumentNullException through CheckNull; an empty string throws
		/// ArgumentException.
		/// </summary>
		public static string CheckEmpty(this string value, string paramName = null, string message = null)
		{
			value.CheckNull(paramName, message);
			if( String.IsNullOrEmpty( value ) )
			{
				throw new ArgumentException(message, paramName);
			}
			return value;
		}

		/// <summary>
		/// Null, empty and whitespace-only strings all throw ArgumentNullException here.
		/// </summary>
		public static string CheckNullOrWhitespace(this string value, string paramName = null, string message = null)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				throw new ArgumentNullException(paramName, message);
			}
			return value;
		}

		/// <summary>
		/// Null throws ArgumentNullException through CheckNull; empty or whitespace-only text
		/// throws ArgumentException.
		/// </summary>
		public static string CheckWhitespace( this string value, string paramName = null, string message = null )
		{
			value.CheckNull(paramName, message);
			if( String.IsNullOrWhiteSpace( value ) )
			{
				throw new ArgumentException(message, paramName);
			}

			return value;
		}

	}
}
