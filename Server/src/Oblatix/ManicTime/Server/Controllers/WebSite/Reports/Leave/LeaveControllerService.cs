/*
 * Gathers approved leave for the analytics views and counts the attendance rows for their legend.
 * GetForUsersAsync first narrows the users through ControllerTimelineFilterFactory, then loads
 * those users' leave over all dates, the users themselves and every leave type, and joins them
 * into LeaveWithUserAndDateTime rows, each with its count of work days.
 * AttendanceViewModelItem.CreateFromResult calls it for its leave. CreateAttendanceLegendData only
 * counts rows that are already built.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;

/// <summary>
/// Leave for the analytics views, of the same users whose timelines the caller may see.
/// </summary>
public class LeaveControllerService
{
    private readonly LeaveService _leaveService;
    private readonly IUserDatabase _userDatabase;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly ControllerTimelineFilterFactory _controllerTimelineFilterFactory;

    public LeaveControllerService(
        LeaveService leaveService,
        IUserDatabase userDatabase,
        LeaveTypeDatabase leaveTypeDatabase,
        RangeServiceProvider rangeServiceProvider,
        ControllerTimelineFilterFactory controllerTimelineFilterFactory)
    {
        _leaveService = leaveService;
        _userDatabase = userDatabase;
        _leaveTypeDatabase = leaveTypeDatabase;
        _rangeServiceProvider = rangeServiceProvider;
        _controllerTimelineFilterFactory = controllerTimelineFilterFactory;
    }

    /// <summary>
    /// All approved leave (not pending) of the users that ControllerTimelineFilterFactory gives for
    /// the team and user ids; only the current user's when the caller may not view others'
    /// timelines. The grouping does not change which leave is returned.
    /// </summary>
    public async Task<LeaveWithUserAndDateTime[]> GetForUsersAsync(int? teamId, string[]? userIds, int currentUserId, GroupByUnit groupByUnit, CancellationToken cancellationToken)
    {
        // The ids come back already limited to what the caller may view, and every later query and
        // lookup uses only these.
        var ids = await _controllerTimelineFilterFactory.GetUserIdsAsync(Operation.ViewTimelines, teamId, userIds, currentUserId, cancellationToken).ConfigureAwait(false);

        // The whole date range is requested, so matching leave to a day is left to the callers
        // (GetLeave checks From through To).
        var leaves = await _leaveService.GetAsync(new LeaveQuery(ids, DateOnly.MinValue, DateOnly.MaxValue, OnlyApproved: true), cancellationToken).ConfigureAwait(false);
        // Keyed by user id; a leave whose user is not returned is dropped by the filter below
        // rather than failing the lookup.
        var users = (await _userDatabase.GetUsersAsync(cancellationToken, ids).ConfigureAwait(false)).ToDictionary(a => a.UserId);
        // Likewise, a leave whose type is missing here is dropped below.
        var leaveTypes = (await _leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.Id);
        // A single snapshot of the work-free days serves every leave's work-day count.
        var rangeService = _rangeServiceProvider.Create();

        // Ordered by start, so GetLeave's FirstOrDefault over this array finds the
        // earliest-starting leave that covers a day. The last value counts work days, leaving out
        // weekends and work-free days: leave from a Friday through the next Monday, with no
        // work-free day, counts 2.
        return leaves
            .Where(a => a.ApprovalStatus != LeaveApprovalStatus.Pending && users.ContainsKey(a.UserId) && leaveTypes.ContainsKey(a.LeaveTypeId))
            .OrderBy(a => a.From)
            .Select(a => new LeaveWithUserAndDateTime(
                a.Id,
                users[a.UserId],
                leaveTypes[a.LeaveTypeId],
                a.From.ToDateTime(),
                a.To.ToDateTime(),
                a.ApprovalStatus,
                a.ApproverId,
                a.Timestamp.ToString(),
                rangeService.GetWorkDays(a.From.ToDate(), a.To.ToDate(), false).Length))
            .ToArray();
    }

    /// <summary>
    /// Counts the rows: active, absent, weekend and work-free days, and per leave type the work days
    /// on leave.
    /// </summary>
    public AttendanceLegend CreateAttendanceLegendData(AttendanceDetailsViewModelItem[] items)
    {
        // Counts are of rows, one per user and day, so two users on leave the same day add 2.
        // OnLeave rows occur only on work days, per GetStatus, and each group takes its LeaveType
        // from its first row.
        return new AttendanceLegend
        {
            Types = items
                .Where(a => a.AttendanceStatus == AttendanceStatus.OnLeave && a.LeaveType != null)
                .GroupBy(a => a.LeaveType!.Id)
                .Select(a => new LeaveByTypeTotalWorkDays(a.First().LeaveType!, a.Count()))
                .ToArray(),
            ActiveDaysCount = items.Count(a => a.AttendanceStatus == AttendanceStatus.Active),
            AbsentDaysCount = items.Count(a => a.AttendanceStatus == AttendanceStatus.Absent),
            WeekendsCount = items.Count(a => a.IsWeekend),
            WorkFreeDaysCount = items.Count(a => a.IsWorkFreeDay)
        };
    }
}
