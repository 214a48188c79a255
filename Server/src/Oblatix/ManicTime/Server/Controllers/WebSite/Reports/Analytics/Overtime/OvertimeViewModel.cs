using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Overtime;

/// <summary>
/// One group's totals in seconds: work, expected work and overtime (work minus expected, negative
/// when less was worked). The totals are null when today is the first day of the range.
/// </summary>
public class OvertimeViewModel
{
    public string GroupId { get; set; } = "";
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public long? WorkTime { get; set; }
    public long? ExpectedWorkTime { get; set; }
    public long? Overtime { get; set; }

    public static OvertimeViewModel[] CreateFromResult(
        RangeService rangeService,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> dayWorkSummaryMapWithUsernames,
        bool isTodayFirstDayInRange)
    {
        return dayWorkSummaryMapWithUsernames
            .Select(group =>
            {
                var result = new OvertimeViewModel { GroupId = group.Key.Id, Name = group.Key.Name, DisplayName = group.Key.DisplayName };

                if (isTodayFirstDayInRange)
                    return result;

                // The same days as the details rows: work days, and other days that carry work.
                var summaries = group.Value
                    .Where(a => rangeService.IsWorkDay(a.Key) || a.Value.Any(c => c.WorkTime > TimeSpanSeconds.Zero))
                    .SelectMany(a => a.Value)
                    .ToArray();

                result.WorkTime = (long)summaries.Sum(a => a.WorkTime);
                result.ExpectedWorkTime = (long)summaries.Sum(a => a.ExpectedWorkTime);
                result.Overtime = result.WorkTime - result.ExpectedWorkTime;
                return result;
            })
            .ToArray();
    }
}
