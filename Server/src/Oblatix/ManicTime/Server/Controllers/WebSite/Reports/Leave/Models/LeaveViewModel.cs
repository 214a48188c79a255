/*
 * Holds one leave entry's data as a positional record with init-only properties.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models
{
    using System;
    using LeaveOfAbsence;

    /// <summary>
    /// Approved and ApproverId can be null, and two instances are equal when all ten values match.
    /// </summary>
    public record LeaveViewModel(int Id, LeaveUserViewModel User, LeaveType LeaveType, DateTime From, DateTime To, LeaveApprovalStatus? Approved, int? ApproverId, string? ApproverNotes, int NoOfWorkingDays, string Timestamp);
}
