using System;

namespace Knock.Tools.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// A UTC date is returned as it is, a local one is converted, and one of unspecified kind
        /// is taken as already UTC.
        /// </summary>
        public static DateTime GuaranteeUtc(this DateTime dateTime)
        {
            if (dateTime.Kind == DateTimeKind.Local)
                return dateTime.ToUniversalTime();
            return DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
        }

        /// <summary>
        /// Rounds to a whole multiple of the given minutes, e.g. 10:07 to 10:10 up with 5 minutes. A
        /// date already on a multiple stays as it is. The kind is kept.
        /// </summary>
        public static DateTime Round(this DateTime dateTime, int minutes, RoundingDirection direction)
        {
            long step = TimeSpan.FromMinutes(minutes).Ticks;
            long ticks = dateTime.Ticks;
            if (direction == RoundingDirection.up)
                ticks += step - 1;
            else if (direction == RoundingDirection.nearest)
                ticks += step / 2;
            return new DateTime(ticks - ticks % step, dateTime.Kind);
        }
    }
}
