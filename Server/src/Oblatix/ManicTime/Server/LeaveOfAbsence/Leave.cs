using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// One stretch of leave of a user, both days included. Timestamp changes on every save.
/// </summary>
public record Leave(
    int Id,
    int UserId,
    int LeaveTypeId,
    DateOnly From,
    DateOnly To,
    LeaveApprovalStatus ApprovalStatus,
    int? ApproverId,
    string? ApproverNotes,
    RandomSequence Timestamp)
{
    /// <summary>
    /// A leave not stored yet: Id 0, which the database replaces on the first save.
    /// </summary>
    public static Leave CreateNew(int userId, int leaveTypeId, DateOnly from, DateOnly to, LeaveApprovalStatus approvalStatus, int? approverId)
        => new(0, userId, leaveTypeId, from, to, approvalStatus, approverId, null, RandomSequence.New());
}
