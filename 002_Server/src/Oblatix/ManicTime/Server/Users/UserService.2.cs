using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Events;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Defaults;
using Oblatix.ManicTime.Server.Resources.Messages;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Server.Security.SecurityTypes;
using Oblatix.ManicTime.Server.Server;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Utils;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Tags.Cache;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Timelines.Cache;
using Oblatix.ManicTime.Server.Timelines.TimelineElements.Queueing;
using Oblatix.ManicTime.Server.Users.Mocking;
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


/// <summary>
/// Each of these calls opens its own database context and disposes it when the call returns.
/// </summary>
public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
{
        using (var db = dbProducer.CreateNew())
            await db.Users.ChangeUserEmailAsync(userId, email, cancellationToken).ConfigureAwait(false);
}

public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
{
            using (var db = dbProducer.CreateNew())
                await db.Users.RemoveAllExpiredPasswordResetsAsync(cancellationToken).ConfigureAwait(false);
}

public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
{
                    using (var db = dbProducer.CreateNew())
                        await db.Users.SetMailErrorAsync(userId, mailError, cancellationToken).ConfigureAwait(false);
}

    [SupportedOSPlatform("windows")]
    private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // Only users whose type is "Windows" are looked up in the directory; every other user is
        // left unchanged.
        if (user.UserType == "Windows")
        {
            var newName = adService.GetFormalNameOfUser(user.Username);
            var domainName = adService.GetDomainNameOfUser(user.Username);
            // The stored names change only when the directory returns a non-blank name that
            // differs from the current display name. A new domain name alone does not trigger an
            // update.
            if (!string.IsNullOrWhiteSpace(newName) && newName != user.DisplayName)
            {
                using (var db = dbProducer.CreateNew())
                    await db.Users.UpdateDisplayNameAndDomainNameAsync(user.UserId, newName, domainName, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private async Task RemoveAllUserReferencesAsync(int userId, CancellationToken cancellationToken)
    {
        #nullable disable
        // The owner is resolved through the global server instance rather than this service, and
        // its UserId is read without a null check.
        string ownerUsername = licenseSource.GetOwnerUsername();
        var ownerUser = await Server.Server.Instance.UserService.GetUserByNameAsync(ownerUsername, true, cancellationToken).ConfigureAwait(false);
        var activeUserId = ownerUser.UserId;
        #nullable restore
        // The license owner's references are never removed, so deactivating the owner leaves its
        // work-time settings and timelines in place.
        if (userId != activeUserId)
        {
            // Settings and timelines are deleted concurrently. If either task fails, WhenAll
            // rethrows after both have finished, and the other one's changes are not rolled back.
            await Task.WhenAll(
                DeleteCustomWorkTimeSettingsAsync(userId, cancellationToken),
                DeleteUserTimelinesAsync(userId, cancellationToken)
            ).ConfigureAwait(false);
        }
    }

    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        var settings = await Server.Server.Instance.SettingService.GetCustomWorkTimeSettingsAsync(cancellationToken).ConfigureAwait(false);
        // Every custom work-time setting is loaded and then filtered in memory by owner.
        var userSettings = settings.Where(a => a.OwnerId == userId);
        // SkipNulls drops delete calls that return no task, so WhenAll only waits on real tasks.
        // If no setting belongs to the user, WhenAll gets an empty array and completes at once.
        await Task.WhenAll(userSettings.Select(a =>
            Server.Server.Instance.SettingService.DeleteCustomWorkTimeSettingsAsync(a.SettingsId, cancellationToken)).SkipNulls().ToArray()
        ).ConfigureAwait(false);
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        var timelines = await Server.Server.Instance.TimelineService.GetAllTimelinesAsync(cancellationToken).ConfigureAwait(false);
        var userTimelines = timelines.Where(a => a.OwnerId == userId);
        // Timelines are not deleted here. A delete job is queued for each timeline the user owns,
        // so they disappear only when the queue processes those jobs.
        await Task.WhenAll(userTimelines.Select(a =>
            Server.Server.Instance.QueueService.Insert(timelineDeleteJobDataProducer.GetEntryPoint(a.TimelineId),
                cancellationToken))
            .ToArray()
        ).ConfigureAwait(false);
    }
#nullable enable
    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        using var db = dbProducer.CreateNew();

        // The record is copied with Deleted set and the sync token and last sync time cleared,
        // then that copy is persisted. The caller's instance is left unchanged, and the copy is
        // returned so the caller can see the new state.
        var serverUserUpdated = serverUser with { Deleted = true, TimelineSyncToken = null, LastSyncTimeUtc = null };
        await db.Users.UpdateUserAsync(serverUserUpdated, cancellationToken).ConfigureAwait(false);

        return serverUserUpdated;
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        var licenseState = await wrapperService.GetLicenseStatusAsync(cancellationToken);
        var maxUsers = licenseState.MaxUsers;
        var users = await GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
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
        // The operation builder is created once per call and shared by every user in the batch.
        var usersOperatinBuilder = await CreateUserOperationBuilderAsync(cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if two users share a UserId.
        return users.ToDictionary(a => a.UserId, a => (IReadOnlySet<ServerUserOperation>)usersOperatinBuilder.GetAllowedOperations(a, currentUserId, true));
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
        var usersOperatinBuilder = await CreateUserOperationBuilderAsync(cancellationToken).ConfigureAwait(false);
        return usersOperatinBuilder.CheckAllowedOperations(user, currentUserId, serverUserOperation);
    }
#nullable disable
}
