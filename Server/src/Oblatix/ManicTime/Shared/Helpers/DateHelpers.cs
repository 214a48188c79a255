using System.Globalization;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class DateHelpers
    {
        /// <summary>
        /// Reads the date part of an ISO date or date-time, e.g. "2026-03-10" or "2026-03-10T08:00".
        /// </summary>
        public static Date ToDate(this string value) => DateTime.Parse(value, CultureInfo.InvariantCulture).ToDate();

        public static Date ToDate(this DateTime value) => new(DateOnly.FromDateTime(value));

        public static Date ToDate(this DateOnly value) => new(value);

        public static DateOnly ToDateOnly(this Date value) => value.Value;

        public static DateTime ToDateTime(this DateOnly value) => value.ToDateTime(TimeOnly.MinValue);

        public static DateTime StartDateTime(this Date value) => value.Value.ToDateTime();

        /// <summary>
        /// Every day from the first through the last, both included.
        /// </summary>
        public static IEnumerable<Date> Through(this Date from, Date to)
        {
            for (var day = from.Value; day <= to.Value; day = day.AddDays(1))
                yield return new Date(day);
        }
    }
}
