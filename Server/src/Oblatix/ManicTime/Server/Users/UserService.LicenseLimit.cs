using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security.SecurityTypes;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Teams;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

using Microsoft.Extensions.Configuration;
using System.Runtime.Versioning;

/// <summary>
/// Service for managing users.
/// </summary>
public partial class UserService : IUserService
{
/// <summary>
/// Creates a new user source suitable for this service implementation.
/// </summary>
/// <param name="username">Username.</param>
/// <param name="displayName">Display name.</param>
/// <param name="token">Token of external user.</param>
/// <param name="cookieSecret">Cookie secret.</param>
/// <param name="password">Password.</param>
/// <param name="lockSecret">Lock secret.</param>
/// <param name="passwordResetSecret">Password reset secret.</param>
public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
    => new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);


    private Task RemoveAllUserReferencesAsync(int userId, CancellationToken cancellationToken)
        => RemoveAllUserReferences(userId, cancellationToken);

    private Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        => RemoveUserFromCustomWorkTimesAsync(userId, cancellationToken);

    private Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        => DeleteAllUserTimelinesAsync(userId, cancellationToken);
#nullable enable
    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        return await CloseUserAsync(serverUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        var maxUsers = _licenseReader.Resolve()?.Limits.SeatCount ?? 1;
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // Take(maxUsers + 1) stops counting once the limit is exceeded, so the check never walks
        // all users. With maxUsers 5, six active users give a count of 6, which is above 5, and
        // the result is false; five give 5 and the result is true.
        return users.Where(a => !a.Deleted).Take(maxUsers + 1).Count() <= maxUsers;
    }

    /// <summary>
    /// Gets all allowed operations of given <paramref name="users"/>.
    /// </summary>
    /// <param name="users">Users to check.</param>
    /// <param name="currentUserId">Id of the currently logged-in user.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns><inheritdoc cref="IUserService.GetAllowedOperationsAsync"/></returns>
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        return await GetOperationsAsync(currentUserId, users, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks if the given <paramref name="user"/> is allowed the operation <paramref name="serverUserOperation"/>.
    /// </summary>
    /// <param name="user">User to check.</param>
    /// <param name="currentUserId">Id of the currently logged-in user.</param>
    /// <param name="serverUserOperation">Operation to check.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        return await GetUserAllowedOperationAsync(user, serverUserOperation, currentUserId, cancellationToken).ConfigureAwait(false);
    }
#nullable disable
}
