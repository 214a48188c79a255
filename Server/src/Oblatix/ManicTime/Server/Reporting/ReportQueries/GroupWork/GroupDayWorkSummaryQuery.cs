using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

/// <summary>
/// Days FromDateOnly through ToDateOnly, both included. A null DaysOfWeek means every day, a null
/// HoursOfDay the whole day.
/// </summary>
public class GroupDayWorkSummaryQuery
{
    public GroupDayWorkSummaryQuery(
        DateOnly fromDateOnly,
        DateOnly toDateOnly,
        TimelineFilter timelineFilter,
        GroupByUnit groupByUnit,
        HashSet<DayOfWeek>? daysOfWeek,
        HourRange[]? hoursOfDay)
    {
        FromDateOnly = fromDateOnly;
        ToDateOnly = toDateOnly;
        TimelineFilter = timelineFilter;
        GroupByUnit = groupByUnit;
        DaysOfWeek = daysOfWeek;
        HoursOfDay = hoursOfDay;
    }

    public DateOnly FromDateOnly { get; }
    public DateOnly ToDateOnly { get; }
    public TimelineFilter TimelineFilter { get; }
    public GroupByUnit GroupByUnit { get; }
    public HashSet<DayOfWeek>? DaysOfWeek { get; }
    public HourRange[]? HoursOfDay { get; }
}
