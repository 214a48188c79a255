/*
 * Defines the notification type names and turns leave changes into stored notifications through
 * NotificationService. Created and updated take the acting user as an argument. Delete requests
 * and the answer methods read the acting user from the per-request RequestStore instead. Every
 * path ends in SendAsync, which filters and then adds at most one record.
 */
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Notifications;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveRequests;

/// <summary>
/// These strings are stored in each notification record, so records saved earlier keep whatever
/// value was current when they were written.
/// </summary>
public static class LeaveNotificationTypes
{
    public const string Created = "LeaveCreated";
    public const string Updated = "LeaveUpdated";
    public const string DeleteRequested = "LeaveDeleteRequested";
    public const string Approved = "LeaveApproved";
    public const string Declined = "LeaveDeclined";
    public const string DeleteApproved = "LeaveDeleteApproved";
    public const string DeleteDenied = "LeaveDeleteDenied";
}

/// <summary>
/// Leaves one notification per change: requests (created, updated, delete requested) go to the
/// leave's approver, answers (approved, declined, delete approved or denied) to the leave's owner.
/// Nothing is stored when the leave has no approver (approval not required) or when the recipient
/// is the user who made the change.
/// </summary>
public class LeaveNotificationSender
{
    private readonly NotificationService _notificationService;
    private readonly RequestStore _requestStore;

    public LeaveNotificationSender(NotificationService notificationService, RequestStore requestStore)
    {
        _notificationService = notificationService;
        _requestStore = requestStore;
    }

    /// <summary>
    /// Recipient is the approver; the acting user is passed in rather than read from RequestStore.
    /// </summary>
    public Task SendLeaveCreatedNotificationsAsync(Leave leave, int requestedBy, CancellationToken cancellationToken)
        => SendAsync(leave.ApproverId, leave, LeaveNotificationTypes.Created, null, requestedBy, cancellationToken);

    /// <summary>
    /// Recipient is the approver of leaveAfter, so after a reassignment the new approver is told.
    /// </summary>
    public Task SendLeaveUpdatedNotificationsAsync(Leave leaveBefore, Leave leaveAfter, int requestedBy, CancellationToken cancellationToken)
        => SendAsync(leaveAfter.ApproverId, leaveAfter, LeaveNotificationTypes.Updated, null, requestedBy, cancellationToken);

    public Task SendLeaveDeleteRequestedNotificationsAsync(Leave leave, CancellationToken cancellationToken)
        => SendAsync(leave.ApproverId, leave, LeaveNotificationTypes.DeleteRequested, null, _requestStore.User?.UserId, cancellationToken);

    /// <summary>
    /// With no signed-in user, requestedBy is null; a non-null recipient never equals it, so the
    /// owner is notified.
    /// </summary>
    public Task SendLeaveApprovedNotificationsAsync(Leave leave, CancellationToken cancellationToken)
        => SendAsync(leave.UserId, leave, LeaveNotificationTypes.Approved, null, _requestStore.User?.UserId, cancellationToken);

    public Task SendLeaveDeclinedNotificationsAsync(Leave leave, string? approverNotes, CancellationToken cancellationToken)
        => SendAsync(leave.UserId, leave, LeaveNotificationTypes.Declined, approverNotes, _requestStore.User?.UserId, cancellationToken);

    public Task SendLeaveDeleteApprovedNotificationsAsync(Leave leave, CancellationToken cancellationToken)
        => SendAsync(leave.UserId, leave, LeaveNotificationTypes.DeleteApproved, null, _requestStore.User?.UserId, cancellationToken);

    public Task SendLeaveDeleteDeniedNotificationsAsync(Leave leave, string? approverNotes, CancellationToken cancellationToken)
        => SendAsync(leave.UserId, leave, LeaveNotificationTypes.DeleteDenied, approverNotes, _requestStore.User?.UserId, cancellationToken);

    private async Task SendAsync(int? recipientId, Leave leave, string type, string? approverNotes, int? requestedBy, CancellationToken cancellationToken)
    {
        // The approver check applies to answers too, so a leave whose ApproverId is null notifies
        // nobody, not even its owner. A null recipient also ends here. Example: user 7 creates a
        // leave with approver 7; recipient 7 equals requestedBy 7, so nothing is stored.
        if (leave.ApproverId == null || recipientId == null || recipientId == requestedBy)
        {
            return;
        }

        // leave.Id links the record to the leave; approver notes are passed only by the declined
        // and delete-denied answers.
        await _notificationService.AddAsync(recipientId.Value, type, leave.Id, approverNotes, cancellationToken).ConfigureAwait(false);
    }
}
