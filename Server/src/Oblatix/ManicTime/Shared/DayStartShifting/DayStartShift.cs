namespace Oblatix.ManicTime.Shared.DayStartShifting
{
    /// <summary>
    /// When a day starts: a day runs from its midnight plus Shift to the next midnight plus Shift.
    /// For example, with a shift of 4 hours, work at 02:00 on 11 March counts for 10 March.
    /// </summary>
    public record DayStartShift(TimeSpan Shift)
    {
        public DateOnly GetDay(DateTime time) => DateOnly.FromDateTime(time - Shift);

        public DateTime GetDayStart(DateOnly day) => day.ToDateTime(TimeOnly.MinValue) + Shift;
    }
}
