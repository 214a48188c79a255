/*
 * Pairs a leave type with its total number of working days.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

public record LeaveByTypeTotalWorkDays(LeaveType Type, int TotalWorkDays);
