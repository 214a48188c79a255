/*
 * Part of UserService that creates locked users, changes a user's email, closes users and answers
 * whether an operation is allowed on a user. Records are read from and written back to
 * _userDatabase as whole ServerUser values. Each change produces a new value through methods such
 * as Archive, Deactivate or Update. Secrets are stored encrypted by TripleDesCipher. A newly
 * created user has no password until UnlockUserAsync receives the matching lock secret and
 * supplies one.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        ///<inheritdoc/>
        public async Task<ServerUser?> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var __ = Profiler.Task("UserService.CreateUserAsync", null);
            // The cast throws InvalidCastException for any other kind of IUserSource.
            var manicTimeUser = (ManicTimeUser)user;
            if (string.IsNullOrEmpty(manicTimeUser.LockSecret)
                || string.IsNullOrEmpty(manicTimeUser.Username)
                || !manicTimeUser.ValidateEmail())
                throw new ArgumentException("CreateUser arguments are invalid or missing.");

            // The lock secret is encrypted rather than hashed, because UnlockUserAsync decrypts it
            // in order to compare it.
            var hashedLockCode = TripleDesCipher.Encrypt(manicTimeUser.LockSecret);

            // The type is fixed to "ManicTime". Password and tokens stay null, and the status is
            // Locked, until the user is unlocked.
            var newUser = ServerUser.CreateNew(
                "ManicTime",
                manicTimeUser.UserKey,
                manicTimeUser.Username,
                manicTimeUser.DisplayName,
                null,
                null,
                null,
                hashedLockCode,
                (int)ServerUserStatus.Locked,
                null);

            // When the user count is not below the licence limit, the user is still saved, but as
            // archived.
            var below = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            if (!below)
                newUser = newUser.Archive();
            return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
        }

        ///<inheritdoc/>
        public async Task ChangeUserEmailAsync(int userId, string? email, CancellationToken cancellationToken)
        {
            using var __ = Profiler.Task("UserService.ChangeUserEmailAsync", null);
            var users = await _userDatabase.GetAsync(
                    query: UserDatabaseQuery.All.WithUserIds(userId),
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            var user = users.SingleOrDefault();
            if (user == null)
                throw new NotFoundException($"User with id {userId} could not be found.");
            // A user of another type gets UserNotFoundException, which differs from the
            // NotFoundException thrown for a missing id.
            if (user.UserType != "ManicTime")
                throw new UserNotFoundException();

            var salt = TripleDesCipher.Encrypt(_tokenGenerator.Generate());
            var securityToken = TripleDesCipher.Encrypt(_tokenGenerator.Generate());
            // The email becomes the username, and the lower-cased email becomes the user key; a
            // null email sets both to null. A new salt and a new security token are generated
            // while the password hash is kept. The save ignores cancellation.
            await _userDatabase.SaveAsync(
                    user.Update(email, user.DisplayName, email?.ToLowerInvariant())
                        .ResetPasswordHard(user.Password, salt, securityToken),
                    cancellationToken: CancellationToken.None);

            // Logs the key and username from before the change, since user still holds the old
            // record.
            _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
        }

        ///<inheritdoc/>
        public async Task<ServerUser?> CloseUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            // The user is looked up by type and key, not by the passed object's id, so the
            // currently stored record is the one deactivated. Returns null when no user matches.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
            var foundServerUser = users.SingleOrDefault();
            if (foundServerUser == null)
                return null;

            var closedUser = foundServerUser.Deactivate();
            return await _userDatabase.SaveAsync(closedUser, cancellationToken).ConfigureAwait(false);
        }

        public async Task<bool> GetUserAllowedOperationAsync(ServerUser user, ServerUserOperation serverUserOperation,
            int currentUserId, CancellationToken cancellationToken)
        {
            var authenticationType = _globalAppSettings.GetSnapshot(null, false).AuthenticationType();
            var userCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            // The allowed operations depend on the authentication type, the current user's id and
            // whether the licence still has room.
            var userAllowedOperations = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(
                    authenticationType: authenticationType,
                    currentUserId: currentUserId,
                    userCountBelowLicenseLimit: userCountBelowLicenseLimit
                ))
                .GetAllowedOperations(user);
            return userAllowedOperations.Contains(serverUserOperation);
        }
    }
}
