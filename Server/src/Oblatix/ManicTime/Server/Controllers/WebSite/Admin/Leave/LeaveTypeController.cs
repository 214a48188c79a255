/*
 * Admin endpoints for leave types. They read one type, create a type or change its name and color,
 * delete a type together with every leave using it, count those leaves before a delete, set the
 * global approval-required flag, and return the admin view. Every write endpoint applies the same
 * guard order: a token granted ModifyNotAllowed returns without changing anything, and otherwise
 * EditSettings is asserted. Delete removes the dependent leaves before the type itself, and
 * ConfirmDelete reports how many leaves that would be.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave
{
    [Route("ui-api/leaveType")]
    [Authorize]
    public class LeaveTypeController : Controller
    {
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly LeaveDatabase _leaveDatabase;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly AuthorizationReader _authorizationReader;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;

        public LeaveTypeController(
            LeaveTypeDatabase leaveTypeDatabase,
            LeaveDatabase leaveDatabase,
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            AuthorizationReader authorizationReader,
            GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase)
        {
            _leaveTypeDatabase = leaveTypeDatabase;
            _leaveDatabase = leaveDatabase;
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _authorizationReader = authorizationReader;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
        }

        [HttpGet]
        public Task<LeaveType> Get(int id, CancellationToken cancellationToken)
        {
            return _leaveTypeDatabase.GetAsync(id, cancellationToken);
        }

        [HttpPost]
        [Route("edit")]
        public async Task Edit(int? id, string name, string color)
        {
            // Holding ModifyNotAllowed ends the request quietly with no change. The EditSettings
            // assertion is only reached when this is not granted.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            {
                return;
            }
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            LeaveType leaveType;
            if (id != null)
            {
                // For an existing type, the record is loaded and copied with a with-expression.
                // Only Name and Color are replaced, so every other field keeps its stored value.
                leaveType = await _leaveTypeDatabase.GetAsync(id.Value, CancellationToken.None).ConfigureAwait(false);
                leaveType = leaveType with { Name = name, Color = color };
            }
            else
            {
                // When no id is given, a new type is built by CreateNew.
                leaveType = LeaveType.CreateNew(name, color);
            }
            // CancellationToken.None is passed, so a client disconnect does not cancel the save.
            await _leaveTypeDatabase.SaveAsync(leaveType, CancellationToken.None).ConfigureAwait(false);
        }

        [HttpPost]
        [Route("delete")]
        public async Task Delete(int id)
        {
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            {
                return;
            }
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            var leaves = await _leaveDatabase.GetAllAsync(CancellationToken.None).ConfigureAwait(false);
            // All leaves are loaded and filtered in memory by LeaveTypeId. Each match is then
            // deleted one at a time before the type itself is removed.
            var ids = leaves.Where(a => a.LeaveTypeId == id).Select(a => a.Id).ToArray();
            foreach (int leaveId in ids)
            {
                await _leaveDatabase.DeleteAsync(leaveId, CancellationToken.None).ConfigureAwait(false);
            }

            await _leaveTypeDatabase.DeleteAsync(id, CancellationToken.None).ConfigureAwait(false);
        }

        [HttpPost]
        [Route("confirmDelete")]
        public async Task<int> ConfirmDelete(int id)
        {
            var leaves = await _leaveDatabase.GetAllAsync(CancellationToken.None).ConfigureAwait(false);
            // This uses the same filter as Delete, so the count equals the number of leaves Delete
            // would remove for this id.
            return leaves.Count(a => a.LeaveTypeId == id);
        }

        [HttpPost]
        [Route("saveApprovalRequired")]
        public async Task SaveApprovalRequired(bool approvalRequired)
        {
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            {
                return;
            }
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            // The change is written only by CommitAsync. The using block disposes the updater
            // afterwards.
            IGlobalAppSettingsUpdater updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            using (updater)
            {
                updater.SetLeaveApprovalRequired(approvalRequired);
                await updater.CommitAsync(CancellationToken.None);
            }
        }

        [HttpGet]
        [Route("allAdmin")]
        public async Task<LeaveViewModelAdmin> GetAllAdmin(CancellationToken cancellationToken)
        {
            // The flag is read from a snapshot of the global settings.
            bool approvalRequired = _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired();
            LeaveType[] leaveTypes = await _leaveTypeDatabase.GetAllAsync(cancellationToken);
            ServerUser[] allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken);
            // The last argument is true only when at least one user holds EditLeave on the server
            // resource. A null result counts as none, because a null Length compared with > 0 is
            // false.
            ServerUser[] approvingPeople = await _authorizationReader.GetAuthorizedUsersAsync(ResourceKey.Server, Operation.EditLeave, allUsers, cancellationToken);
            return new LeaveViewModelAdmin(leaveTypes, approvalRequired, approvingPeople?.Length > 0);
        }
    }
}
