using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.LeaveOfAbsence;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

/// <summary>
/// A day with leave: its leave types with the users on each, and the approval of its first leave.
/// </summary>
public record LeaveChartViewModelItem(DateTime Date, WorkFreeDayModel? WorkFreeDay, bool IsWeekend, LeaveTypeWithUsernames[] LeaveTypes, LeaveApprovalStatus? LeaveApproved);
