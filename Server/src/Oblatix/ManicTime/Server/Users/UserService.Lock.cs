/*
 * Part of UserService that checks seat capacity, resolves user sources to stored users, locks
 * users and clears references left by deleted users. Each method reads the users it needs from
 * _userDatabase, derives a changed ServerUser and saves it back.
 */
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<bool> CanAddUserAsync(CancellationToken cancellationToken)
        {
            Entitlement licenseInfo = _licenseReader.Resolve();
            ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
            int? maxUsers = licenseInfo?.Limits.SeatCount;
            // Only non-archived users count against the seat count. Without an entitlement or a
            // seat count, the limit is 1. Example: 5 seats and 5 active users gives 5 < 5, which
            // is false.
            return users.Length < (maxUsers ?? 1);
        }

        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.GetOrCreateUsersAsync"))
            {
                List<ServerUser> users = new List<ServerUser>();
                
                // Sources are handled one at a time, and the result keeps their order.
                foreach (var user in userSources)
                {
                    GetOrCreateUserResult result = await GetOrCreateUserAsync(user, cancellationToken).ConfigureAwait(false);
                    users.Add(result.ServerUser);
                }
                return users.ToArray();
            }
        }

        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.LockUserAsync"))
            {
                // The cast throws for any source that is not a ManicTimeUser, and a missing lock
                // secret throws ArgumentException.
                ManicTimeUser manicTimeUser = (ManicTimeUser)user;
                if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
                    throw new ArgumentException("LockUser arguments are missing.");

                ServerUser[] serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
                ServerUser existingUser = serverUsers.SingleOrDefault();
                // An unknown user yields null.
                if (existingUser == null)
                    return null;

                // The new lock secret is stored encrypted, so that UnlockUserAsync can decrypt it
                // and compare it.
                ServerUser lockedUser = existingUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret));
                return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllDeletedUserReferences"))
            {
                // The query also asks for users marked as deleted, and only users flagged Deleted
                // are processed. References are removed for each of them, so repeated runs visit
                // the same users again.
                ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
                foreach (var deletedUser in users.Where(u => u.Deleted))
                {
                    await RemoveAllUserReferencesAsync(deletedUser.UserId, cancellationToken);
                }
            }
        }
    }
}
