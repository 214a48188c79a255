/*
 * Builds the approver's leave lists for the web UI. Each query loads every user, every leave type
 * and every leave, then filters the leaves in memory to those assigned to the given approver. It
 * joins each remaining leave with its user and type by dictionary lookup. It also counts the
 * leave's working days through a single RangeService created for that call.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;

public class LeaveRequestsControllerService
{
    private readonly LeaveService _leaveService;
    private readonly IUserDatabase _userDatabase;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly RangeServiceProvider _rangeServiceProvider;

    public LeaveRequestsControllerService(LeaveService leaveService, IUserDatabase userDatabase, LeaveTypeDatabase leaveTypeDatabase, RangeServiceProvider rangeServiceProvider)
    {
        _leaveService = leaveService;
        _userDatabase = userDatabase;
        _leaveTypeDatabase = leaveTypeDatabase;
        _rangeServiceProvider = rangeServiceProvider;
    }

    public async Task<LeaveViewModel[]> GetLeaveRequestsForApproverAsync(int currentUserId, int year, CancellationToken cancellationToken)
    {
        IEnumerable<LeaveOfAbsence.Leave> leaves;
        // ToDictionary throws on a duplicate key. The indexers in the projection below throw
        // KeyNotFoundException if a leave refers to a user or leave type missing from these maps.
        var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.UserId);
        var leaveTypes = (await _leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.Id);
        // Only the start date decides the year. A leave that starts on 30 December and ends on 3
        // January of the next year is listed only under the first year.
        leaves = (await _leaveService.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(a =>
            a.ApproverId == currentUserId &&
            a.From.Year == year);

        // One RangeService serves every leave in the projection. The ToArray at the end forces the
        // lazy Where and Select to run before the method returns, so every row uses this same
        // instance.
        var rangeService = _rangeServiceProvider.Create();

        return leaves.Select(a => new LeaveViewModel(
            a.Id,
            LeaveUserViewModel.CreateFromServerUser(users[a.UserId]),
            leaveTypes[a.LeaveTypeId],
            a.From.ToDateTime(),
            a.To.ToDateTime(),
            a.ApprovalStatus,
            a.ApproverId,
            a.ApproverNotes,
            GetNoOfWorkingDays(rangeService, a.From.ToDateTime(), a.To.ToDateTime()),
            a.Timestamp.ToString())).ToArray();
    }
    
    public async Task<LeaveViewModel[]> GetAllUnapprovedLeaveRequestsForApproverAsync(int currentUserId, CancellationToken cancellationToken)
    {
        IEnumerable<LeaveOfAbsence.Leave> leaves;
        var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.UserId);
        var leaveTypes = (await _leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.Id);
        // Unlike the yearly list, no date filter applies here. Only leaves still waiting on a
        // decision are kept: new requests (Pending) and removal requests (DeleteRequested).
        leaves = (await _leaveService.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(a =>
            a.ApproverId == currentUserId && 
            (a.ApprovalStatus is LeaveApprovalStatus.Pending or LeaveApprovalStatus.DeleteRequested));

        var rangeService = _rangeServiceProvider.Create();

        return leaves.Select(a => new LeaveViewModel(
            a.Id,
            LeaveUserViewModel.CreateFromServerUser(users[a.UserId]),
            leaveTypes[a.LeaveTypeId],
            a.From.ToDateTime(),
            a.To.ToDateTime(),
            a.ApprovalStatus,
            a.ApproverId,
            a.ApproverNotes,
            GetNoOfWorkingDays(rangeService, a.From.ToDateTime(), a.To.ToDateTime()),
            a.Timestamp.ToString())).ToArray();
    }

    /// <summary>
    /// Counts working days as the number of entries GetWorkDays returns for the span. ToDate drops
    /// the time of day from both ends before the call.
    /// </summary>
    private int GetNoOfWorkingDays(Analytics.RangeService rangeService, DateTime from, DateTime to)
    {
        return (rangeService.GetWorkDays(from.ToDate(), to.ToDate(), false)).Length;
    }
}
