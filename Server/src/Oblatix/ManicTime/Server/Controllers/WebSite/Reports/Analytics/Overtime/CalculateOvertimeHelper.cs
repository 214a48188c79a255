namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Overtime;

public static class CalculateOvertimeHelper
{
    /// <summary>
    /// Today's work is not over yet, so it does not count: when today lies after the first day of
    /// the range and not after its last, the range ends the day before today. When today is the
    /// first day there is no finished day to count; the range stays whole and isTodayFirstDayInRange
    /// is set, so the views show only the days' flags. A range wholly before or after today stays
    /// as given.
    /// </summary>
    public static (DateOnly toDate, bool isTodayFirstDayInRange) CalculateToDateRangeForOvertime(DateOnly fromDate, DateOnly toDate, DateOnly today)
    {
        if (today == fromDate)
            return (toDate, true);

        if (fromDate < today && today <= toDate)
            return (today.AddDays(-1), false);

        return (toDate, false);
    }
}
