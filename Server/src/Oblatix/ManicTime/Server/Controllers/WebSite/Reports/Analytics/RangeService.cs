using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>
/// Tells work days from weekends (Saturday, Sunday) and the work-free days it was given.
/// </summary>
public class RangeService
{
    private readonly HashSet<DateOnly> _workFreeDays;

    public RangeService(WorkFreeDay[] workFreeDays)
    {
        _workFreeDays = workFreeDays.Select(a => a.Date).ToHashSet();
    }

    /// <summary>
    /// The work days from through to, both included, as midnight of each day. With
    /// includeWorkFreeDays, work-free days that fall on a weekday count as work days too.
    /// </summary>
    public DateTime[] GetWorkDays(Date from, Date to, bool includeWorkFreeDays)
    {
        return from.Through(to)
            .Where(a => !IsWeekend(a) && (includeWorkFreeDays || !IsWorkFreeDay(a)))
            .Select(a => a.StartDateTime())
            .ToArray();
    }

    public bool IsWorkDay(DateOnly date) => !IsWeekend(date.ToDate()) && !IsWorkFreeDay(date.ToDate());

    public bool IsWeekend(Date date) => date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    public bool IsWorkFreeDay(Date date) => _workFreeDays.Contains(date.ToDateOnly());
}
