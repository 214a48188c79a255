/*
 * Wraps DateOnly so days compare and sort by calendar order and print as year-month-day, for
 * example "2024-03-09".
 */
namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// A calendar day without time of day.
    /// </summary>
    public readonly record struct Date(DateOnly Value) : IComparable<Date>
    {
        public DayOfWeek DayOfWeek => Value.DayOfWeek;

        /// <summary>
        /// When the two dates are equal, Max and Min both return b. The two values are identical,
        /// so this makes no difference.
        /// </summary>
        public static Date Max(Date a, Date b) => a > b ? a : b;

        public static Date Min(Date a, Date b) => a < b ? a : b;

        public int CompareTo(Date other) => Value.CompareTo(other.Value);

        public static bool operator <(Date a, Date b) => a.Value < b.Value;

        public static bool operator >(Date a, Date b) => a.Value > b.Value;

        public static bool operator <=(Date a, Date b) => a.Value <= b.Value;

        public static bool operator >=(Date a, Date b) => a.Value >= b.Value;

        public override string ToString() => Value.ToString("yyyy-MM-dd");
    }
}
