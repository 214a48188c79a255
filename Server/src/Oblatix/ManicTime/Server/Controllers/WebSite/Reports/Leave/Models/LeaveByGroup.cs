/*
 * Collects the working days that a set of leaves covers for one group row, identified by id,
 * username and display name.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

public class LeaveByGroup
{
    public string GroupId { get; set; }
    public string Username { get; set; }
    public string DisplayName { get; set; }
    public DateTime[] LeaveWorkDays { get; set; }

    public static LeaveByGroup CreateFromResult(LeaveWithUserAndDateTime[] leaves, string id, string username, string displayName, RangeService rangeService, Date? fromDate, Date? toDate)
    {
        var workDays = new List<DateTime>();
        // Each leave's span is clipped to the optional window before GetWorkDays runs; a leave on
        // days 1–10 with fromDate day 5 contributes days 5–10. Results are appended without
        // removing duplicates, so overlapping leaves repeat dates.
        foreach (var one in leaves)
            workDays.AddRange(rangeService.GetWorkDays(fromDate!=null ? Date.Max(one.From.ToDate(), fromDate.Value):one.From.ToDate(),
                    toDate!=null ? Date.Min(one.To.ToDate(), toDate.Value) : one.To.ToDate(), false));

        return new LeaveByGroup { GroupId = id, Username = username, DisplayName = displayName, LeaveWorkDays = workDays.ToArray() };
    }
}
