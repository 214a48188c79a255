/*
 * Part of UserService that deletes users, with helpers for clearing their data, and records a
 * password reset request. DeleteAsync saves the user's deleted flag before removing references, so
 * the flag is stored even if a later step fails. Work-time settings are edited through an updater
 * that must be committed for changes to take effect and is disposed either way.
 */
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.Delete"))
            {
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);

                var user = users.SingleOrDefault();

                // A missing or already deleted user is left alone, so calling this again does
                // nothing.
                if (user != null && !user.Deleted)
                {
                    await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

                    await RemoveAllUserReferencesAsync(userId, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task DeleteAllUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            // All timelines are loaded and filtered by owner in memory. Each owned timeline is
            // then deleted in turn, with "DeleteUser" as the reason.
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            var timelinesOfDeletedUser = timelines.Where(c => c.OwnerId == userId);

            foreach (var timeline in timelinesOfDeletedUser)
            {
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task RemoveUserFromCustomWorkTimesAsync(int userId, CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot();

            // With OpenID Connect and multitenancy enabled, the updater from GetUpdaterAsync is
            // used; otherwise the global-scope updater is used. Neither wait can be cancelled.
            var globalSettingsUpdater = GlobalAppSettingsExtensions.AuthenticationType(snapshot) == "OpenIdConnect" && snapshot.Get<bool>("multitenancy.enabled")
                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

            using (globalSettingsUpdater)
            {
                var customWorkTimeSettings = globalSettingsUpdater.GetWorkTimeCustomWorkTime();

                // ToArray fixes the matches before RemoveRange changes the list, so the removal
                // does not run over a sequence that is still reading that list.
                var toBeRemoved = customWorkTimeSettings.Where(p => p.UserId == userId).ToArray();

                // Nothing is committed when the user had no custom work time, but the updater is
                // still disposed.
                if (toBeRemoved.Any())
                {
                    customWorkTimeSettings.RemoveRange(toBeRemoved);

                    globalSettingsUpdater.SetWorkTimeCustomWorkTime(customWorkTimeSettings);

                    await globalSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ForgetPasswordAsync"))
            {
                // Both the reset secret and its date are required; if either is missing, this
                // throws ArgumentException.
                if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null)
                {
                    throw new ArgumentException("ForgetPassword arguments are missing.");
                }

                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);

                var user = users.SingleOrDefault();

                // An unknown user or a user who is still locked gets null, so a reset is only
                // recorded for unlocked users.
                if (user == null || !string.IsNullOrEmpty(user.LockSecret))
                {
                    return null;
                }

                // Stores the reset secret encrypted, together with its date.
                var modifiedUser = user.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);


                return await _userDatabase.SaveAsync(modifiedUser, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
