namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// A message for one user (UserId is the recipient) about a change to a leave.
/// </summary>
public record Notification(int Id, int UserId, string Type, int LeaveId, string? ApproverNotes, DateTime CreatedUtc);
