/*
 * Defines an immutable record that pairs a leave entry with its user, leave type, date range,
 * approval state and timestamp.
 */
using System;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models
{
    /// <summary>
    /// NoOfWorkingDays is zero unless a caller supplies it, and Approved and ApproverId may be
    /// null.
    /// </summary>
    public record LeaveWithUserAndDateTime(int Id, ServerUser User, LeaveType LeaveType, DateTime From, DateTime To, LeaveApprovalStatus? Approved, int? ApproverId, string Timestamp, int NoOfWorkingDays = 0);
}
