/*
 * Part of UserService that records a mail error for a locked user, unlocks a user with their lock
 * secret and refreshes names from Active Directory. Locking and unlocking work as a pair. An
 * encrypted lock secret is stored when a user is locked or created. UnlockUserAsync decrypts it,
 * compares it in constant time with the caller's secret, and then stores the new password hash and
 * the encrypted token and cookie secret. The name refresh runs only under Windows authentication
 * and saves only when something changed.
 */
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users.Ldap;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System.DirectoryServices.AccountManagement;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
        {
            using var profilerItem = Profiler.Task(nameof(UserService) + "." + nameof(SetMailErrorAsync));

            var users = await _userDatabase
                .GetAsync(
                    UserDatabaseQuery.All
                        .WithUserIds([userId]),
                    cancellationToken).ConfigureAwait(false);

            var user = users.SingleOrDefault();

            // Only a stored user of type "ManicTime" that still has a lock secret may receive a
            // mail error; every other case throws.
            if (user == null)
            {
                throw new ArgumentException($"User with id {userId} could not be found.");
            }

            if (user.UserType != "ManicTime")
            {
                throw new InvalidOperationException("Invalid user type");
            }

            if (string.IsNullOrEmpty(user.LockSecret))
            {
                throw new InvalidOperationException("Invalid user active status.");
            }

            user = user.SetMailError(mailError);

            await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var profilerItem = Profiler.Task(nameof(UserService) + "." + nameof(UnlockUserAsync));

            var manicTimeUser = (ManicTimeUser)user;

            // All four values are required, and a missing one throws ArgumentException before any
            // lookup.
            if (string.IsNullOrEmpty(manicTimeUser.LockSecret)
                || string.IsNullOrEmpty(manicTimeUser.Password)
                || string.IsNullOrEmpty(manicTimeUser.Token)
                || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("UnlockUser arguments are missing.");
            }

            // The lookup ignores the caller's cancellation; only the final save honours it.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), CancellationToken.None).ConfigureAwait(false);

            var serverUser = users.SingleOrDefault();

            // Null covers both an unknown user and a user who is not locked, the same result as a
            // wrong secret below.
            if (serverUser == null || serverUser.LockSecret == null)
            {
                return null;
            }

            if (!LockSecretMatches(TripleDesCipher.Decrypt(serverUser.LockSecret), manicTimeUser.LockSecret))
            {
                return null;
            }

            // The password goes through _passwordHasher, while the token and the cookie secret are
            // only encrypted.
            var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
            var tokenHash = TripleDesCipher.Encrypt(manicTimeUser.Token);
            var cookieSecretHash = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

            var unlockedUser = serverUser.Unlock(passwordHash, tokenHash, cookieSecretHash);

            return await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A null expected value never matches. FixedTimeEquals takes the same time wherever the
        /// bytes differ, and inputs whose byte lengths differ return false.
        /// </summary>
        private static bool LockSecretMatches(string? expected, string actual)
        {
            if (expected == null)
            {
                return false;
            }

            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
        }

        public async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using var profilerItem = Profiler.Task(nameof(UserService) + ".UpdateNameFromActiveDirectory");

            // Only under Windows authentication is the user looked up, with UserKey used as the
            // security id.
            var isWindowsAuth = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows";

            var windowsUser = isWindowsAuth ? _windowsUserFinder.FindBySecurityId(user.UserKey) : null;

            if (windowsUser != null)
            {
                // The details lookup gets at most 30 seconds. When no name comes back, the stored
                // display name is kept.
                var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);

                var name = userDetails?.Name;

                // && binds before ||, so a save happens when a known name differs or when the
                // username changed. For example, a null name with a new username saves the new
                // username and keeps the old display name.
                if (name != null && user.DisplayName != name || user.Username != windowsUser.Username)
                {
                    await _userDatabase.SaveAsync(user.Update(windowsUser.Username, name ?? user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            using var profilerItem = Profiler.Task(nameof(UserService) + ".UpdateNamesFromActiveDirectory");

            // Users are refreshed one at a time, each with its own directory lookup and save.
            foreach (var user in users)
            {
                await UpdateNameFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
