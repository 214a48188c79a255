using Oblatix.ManicTime.Server.LeaveOfAbsence;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

/// <summary>
/// A leave type of a day with the display names of the users on it and the first of their leave.
/// </summary>
public record LeaveTypeWithUsernames(LeaveType Type, string[] Usernames, int LeaveId);
