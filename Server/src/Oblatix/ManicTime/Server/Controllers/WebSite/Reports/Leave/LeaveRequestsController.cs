/*
 * Exposes the web UI's leave-approval endpoints. Two reads list the leave requests whose approver
 * is the signed-in user, and two writes approve or deny either a request or its deletion. Reads go
 * through LeaveRequestsControllerService and return view models. Writes call LeaveService directly
 * and pass back the timestamp string that the reads produced for each row, so a client must list
 * before it acts.
 */
using System.Data;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;

[Route("ui-api/leaveRequests")]
[Authorize]
public class LeaveRequestsController : Controller
{
    private readonly RequestStore _requestStore;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly LeaveRequestsControllerService _leaveRequestsControllerService;
    private readonly LeaveOfAbsence.LeaveService _leaveService;

    public LeaveRequestsController(RequestStore requestStore, IAuthorizationTokenAccessor authorizationTokenAccessor, LeaveRequestsControllerService leaveRequestsControllerService, LeaveOfAbsence.LeaveService leaveService)
    {
        _requestStore = requestStore;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _leaveRequestsControllerService = leaveRequestsControllerService;
        _leaveService = leaveService;
    }

    [HttpGet]
    public async Task<Models.LeavesViewModel> Get(int year, CancellationToken cancellationToken)
    {
        // The EditLeave check runs before any lookup. The approver id always comes from the
        // request store's signed-in user and is never taken from the caller.
        _authorizationTokenAccessor.Token!.AssertAuthorized(Operation.EditLeave);

        // The year filters on each leave's start date only; the service shows how this works
        // across a year boundary.
        return new Models.LeavesViewModel(await _leaveRequestsControllerService.GetLeaveRequestsForApproverAsync(_requestStore.User.UserId, year, cancellationToken));
    }

    [HttpGet("getAllUnapproved")]
    public async Task<Models.LeavesViewModel> GetAllUnapproved(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token!.AssertAuthorized(Operation.EditLeave);

        return new Models.LeavesViewModel(await _leaveRequestsControllerService.GetAllUnapprovedLeaveRequestsForApproverAsync(_requestStore.User.UserId, cancellationToken));
    }

    [HttpPost("setApproved")]
    public async Task<bool> SetApproved(int id, bool isApproved, string? approverNotes, string timestamp, CancellationToken cancellationToken)
    {
        // A token holding ModifyNotAllowed gets true back without any call to LeaveService, so a
        // true response alone does not show that the leave changed.
        if (_authorizationTokenAccessor.Token!.IsAuthorized(Operation.ModifyNotAllowed))
            return true;

        try
        {
            if (isApproved)
            {
                // The timestamp is the string the list endpoints emit from Leave.Timestamp. It is
                // parsed back before the service call, so a malformed value throws in Parse before
                // the service is ever called.
                await _leaveService.ApproveAsync(id, RandomSequence.Parse(timestamp), cancellationToken);
            }
            else
            {
                // Only the deny path forwards approverNotes; on approval the notes argument is
                // ignored.
                await _leaveService.DenyAsync(id, approverNotes, RandomSequence.Parse(timestamp), cancellationToken);
            }
        }
        catch (DBConcurrencyException)
        {
            return false;
        }

        return true;
    }

    [HttpPost("setDeleteApproved")]
    public async Task<bool> SetDeleteApproved(int id, bool isDeleteApproved, string? approverNotes, string timestamp, CancellationToken cancellationToken)
    {
        // Same flow as SetApproved, applied to a pending deletion: the ModifyNotAllowed
        // short-circuit, the timestamp parse and the mapping of concurrency failures to false all
        // behave the same.
        if (_authorizationTokenAccessor.Token!.IsAuthorized(Operation.ModifyNotAllowed))
            return true;

        try
        {
            if (isDeleteApproved)
            {
                await _leaveService.ApproveDeleteAsync(id, RandomSequence.Parse(timestamp), cancellationToken);
            }
            else
            {
                await _leaveService.DenyDeleteAsync(id, approverNotes, RandomSequence.Parse(timestamp), cancellationToken);
            }
        }
        catch (DBConcurrencyException)
        {
            return false;
        }

        return true;
    }
}
