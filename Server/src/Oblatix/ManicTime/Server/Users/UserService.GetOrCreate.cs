/*
 * Looks up the server user for a user source by its user type and key, creating one when none
 * exists. It can also fetch that user without creating it, and map users to the operations allowed
 * on them. Lookup and creation run under a lock keyed by the formatted type and key, so concurrent
 * calls for one identity cannot both insert a row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.GetOrCreateUserAsync"))

        {
            // The lock is per identity, so calls for different users run in parallel while the
            // read and save for one user stay together.
            using (await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false))
            {
                var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
                if (user == null)
                {
                    // Only a source whose runtime type is exactly ManicTimeUser is refused
                    // creation; derived types fall through and get created.
                    if (userSource.GetType() == typeof(ManicTimeUser))
                    {
                        throw new UserNotFoundException();
                    }

                    using (Profiler.Task("CreateUser"))
                    {
                        // Details are fetched with a 10-second timeout; a null name is stored as
                        // an empty string.
                        var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                        user = ServerUser.CreateNew(
                            userSource.UserType,
                            userSource.UserKey,
                            userSource.Username ?? "",
                            userDetails.Name ?? "",
                            null,
                            null,
                            null,
                            null,
                            (int)ServerUserStatus.Active,
                            null);
                        // When the license limit is reached the new user is still stored, but
                        // archived instead of active.
                        if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
                        {
                            user = user.Archive();
                        }

                        user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
                    }

                    // The flag is false for a newly created user and true when the user already
                    // existed.
                    return new GetOrCreateUserResult(user, false);
                }

                // A null source username keeps the stored one, so a null never counts as a change
                // and causes no needless save.
                if (user.Username != (userSource.Username ?? user.Username))
                {
                    // Only the username changes; display name and key are kept. Stored "ann" with
                    // source "bob" saves "bob".
                    user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
                }

                return new GetOrCreateUserResult(user, true);
            }
        }
    }

    /// <summary>
    /// Uses the same query without the lock and never creates, returning null when no user matches.
    /// </summary>
    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.GetAsync"))
        {
            return (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        }
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        // The license check runs once and applies to every user in the map.
        var usersOperationsBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false)));
        // ToDictionary throws if two users share a UserId.
        return users.ToDictionary(a => a.UserId, a => (IReadOnlySet<ServerUserOperation>)usersOperationsBuilder.GetAllowedOperations(a));
    }
}
