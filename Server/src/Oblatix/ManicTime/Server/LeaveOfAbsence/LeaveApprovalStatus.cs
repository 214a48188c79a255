/*
 * States of a leave's approval: not required, pending, approved, or deletion requested.
 */
namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public enum LeaveApprovalStatus
{
    NotRequired,
    Pending,
    Approved,
    DeleteRequested
}
