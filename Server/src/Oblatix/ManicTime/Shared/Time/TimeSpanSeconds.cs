/*
 * Stores durations as whole seconds in a long. It also adds conversions from TimeSpan and from a
 * DateTime's time of day, plus Sum and Average over sequences.
 */
namespace Oblatix.ManicTime.Shared.Time
{
    /// <summary>
    /// A duration counted in whole seconds.
    /// </summary>
    public readonly record struct TimeSpanSeconds(long TotalSeconds) : IComparable<TimeSpanSeconds>
    {
        public static readonly TimeSpanSeconds Zero = new(0);

        /// <summary>
        /// The cast truncates toward zero, so 1.9 seconds becomes 1 and −1.5 seconds becomes −1.
        /// </summary>
        public static TimeSpanSeconds FromTimeSpan(TimeSpan value) => new((long)value.TotalSeconds);

        public int CompareTo(TimeSpanSeconds other) => TotalSeconds.CompareTo(other.TotalSeconds);

        public static bool operator >(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds > b.TotalSeconds;

        public static bool operator <(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds < b.TotalSeconds;

        public static explicit operator long(TimeSpanSeconds value) => value.TotalSeconds;
    }

    public static class TimeSpanSecondsExtensions
    {
        public static TimeSpanSeconds ToTimeSpanSeconds(this TimeSpan value) => TimeSpanSeconds.FromTimeSpan(value);

        /// <summary>
        /// Only the time of day is used and the date is ignored. For example, 13:05:30 becomes
        /// 47130.
        /// </summary>
        public static TimeSpanSeconds ToTimeSpanSeconds(this DateTime value) => TimeSpanSeconds.FromTimeSpan(value.TimeOfDay);

        public static TimeSpanSeconds Sum<T>(this IEnumerable<T> source, Func<T, TimeSpanSeconds> selector)
            => new(source.Sum(a => selector(a).TotalSeconds));

        /// <summary>
        /// Average of the values that are set; null when none is.
        /// </summary>
        public static TimeSpanSeconds? Average<T>(this IEnumerable<T> source, Func<T, TimeSpanSeconds?> selector)
        {
            var values = source.Select(selector).Where(a => a.HasValue).Select(a => a!.Value.TotalSeconds).ToArray();
            // The average is truncated toward zero, so values of 1 and 2 seconds average to 1.
            return values.Length == 0 ? null : new TimeSpanSeconds((long)values.Average());
        }
    }
}
