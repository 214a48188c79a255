/*
 * Removes a user's data from the server and clears expired password-reset requests.
 * RemoveAllUserReferences works through the stores one after another: timelines, server roles,
 * tenant-scoped leave and notification data, team membership, custom work time settings,
 * screenshots and the user record. It ends by wiping the settings stored under the user's scope.
 * RemoveAllExpiredPasswordResetsAsync loads every user and saves back a copy without reset data
 * for each one whose request is older than a day.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Multitenancy;
using Oblatix.ManicTime.Server.PasswordPolicy;
using Oblatix.ManicTime.Server.Security.Authentication;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Security.SecurityTypes;
using Microsoft.Win32;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllUserReferences(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllUserReferences", null))
            {
                await DeleteUserTimelinesAsync(userId, cancellationToken).ConfigureAwait(false);

                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(userId, cancellationToken);

                // The tenant scope is created from the user id and stays open only for the leave,
                // notification and leave-type deletes, so those calls run inside it.
                using (var _ = _tenantScopeFactory.Create(userId))
                {
                    await _leaveService.DeleteAllForUserAsync(userId, cancellationToken);
                    await _notificationService.DeleteAllForUser(userId, cancellationToken);

                    if (_multitenancySettings.Enabled)
                    {
                        // No user id is passed here, so which tenant's leave types go comes from
                        // the scope opened above, and only when multitenancy is enabled.
                        await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken);
                    }
                }

                var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                foreach (var team in teams)
                {
                    // Teams that do not list the user are skipped, so only affected teams are
                    // written back.
                    if (!team.Members.Any(a => a.UserId == userId))
                    {
                        continue;
                    }

                    // RemoveMember's return value is what gets saved.
                    await _teamDatabase.SaveAsync(team.RemoveMember(userId), cancellationToken).ConfigureAwait(false);
                }

                await DeleteCustomWorkTimeSettingsAsync(userId, cancellationToken).ConfigureAwait(false);
                await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(userId.ToString(), cancellationToken).ConfigureAwait(false);
                await _userDatabase.DeleteAsync(userId, cancellationToken).ConfigureAwait(false);

                // Every root key under the User scope for this id is deleted, and the deletions
                // are applied through the single CommitAsync.
                using (var updater = await _globalAppSettings.GetUpdaterAsync(new[]
                {
                    new SettingsScope("User", userId.ToString())
                }, null, cancellationToken).ConfigureAwait(false))
                {
                    foreach (var key in updater.GetAllRootKeys())
                    {
                        updater.Delete(key);
                    }

                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null))
            {
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
                // A reset counts as expired only with both a secret and a date, and more than one
                // full day elapsed in local time: a request made Monday 10:00 is kept at Tuesday
                // 10:00 (exactly 1.0 days) and removed at 10:01.
                var expiredUsers = users.Where(a =>
                    a.PasswordResetSecret != null && a.PasswordResetDate.HasValue && DateTime.Now.Subtract(a.PasswordResetDate.Value).TotalDays > 1);

                foreach (var user in expiredUsers)
                {
                    await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
