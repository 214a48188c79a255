using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

/// <summary>
/// One day of a leave, with the user on it and whether the day is a weekend or a work-free day.
/// </summary>
public record LeavesByDate(int LeaveId, DateTime Date, LeaveType Type, string DisplayName, bool IsWeekend, bool IsWorkFreeDay, LeaveApprovalStatus? LeaveApproved)
{
    /// <summary>
    /// The days of the leave that lie from fromDate through toDate.
    /// </summary>
    public static IEnumerable<LeavesByDate> CreateFromResult(LeaveWithUserAndDateTime leave, RangeService rangeService, Date fromDate, Date toDate)
    {
        var first = leave.From.ToDate();
        var last = leave.To.ToDate();

        return (first > fromDate ? first : fromDate)
            .Through(last < toDate ? last : toDate)
            .Select(day => new LeavesByDate(
                leave.Id,
                day.StartDateTime(),
                leave.LeaveType,
                leave.User.DisplayName,
                rangeService.IsWeekend(day),
                rangeService.IsWorkFreeDay(day),
                leave.Approved));
    }
}
