/*
 * Holds one leave type's totals for the chart header: all days, split into working, work-free and
 * weekend days.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

public class LeaveChartViewModelHeaderItem
{
    public LeaveType Type { get; set; }
    public int TotalDays { get; set; }
    public int TotalWorkdays { get; set; }
    public int TotalWorkFreeDays { get; set; }
    public int TotalWeekendsDays { get; set; }
}
