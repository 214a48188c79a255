/*
 * Holds an attendance view's legend totals: working days per leave type, plus counts of active,
 * absent, weekend and work-free days.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

public class AttendanceLegend
{
    public LeaveByTypeTotalWorkDays[] Types { get; set; }
    public int ActiveDaysCount { get; set; }
    public int AbsentDaysCount { get; set; }
    public int WeekendsCount { get; set; }
    public int WorkFreeDaysCount { get; set; }
}
