/*
 * Stores and changes users' leave records and runs their approval workflow through the Pending,
 * Approved and DeleteRequested statuses. Create, update, delete-request and cancel-delete calls
 * first read the leave to find its owner, then take a static per-owner async lock, re-read the
 * leave, compare the caller's timestamp and check for overlapping days before saving. Approver
 * actions go through EnsureValidLeaveForApprover, which checks the timestamp but takes no lock.
 * Most writes need the request user from RequestStore to be set, and notifications are sent only
 * after the save has finished and the lock has been released.
 */
using System.Data;
using System.Security;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveService
{
    private readonly LeaveDatabase _leaveDatabase;
    private readonly RequestStore _requestStore;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly LeaveNotificationSender _leaveNotificationSender;
    private readonly IUserDatabase _userDatabase;
    private readonly AuthorizationReader _authorizationReader;

    /// <summary>
    /// Static, so every LeaveService instance shares the same keys. Keys are the leave owner's user
    /// id as a string, which makes writers for the same user wait on each other while different
    /// users proceed in parallel.
    /// </summary>
    private static readonly AsyncLockWithKey _updateLockWithKey = new(true);

    public LeaveService(
        LeaveDatabase leaveDatabase,
        RequestStore requestStore,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        LeaveNotificationSender leaveNotificationSender,
        IUserDatabase userDatabase,
        AuthorizationReader authorizationReader)
    {
        _leaveDatabase = leaveDatabase;
        _requestStore = requestStore;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _leaveNotificationSender = leaveNotificationSender;
        _userDatabase = userDatabase;
        _authorizationReader = authorizationReader;
    }

    public async Task<Leave?> GetAsync(int id, CancellationToken cancellationToken)
    {
        return await _leaveDatabase.GetAsync(id, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Leave[]> GetAllAsync(CancellationToken cancellationToken)
    {
        return await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads every leave and filters in memory. A null UserIds matches all users. The date test is
    /// inclusive on both ends: a leave from the 5th to the 7th matches a query from the 7th to the
    /// 10th, because From 7 &lt;= To 7 and To 10 &gt;= From 5.
    /// </summary>
    public async Task<Leave[]> GetAsync(LeaveQuery query, CancellationToken cancellationToken)
    {
        Leave[] leaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        IEnumerable<Leave> result = leaves.Where(a => (query.UserIds == null || query.UserIds.Contains(a.UserId)) &&
                                                      query.From <= a.To &&
                                                      query.To   >= a.From);

        // OnlyApproved drops only Pending leaves, so DeleteRequested leaves are still returned.
        // When approval is not required, OnlyApproved has no effect.
        if (query.OnlyApproved && _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired())
        {
            return result.Where(a => a.ApprovalStatus != LeaveApprovalStatus.Pending).ToArray();
        }

        return result.ToArray();
    }

    /// <summary>
    /// Returns null instead of throwing when the user already has a leave on any of the days. It
    /// throws when the dates are reversed, when there is no request user, or when the approver
    /// check fails.
    /// </summary>
    public async Task<Leave?> CreateAsync(
        int userIdForLeave,
        DateOnly from,
        DateOnly to,
        int typeId,
        int? approverId,
        CancellationToken cancellationToken)
    {
        bool isLeaveApprovalRequired = _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired();

        if (to < from)
        {
            throw new ArgumentException("From date is bigger than To date");
        }

        if (_requestStore.User == null)
        {
            throw new InvalidOperationException("Request user not set");
        }

        // Normalizes the approver. When approval is required, a null approver becomes the request
        // user and must hold EditLeave. When approval is not required, any approver id throws and
        // the value becomes null.
        approverId = await CheckApproverAsync(approverId, cancellationToken).ConfigureAwait(false);

        // Users may create leave for themselves without EditLeave. Creating leave for anyone else
        // needs that permission.
        if (userIdForLeave != _requestStore.User.UserId)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);
        }

        // With approval required, the leave is auto-approved when the creator is the resolved
        // approver. For example, user 5 sends no approver, CheckApproverAsync resolves it to 5, 5
        // equals 5, and the status is Approved. If the approver is 9 instead, the status is
        // Pending.
        Leave leave = Leave.CreateNew(
            userId: userIdForLeave,
            leaveTypeId: typeId,
            from: from,
            to: to,
            approvalStatus: isLeaveApprovalRequired
                ? _requestStore.User.UserId != approverId
                    ? LeaveApprovalStatus.Pending
                    : LeaveApprovalStatus.Approved
                : LeaveApprovalStatus.NotRequired,
            approverId: approverId);

        Leave savedLeave;

        // The lock is keyed by the leave's owner, not by the caller. This makes the overlap check
        // and the save a single step relative to other locked writers for that user.
        using (await _updateLockWithKey.LockAsync(key: userIdForLeave.ToString(), cancellationToken))
        {
            bool leaveForDaysExists = await LeaveForDaysExists(leave, cancellationToken)
                .ConfigureAwait(false);

            if (leaveForDaysExists)
            {
                return null;
            }

            // The save ignores the caller's token, so a cancellation arriving after the overlap
            // check cannot abandon the write partway.
            savedLeave = await _leaveDatabase.SaveAsync(leave, CancellationToken.None).ConfigureAwait(false);
        }

        await _leaveNotificationSender.SendLeaveCreatedNotificationsAsync(
            savedLeave,
            requestedBy: _requestStore.User.UserId,
            cancellationToken);

        return savedLeave;
    }

    /// <summary>
    /// Returns null on overlap. The stored ApprovalStatus is carried over unchanged, so editing an
    /// Approved leave keeps it Approved even though the dates and approver change.
    /// </summary>
    public async Task<Leave?> UpdateAsync(
        int leaveId,
        DateOnly from,
        DateOnly to,
        int typeId,
        int? approverId,
        RandomSequence timestamp,
        CancellationToken cancellationToken)
    {
        if (to < from)
        {
            throw new ArgumentException("From date is bigger than To date");
        }

        if (_requestStore.User == null)
        {
            throw new InvalidOperationException("Request user not set");
        }

        approverId = await CheckApproverAsync(approverId, cancellationToken).ConfigureAwait(false);

        // This first read serves only to learn the owner for the lock key. The leave is read again
        // inside the lock, because it may have been changed or deleted in between.
        Leave? leaveForLock = await _leaveDatabase.GetAsync(leaveId, cancellationToken).ConfigureAwait(false);

        if (leaveForLock == null)
        {
            throw new NotFoundException($"Leave with id {leaveId} was not found");
        }

        Leave? leaveBefore;
        Leave? leaveAfter;

        using (await _updateLockWithKey.LockAsync(key: leaveForLock.UserId.ToString(), cancellationToken))
        {
            leaveBefore = await _leaveDatabase.GetAsync(leaveId, cancellationToken).ConfigureAwait(false);

            if (leaveBefore == null)
            {
                throw new NotFoundException($"Leave with id {leaveId} was not found");
            }

            // Optimistic concurrency: the caller must send the timestamp of the version it last
            // saw, or the update is rejected.
            if (!timestamp.Equals(leaveBefore.Timestamp))
            {
                throw new ConcurrencyException($"Leave with id {leaveBefore.Id} was already updated");
            }

            if (leaveBefore.UserId != _requestStore.User.UserId)
            {
                _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);
            }

            // The candidate keeps its own Id, so LeaveForDaysExists does not count the leave being
            // edited as a clash with itself.
            bool leaveForDaysExists = await LeaveForDaysExists(leaveBefore with { From = from, To = to }, cancellationToken)
                .ConfigureAwait(false);

            if (leaveForDaysExists)
            {
                return null;
            }

            leaveAfter = await _leaveDatabase.SaveAsync(
                    leaveBefore with
                    {
                        From = from,
                        To = to,
                        LeaveTypeId = typeId,
                        ApproverId = approverId
                    },
                    CancellationToken.None)
                .ConfigureAwait(false);
        }

        await _leaveNotificationSender.SendLeaveUpdatedNotificationsAsync(
            leaveBefore,
            leaveAfter,
            requestedBy: _requestStore.User.UserId,
            cancellationToken);

        return leaveAfter;
    }

    /// <summary>
    /// Lets the owner ask for removal of an Approved leave by moving it to DeleteRequested. An
    /// approver then settles it with ApproveDeleteAsync or DenyDeleteAsync.
    /// </summary>
    public async Task<Leave> RequestDelete(
        int? leaveId,
        RandomSequence? timestamp,
        CancellationToken cancellationToken)
    {
        if (leaveId is null || timestamp is null)
        {
            throw new InvalidOperationException();
        }

        if (_requestStore.User == null)
        {
            throw new InvalidOperationException("Request user not set");
        }

        Leave? leaveBeforeForLock = await _leaveDatabase.GetAsync(leaveId.Value, cancellationToken).ConfigureAwait(false);

        if (leaveBeforeForLock == null)
        {
            throw new NotFoundException($"Leave with id {leaveId} was not found");
        }

        // The result is discarded. The call only checks that the stored approver still exists, is
        // not archived and holds EditLeave. When approval is off, a leave that still carries an
        // ApproverId makes this throw.
        await CheckApproverAsync(leaveBeforeForLock.ApproverId, cancellationToken).ConfigureAwait(false);

        Leave? leaveAfter;

        using (await _updateLockWithKey.LockAsync(key: leaveBeforeForLock.UserId.ToString(), cancellationToken))
        {
            Leave? leaveBefore = await _leaveDatabase.GetAsync(leaveId.Value, cancellationToken).ConfigureAwait(false);

            if (leaveBefore == null)
            {
                throw new NotFoundException($"Leave with id {leaveId} was not found");
            }

            if (!timestamp.Equals(leaveBefore.Timestamp))
            {
                throw new ConcurrencyException($"Leave with id {leaveBefore.Id} was already updated");
            }

            // Only the owner may request deletion, and only from Approved. Every other status
            // throws.
            if (leaveBefore.UserId != _requestStore.User.UserId ||
                leaveBefore.ApprovalStatus != LeaveApprovalStatus.Approved)
            {
                throw new InvalidOperationException();
            }

            leaveAfter = await _leaveDatabase
                .SaveAsync(
                    leaveBefore with { ApprovalStatus = LeaveApprovalStatus.DeleteRequested },
                    CancellationToken.None)
                .ConfigureAwait(false);
        }

        await _leaveNotificationSender.SendLeaveDeleteRequestedNotificationsAsync(leaveAfter, cancellationToken);

        return leaveAfter;
    }

    /// <summary>
    /// Reverses RequestDelete by moving DeleteRequested back to Approved. Unlike the other
    /// transitions, it sends no notification.
    /// </summary>
    public async Task<Leave> CancelDeleteRequest(
        int? leaveId,
        RandomSequence? timestamp,
        CancellationToken cancellationToken)
    {
        if (leaveId is null || timestamp is null)
        {
            throw new InvalidOperationException();
        }

        if (_requestStore.User == null)
        {
            throw new InvalidOperationException("Request user not set");
        }

        Leave? leaveBeforeForLock = await _leaveDatabase.GetAsync(leaveId.Value, cancellationToken).ConfigureAwait(false);

        if (leaveBeforeForLock == null)
        {
            throw new NotFoundException($"Leave with id {leaveId} was not found");
        }

        await CheckApproverAsync(leaveBeforeForLock.ApproverId, cancellationToken).ConfigureAwait(false);

        Leave leaveAfter;

        using (await _updateLockWithKey.LockAsync(key: leaveBeforeForLock.UserId.ToString(), cancellationToken))
        {
            Leave? leaveBefore = await _leaveDatabase.GetAsync(leaveId.Value, cancellationToken).ConfigureAwait(false);

            if (leaveBefore == null)
            {
                throw new NotFoundException($"Leave with id {leaveId} was not found");
            }

            if (!timestamp.Equals(leaveBefore.Timestamp))
            {
                throw new ConcurrencyException($"Leave with id {leaveBefore.Id} was already updated");
            }

            if (leaveBefore.UserId != _requestStore.User.UserId ||
                leaveBefore.ApprovalStatus != LeaveApprovalStatus.DeleteRequested)
            {
                throw new InvalidOperationException();
            }

            leaveAfter = await _leaveDatabase
                .SaveAsync(
                    leaveBefore with { ApprovalStatus = LeaveApprovalStatus.Approved },
                    CancellationToken.None)
                .ConfigureAwait(false);
        }

        return leaveAfter;
    }

    /// <summary>
    /// Moves Pending to Approved. It takes no per-user lock, and the timestamp comparison in
    /// EnsureValidLeaveForApprover is the only guard against concurrent edits.
    /// </summary>
    public async Task ApproveAsync(int id, RandomSequence timestamp, CancellationToken cancellationToken)
    {
        Leave leave = await EnsureValidLeaveForApprover(id, timestamp, cancellationToken).ConfigureAwait(false);

        if (leave.ApprovalStatus != LeaveApprovalStatus.Pending)
        {
            throw new InvalidOperationException();
        }

        Leave? leaveAfter = await _leaveDatabase
            .SaveAsync(leave with { ApprovalStatus = LeaveApprovalStatus.Approved }, CancellationToken.None)
            .ConfigureAwait(false);

        if (leaveAfter != null)
        {
            await _leaveNotificationSender
                .SendLeaveApprovedNotificationsAsync(leaveAfter, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Denial removes the leave from the database rather than storing a denied status. It is
    /// allowed from Pending and also from Approved. The notification receives the leave as it was
    /// before deletion, together with the approver's notes.
    /// </summary>
    public async Task DenyAsync(int id, string? approverNotes, RandomSequence timestamp, CancellationToken cancellationToken)
    {
        Leave leave = await EnsureValidLeaveForApprover(id, timestamp, cancellationToken).ConfigureAwait(false);

        if (leave.ApprovalStatus != LeaveApprovalStatus.Pending &&
            leave.ApprovalStatus != LeaveApprovalStatus.Approved)
        {
            throw new InvalidOperationException($"Deny not allowed. Leave status: {leave.ApprovalStatus}");
        }

        await _leaveDatabase.DeleteAsync(leave.Id, CancellationToken.None).ConfigureAwait(false);

        await _leaveNotificationSender.SendLeaveDeclinedNotificationsAsync(
            leave,
            approverNotes,
            cancellationToken);
    }

    /// <summary>
    /// Rejects a delete request by returning the leave from DeleteRequested to Approved, then
    /// notifies with the approver's notes.
    /// </summary>
    public async Task DenyDeleteAsync(int id, string? approverNotes, RandomSequence timestamp, CancellationToken cancellationToken)
    {
        Leave leave = await EnsureValidLeaveForApprover(id, timestamp, cancellationToken).ConfigureAwait(false);

        if (leave.ApprovalStatus != LeaveApprovalStatus.DeleteRequested)
        {
            throw new InvalidOperationException();
        }

        Leave? leaveAfter = await _leaveDatabase
            .SaveAsync(leave with { ApprovalStatus = LeaveApprovalStatus.Approved }, CancellationToken.None)
            .ConfigureAwait(false);

        if (leaveAfter != null)
        {
            await _leaveNotificationSender.SendLeaveDeleteDeniedNotificationsAsync(
                    leaveAfter,
                    approverNotes,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Completes a delete request by removing the leave. The notification gets the leave as it was
    /// loaded.
    /// </summary>
    public async Task ApproveDeleteAsync(int id, RandomSequence timestamp, CancellationToken cancellationToken)
    {
        Leave leave = await EnsureValidLeaveForApprover(id, timestamp, cancellationToken).ConfigureAwait(false);

        if (leave.ApprovalStatus != LeaveApprovalStatus.DeleteRequested)
        {
            throw new InvalidOperationException();
        }

        await _leaveDatabase.DeleteAsync(leave.Id, CancellationToken.None).ConfigureAwait(false);

        await _leaveNotificationSender.SendLeaveDeleteApprovedNotificationsAsync(leave, cancellationToken);
    }

    /// <summary>
    /// A missing leave is a silent no-op. Unlike the other write paths, this one takes no lock and
    /// checks no timestamp.
    /// </summary>
    public async Task DeleteAsync(int leaveId, CancellationToken cancellationToken)
    {
        if (_requestStore.User == null)
        {
            throw new InvalidOperationException("Request user not set");
        }

        Leave? leave = await GetAsync(leaveId, cancellationToken).ConfigureAwait(false);

        if (leave == null)
        {
            return;
        }

        bool isLeaveApprovalRequired = _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired();

        // When approval is required, someone other than the owner may delete only a Pending leave.
        // For example, user 3 deleting user 7's Approved leave throws, while user 7 may delete it
        // directly. When approval is off, this check never fires.
        if (leave.ApprovalStatus != LeaveApprovalStatus.Pending &&
            isLeaveApprovalRequired &&
            _requestStore.User.UserId != leave.UserId)
        {
            throw new InvalidOperationException(
                $"Delete not allowed. Leave status: {leave.ApprovalStatus}," +
                $" Is approval required {isLeaveApprovalRequired}," +
                $" Current userId:{_requestStore.User.UserId}, Leave userId {leave.UserId}");
        }

        // A non-owner who passed the status check still needs EditLeave.
        if (leave.UserId != _requestStore.User.UserId)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);
        }

        await _leaveDatabase.DeleteAsync(leaveId, cancellationToken);
    }

    /// <summary>
    /// Needs EditTeams rather than EditLeave. It deletes the user's leaves one at a time without
    /// the per-user lock, so a cancellation can leave some of them deleted.
    /// </summary>
    public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

        Leave[] leaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        int[] ids = leaves.Where(a => userId == a.UserId).Select(a => a.Id).ToArray();

        foreach (int leaveId in ids)
        {
            await _leaveDatabase.DeleteAsync(leaveId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Shared precheck for approver actions. It throws if approval is switched off, if the caller
    /// lacks EditLeave, if the leave is missing, or if the timestamp differs. The mismatch raises
    /// DBConcurrencyException from System.Data, a different type from the ConcurrencyException
    /// thrown by the owner paths.
    /// </summary>
    private async Task<Leave> EnsureValidLeaveForApprover(int id, RandomSequence timestamp, CancellationToken cancellationToken)
    {
        if (!_globalAppSettings.GetSnapshot().GetLeaveApprovalRequired())
        {
            throw new InvalidOperationException("Leave approval not required");
        }

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);

        Leave? leave = await GetAsync(id, cancellationToken).ConfigureAwait(false);

        if (leave == null)
        {
            throw new NotFoundException($"Leave with id {id} was not found");
        }

        if (!leave.Timestamp.Equals(timestamp))
        {
            throw new DBConcurrencyException($"Leave with id {leave.Id} was already updated");
        }

        return leave;
    }

    /// <summary>
    /// When approval is required, it resolves the approver (or the request user when none is
    /// given), looks up that user excluding archived ones, and requires the user to pass an
    /// EditLeave check on the server resource. For example, approverId 9 for an archived user
    /// throws "User 9 not found". When approval is off, it returns null, and any supplied id
    /// throws.
    /// </summary>
    private async Task<int?> CheckApproverAsync(int? approverId, CancellationToken cancellationToken)
    {
        if (_globalAppSettings.GetSnapshot().GetLeaveApprovalRequired())
        {
            UserDatabaseQuery query = UserDatabaseQuery.All.WithUserIds(approverId ?? _requestStore.User.UserId) with
            {
                IncludeArchived = false
            };

            // SingleOrDefault also throws if the query returns more than one user for the id.
            ServerUser user = (await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false)).SingleOrDefault() ??
                              throw new InvalidOperationException($"User {query.UserIds.Single()} not found");

            // The authorization reader filters the one-element array down to users allowed
            // EditLeave, so an empty result means the approver lacks the permission.
            ServerUser[] users = await _authorizationReader.GetAuthorizedUsersAsync(
                    ResourceKey.Server,
                    Operation.EditLeave,
                    users: new[] { user },
                    cancellationToken);

            if (!users.Any())
            {
                throw new SecurityException("Approver does not have necessary permission");
            }

            return user.UserId;
        }

        if (approverId.HasValue)
        {
            throw new InvalidOperationException("Leave approval not required");
        }

        return null;
    }

    /// <summary>
    /// Returns true when the owner has any other leave, of any status, sharing at least one day
    /// with the candidate's inclusive From..To range. Matches with the same Id are ignored, so a
    /// leave being updated does not block itself.
    /// </summary>
    private async Task<bool> LeaveForDaysExists(Leave leave, CancellationToken cancellationToken)
    {
        Leave[] current = await GetAsync(
                new LeaveQuery(
                    UserIds: new[] { leave.UserId },
                    leave.From,
                    leave.To,
                    OnlyApproved: false),
                cancellationToken)
            .ConfigureAwait(false);


        if (current.Any(a => a.Id != leave.Id))
        {
            return true;
        }

        return false;
    }
}
