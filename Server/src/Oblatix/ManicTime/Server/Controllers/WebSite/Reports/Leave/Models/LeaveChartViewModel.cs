/*
 * Turns leaves into chart data for a date window: one row per date listing who is away under which
 * leave type, plus header totals per type. LeavesByDate.CreateFromResult first expands each leave
 * into per-date entries. These entries are then grouped once by date for the rows and once by type
 * for the header.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

public class LeaveChartViewModel
{
    public LeaveChartViewModelHeaderItem[] HeaderItems { get; set; }
    public LeaveChartViewModelItem[] Items { get; set; }

    public static LeaveChartViewModel CreateFromResult(LeaveWithUserAndDateTime[] leaves, RangeService rangeService, Date fromDate, Date toDate, WorkFreeDay[] workFreeDays)
    {
        var leavesByDate = leaves.SelectMany(a => LeavesByDate.CreateFromResult(a, rangeService, fromDate, toDate)).ToArray();
        var leavesGroupedByDate = leavesByDate.GroupBy(a => a.Date).ToArray();
        var leavesGroupedByType = leavesByDate.GroupBy(a => a.Type).ToArray();
        var items = new List<LeaveChartViewModelItem>();

        foreach (var leavesOfDate in leavesGroupedByDate)
        {
            var one = leavesOfDate.First();
            // The weekend and approval flags of a row come from the date's first entry. The
            // work-free day is matched by calendar date. Rows follow the order in which dates
            // first appear among the entries.
            items.Add(new LeaveChartViewModelItem(one.Date, WorkFreeDayModel.Create(workFreeDays.FirstOrDefault(a => a.Date == DateOnly.FromDateTime(one.Date))), one.IsWeekend, GetLeaveTypesWithUsers(leavesOfDate.GroupBy(a=>a.Type?.Name)), one.LeaveApproved));
        }
        // A day that is both a weekend and a work-free day counts in both of those totals but not
        // in TotalWorkdays. So the three totals can add up to more than TotalDays.
        var headerItems = leavesGroupedByType.Select(a => new LeaveChartViewModelHeaderItem
        {
            Type = a.Key,
            TotalDays = a.Count(),
            TotalWeekendsDays = a.Count(day => day.IsWeekend),
            TotalWorkFreeDays = a.Count(day => day.IsWorkFreeDay),
            TotalWorkdays = a.Count(day => day.IsWeekend == false && day.IsWorkFreeDay == false)
        }).ToArray();

        return new LeaveChartViewModel { HeaderItems = headerItems, Items = items.ToArray() };
    }

    private static LeaveTypeWithUsernames[] GetLeaveTypesWithUsers(IEnumerable<IGrouping<string, LeavesByDate>> groups)
    {
        var leaveTypesWithUsernames = new List<LeaveTypeWithUsernames>();
        foreach (var one in groups)
        {
            var first = one.First();
            leaveTypesWithUsernames.Add(new LeaveTypeWithUsernames(
                first.Type,
                one.Where(item => item.Type?.Color == first.Type?.Color).Select(item => item.DisplayName).ToArray(),first.LeaveId
            ));
        }
        return leaveTypesWithUsernames.ToArray();
    }
}
