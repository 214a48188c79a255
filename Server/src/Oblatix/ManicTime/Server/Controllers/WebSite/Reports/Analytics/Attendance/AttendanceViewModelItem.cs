using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

/// <summary>
/// One group's work day: each user's attendance and whether the work was over or under the time
/// expected of them.
/// </summary>
public class AttendanceViewModelItem
{
    public string GroupId { get; set; } = "";
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTime Date { get; set; }
    public AttendanceUserViewModel[] Users { get; set; } = Array.Empty<AttendanceUserViewModel>();

    /// <summary>
    /// A row per group and work day from fromDate through toDate. The users of a group are those of
    /// its summaries; a day without summaries (after today) gives them no work, only their leave.
    /// </summary>
    public static async Task<AttendanceViewModelItem[]> CreateFromResult(
        Date fromDate,
        Date toDate,
        int? teamId,
        string[] userIds,
        int currentUserId,
        GroupByUnit groupByUnit,
        LeaveControllerService leaveControllerService,
        DateTime[] workDays,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
    {
        var leaves = await leaveControllerService.GetForUsersAsync(teamId, userIds, currentUserId, groupByUnit, CancellationToken.None).ConfigureAwait(false);
        var days = workDays.Select(a => a.ToDate()).Where(a => fromDate <= a && a <= toDate).ToArray();

        var items = new List<AttendanceViewModelItem>();
        foreach (var (group, summariesByDay) in groupedDayWorkSummaries)
        {
            var users = summariesByDay.Values
                .SelectMany(a => a)
                .Select(a => a.User)
                .DistinctBy(a => a.UserId)
                .OrderBy(a => a.DisplayName)
                .ToArray();

            foreach (var day in days)
            {
                var summaries = summariesByDay.GetValueOrDefault(day.ToDateOnly()) ?? Array.Empty<GroupDayWorkSummary>();

                items.Add(new AttendanceViewModelItem
                {
                    GroupId = group.Id,
                    Name = group.Name,
                    DisplayName = group.DisplayName,
                    Date = day.StartDateTime(),
                    Users = users.Select(user =>
                    {
                        var summary = summaries.FirstOrDefault(a => a.User.UserId == user.UserId);
                        var status = GetStatus(summary, IsOnLeave(leaves, user.UserId, day), isWorkDay: true);
                        return new AttendanceUserViewModel
                        {
                            DisplayName = user.DisplayName,
                            AttendanceStatus = status,
                            IsOverLimit = status == AttendanceStatus.Active && summary!.WorkTime > summary.ExpectedWorkTime,
                            IsUnderLimit = status == AttendanceStatus.Active && summary!.WorkTime < summary.ExpectedWorkTime
                        };
                    }).ToArray()
                });
            }
        }

        return items.ToArray();
    }

    internal static LeaveWithUserAndDateTime? GetLeave(LeaveWithUserAndDateTime[] leaves, int userId, Date day)
        => leaves.FirstOrDefault(a => a.User.UserId == userId && a.From.ToDate() <= day && day <= a.To.ToDate());

    private static bool IsOnLeave(LeaveWithUserAndDateTime[] leaves, int userId, Date day) => GetLeave(leaves, userId, day) != null;

    /// <summary>
    /// Work makes a day active on any day. Without work, a work day is on leave when leave covers it
    /// and absent when the report has a summary for it; otherwise there is no status.
    /// </summary>
    internal static AttendanceStatus GetStatus(GroupDayWorkSummary? summary, bool isOnLeave, bool isWorkDay)
    {
        if (summary != null && summary.WorkTime > TimeSpanSeconds.Zero)
            return AttendanceStatus.Active;
        if (!isWorkDay)
            return AttendanceStatus.None;
        if (isOnLeave)
            return AttendanceStatus.OnLeave;
        return summary != null ? AttendanceStatus.Absent : AttendanceStatus.None;
    }
}
