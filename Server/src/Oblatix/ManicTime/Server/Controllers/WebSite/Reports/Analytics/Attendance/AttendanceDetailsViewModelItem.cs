using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

/// <summary>
/// One user's day: work and expected work in seconds, the first start and last end of the counted
/// work, when the day starts (after the day start shift), weekend and work-free flags and leave.
/// WorkTime is null for days the report has no figures for (after today).
/// </summary>
public class AttendanceDetailsViewModelItem
{
    public DateTime Date { get; set; }
    public DateTime DayStart { get; set; }
    public int UserId { get; set; }
    public string DisplayName { get; set; } = "";
    public int? WorkTime { get; set; }
    public int ExpectedWorkTime { get; set; }
    public DateTime? ActiveStart { get; set; }
    public DateTime? ActiveEnd { get; set; }
    public bool IsWeekend { get; set; }
    public WorkFreeDayModel? WorkFreeDay { get; set; }
    public bool IsWorkFreeDay => WorkFreeDay != null;
    public LeaveType? LeaveType { get; set; }
    public AttendanceStatus AttendanceStatus { get; set; }
    public bool IsOverLimit { get; set; }
    public bool IsUnderLimit { get; set; }

    /// <summary>
    /// A row per user and day from fromDate through toDate, ordered by day; with isSingleUser only
    /// the first user's rows. A work day without a summary is expected to take
    /// minActiveTimeInSeconds. attendanceFilter other than 0 keeps only rows of that status.
    /// </summary>
    public static AttendanceDetailsViewModelItem[] CreateFromResult(
        Date fromDate,
        Date toDate,
        int minActiveTimeInSeconds,
        RangeService rangeService,
        LeaveWithUserAndDateTime[] leaves,
        int attendanceFilter,
        bool isSingleUser,
        WorkFreeDay[] workFreeDays,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries,
        DayStartShift dayStartShift)
    {
        // A user in several groups (teams) has the same summary in each; one is kept.
        var summaries = groupedDayWorkSummaries.Values
            .SelectMany(a => a.Values)
            .SelectMany(a => a)
            .DistinctBy(a => (a.User.UserId, a.Date))
            .ToDictionary(a => (a.User.UserId, a.Date));
        var users = summaries.Values
            .Select(a => a.User)
            .DistinctBy(a => a.UserId)
            .OrderBy(a => a.DisplayName)
            .Take(isSingleUser ? 1 : int.MaxValue)
            .ToArray();

        var items = new List<AttendanceDetailsViewModelItem>();
        foreach (var day in fromDate.Through(toDate))
        {
            var date = day.ToDateOnly();
            var isWorkDay = rangeService.IsWorkDay(date);

            foreach (var user in users)
            {
                var summary = summaries.GetValueOrDefault((user.UserId, date));
                var leave = AttendanceViewModelItem.GetLeave(leaves, user.UserId, day);
                var status = AttendanceViewModelItem.GetStatus(summary, leave != null, isWorkDay);
                var workTime = summary == null ? (int?)null : (int)summary.WorkTime.TotalSeconds;
                var expectedWorkTime = summary != null ? (int)summary.ExpectedWorkTime.TotalSeconds : isWorkDay ? minActiveTimeInSeconds : 0;

                items.Add(new AttendanceDetailsViewModelItem
                {
                    Date = day.StartDateTime(),
                    DayStart = dayStartShift.GetDayStart(date),
                    UserId = user.UserId,
                    DisplayName = user.DisplayName,
                    WorkTime = workTime,
                    ExpectedWorkTime = expectedWorkTime,
                    ActiveStart = summary?.ActiveStart,
                    ActiveEnd = summary?.ActiveEnd,
                    IsWeekend = rangeService.IsWeekend(day),
                    WorkFreeDay = WorkFreeDayModel.Create(workFreeDays.FirstOrDefault(a => a.Date == date)),
                    LeaveType = leave?.LeaveType,
                    AttendanceStatus = status,
                    IsOverLimit = status == AttendanceStatus.Active && workTime > expectedWorkTime,
                    IsUnderLimit = status == AttendanceStatus.Active && workTime < expectedWorkTime
                });
            }
        }

        return items
            .Where(a => attendanceFilter == 0 || (int)a.AttendanceStatus == attendanceFilter)
            .ToArray();
    }
}
