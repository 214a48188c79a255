using Oblatix.ManicTime.Server.Automation;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Notifications.ServerEvents;
using Oblatix.ManicTime.Server.Notifications.ServerEvents.Events;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.DomainServices;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Resources;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        private readonly IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly LeaveService _leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly ITimelineService _timelineService;
        private readonly PasswordHasher _passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<UserService> _logger;
        private readonly TokenGenerator _tokenGenerator;
        private readonly TenantScopeFactory _tenantScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly NotificationService _notificationService;
        private readonly EntitlementProvider _licenseReader;
        public bool CanEditUsers => true;

        private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);

        public UserService(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase,
            TeamDatabase teamDatabase, LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase,
            IWindowsUserFinder windowsUserFinder, ITimelineService timelineService, PasswordHasher passwordHasher,
            ScreenshotsDiagnosticsService screenshotsDiagnosticsService, GlobalAppSettings globalAppSettings,
            ILogger<UserService> logger, TokenGenerator tokenGenerator, TenantScopeFactory tenantScopeFactory,
            IMultitenancySettings multitenancySettings, NotificationService notificationService, IServiceProvider serviceProvider)
        {
            _userDatabase = userDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _teamDatabase = teamDatabase;
            _leaveService = leaveService;
            _leaveTypeDatabase = leaveTypeDatabase;
            _windowsUserFinder = windowsUserFinder;
            _timelineService = timelineService;
            _passwordHasher = passwordHasher;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _globalAppSettings = globalAppSettings;
            _logger = logger;
            _tokenGenerator = tokenGenerator;
            _tenantScopeFactory = tenantScopeFactory;
            _multitenancySettings = multitenancySettings;
            _notificationService = notificationService;
            _licenseReader = serviceProvider.GetRequiredService<EntitlementProvider>();
        }

        /// <summary>
        /// Deletion is soft. A fresh code is stored as the user's confirmation code. Windows users
        /// are also marked in the directory remover with the same code, so both records share one
        /// value.
        /// </summary>
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            var confirmationCode = ManicTimeGuid.NewGuid().ToString();

            if ((await _userDatabase.GetAsync(userId, cancellationToken)).UserSourceUri.IsWindowsUserUri())
            {
                var activeDirectoryRemover = _userDatabase.CreateActiveDirectoryRemover();
                await activeDirectoryRemover.MarkUserForDeletionAsync(userId, confirmationCode, cancellationToken);
            }

            await _userDatabase.SetConfirmationCodeWithoutConfirmationAsync(userId, confirmationCode, confirmationCode, cancellationToken);

            await _notificationService.NotifyAsync(Notification.From(new UserDeletedEvent
            {
                ContextId = ++EventSequenceId.Instance,
                UserId = userId,
            }), cancellationToken);
        }

        /// <summary>
        /// Only users flagged IsDeleted are processed. Their leave and timeline references are
        /// removed one user at a time, leave references first.
        /// </summary>
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            var referenceUsers = await _userDatabase.GetCollectionAsync(cancellationToken);

            foreach (var referenceUser in referenceUsers.Where(o => o.IsDeleted))
            {
                var deletedUserId = referenceUser.Id;
                await _leaveService.RemoveReferencesToUserAsync(deletedUserId, cancellationToken);
                await _timelineService.RemoveReferencesToUserAsync(deletedUserId, cancellationToken);
            }
        }

        [SupportedOSPlatform("windows")]
        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            await _userDatabase.UpdateWindowsNamesAsync(cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            var refUsers = await _userDatabase.GetCollectionAsync(cancellationToken);
            // For each name that appears more than once, the first holder is renamed to name plus
            // a counter starting at 2, and the list is reloaded after each rename. For example,
            // three users named "ann" become "ann2", "ann3" and one "ann". The loop stops once a
            // single holder of the original name remains.
            var duplicates = refUsers.Select(x => x.Name).Duplicates();

            foreach (var duplicate in duplicates)
            {
                var i = 2;
                var users = refUsers.Where(x => x.Name == duplicate).ToList();
                while (users.Count > 1)
                {
                    await _userDatabase.SetNameAsync(users[0].Id, duplicate + i, cancellationToken);
                    i++;
                    refUsers = await _userDatabase.GetCollectionAsync(cancellationToken);
                    users = refUsers.Where(x => x.Name == duplicate).ToList();
                }
            }
        }

        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            // Each source goes through the locked single-user path, so the per-URI serialization
            // also applies to batches.
            return await userSources.MapAsync((u, t) => GetOrCreateUserAsync(u, t).ProjectToResult(), cancellationToken);
        }

        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            // Serializes lookup-or-create per user source URI, so two concurrent logins for the
            // same identity cannot both miss the lookup and create two accounts. Different URIs
            // still proceed in parallel.
            using (await _getOrCreateUserLock.LockAsync(userSource.Uri(), cancellationToken))
            {
                // The fast path: an account already stored under this exact source URI is returned
                // unchanged, with the flag reporting it as not newly created.
                var user = await _userDatabase.GetByUserSourceUriAsync(userSource.Uri(), cancellationToken, true);
                if (user != null) return new GetOrCreateUserResult(user, false);

                var isOnDomain = _windowsUserFinder.IsOnDomain();
                if (isOnDomain && userSource.Uri().IsWindowsUserUri())
                {
                    var findWindowsUserResult = await _windowsUserFinder.GetWindowsUserAsync(userSource as ManicTimeUser);
                    var (windowsUser, isNewUser) = findWindowsUserResult;

                    if (!isNewUser && windowsUser != null)
                    {
                        // A known Windows user may already exist under its SID with a different
                        // URI. In that case the stored account is reused, and its login permission
                        // is synced from the directory's AllowLogin value.
                        var existingWindowsUser = await _userDatabase.GetUserBySidAsync(windowsUser.Uri.WindowsUserUriToSid(), cancellationToken, true);
                        if (existingWindowsUser != null)
                        {
                            await _userDatabase.SetAllowLoginAsync(existingWindowsUser.Id, windowsUser.AllowLogin, cancellationToken);
                            return new GetOrCreateUserResult(existingWindowsUser, false);
                        }
                    }
                    else if (windowsUser != null)
                    {
                        // Looks up an app account with the same username across all tenants. If
                        // one is found, it is converted to this Windows identity by switching its
                        // source URI, and no second account is created.
                        var existingManicTimeUser =
                            await _tenantScopeFactory.ExecuteWithoutTenant(() =>
                                _userDatabase.GetManicTimeUserByUsernameAsync(windowsUser.Name, cancellationToken, true));

                        if (existingManicTimeUser != null)
                        {
                            await _userDatabase.SetSourceUriAsync(existingManicTimeUser.Id, windowsUser.Uri, cancellationToken);
                            return new GetOrCreateUserResult(existingManicTimeUser, false);
                        }

                        var similar = await _tenantScopeFactory.ExecuteWithoutTenant(() =>
                            _userDatabase.GetManicTimeUserBySsoUsernameAsync(findWindowsUserResult.ToString(),
                                cancellationToken, true));

                        if (similar != null)
                        {
                            // Only an exact username match is treated as the same person. If that
                            // stored SSO name differs from the Windows name, even only by case, it
                            // is replaced by the Windows name. The new name is added before the
                            // old one is removed, so the account keeps at least one SSO username
                            // throughout.
                            var match = similar.SsoUsernames.SingleOrDefault(u => u.Username == findWindowsUserResult.ToString());
                            if (match != null)
                            {
                                if (!match.Username.EqualsCaseInsensitive(windowsUser.Name))
                                {
                                    await _userDatabase.AddSsoUsernameAsync(similar.Id,
                                        new SsoUsername(similar.Id, similar, DateTime.UtcNow,
                                            DateTime.UtcNow, windowsUser.Name), cancellationToken);
                                    await _userDatabase.RemoveSsoUsernameAsync(similar.Id, match, cancellationToken);
                                }

                                return new GetOrCreateUserResult(similar, false);
                            }
                        }

                        var existingServerUserWIndows
                            = await _tenantScopeFactory.ExecuteWithoutTenant(() =>
                                _userDatabase.GetByUserSourceUriAsync(windowsUser.Uri, cancellationToken, true));

                        if (existingServerUserWIndows != null)
                            return new GetOrCreateUserResult(existingServerUserWIndows, false);
                    }
                    else
                    {
                        var existingServerUserWIndows
                            = await _tenantScopeFactory.ExecuteWithoutTenant(() =>
                                _userDatabase.GetByUserSourceUriAsync(userSource.Uri(), cancellationToken, true));

                        if (existingServerUserWIndows != null)
                            return new GetOrCreateUserResult(existingServerUserWIndows, false);
                    }
                }
                else
                {
                    // With multitenancy enabled, every host's users are loaded and searched for
                    // this URI. SingleOrDefault throws if more than one tenant holds an account
                    // with the same URI. The blocking .Result calls run inside the tenant scopes.
                    var existingUser = await _tenantScopeFactory.ExecuteWithoutTenant(() =>
                        Task.FromResult(
                            _multitenancySettings.MultitenancyEnabled
                                ? _multitenancySettings.Hosts.SelectMany(c => _tenantScopeFactory.ExecuteWithTenant(c, () => _userDatabase.GetCollectionAsync(cancellationToken).Result)).SingleOrDefault(u => u.UserSourceUri.Equals(userSource.Uri()))
                                : _userDatabase.GetByUserSourceUriAsync(userSource.Uri(), cancellationToken, true).Result
                        ));
                    if (existingUser != null)
                        return new GetOrCreateUserResult(existingUser, false);
                }

                // Licensing is checked against the current user count before creation. The account
                // is still created when the limit is reached, but with login disallowed.
                var allowLogin = _licenseReader.ServerUsersLicencing.CheckIfAllowMoreUsers(await GetCollectionAsync(cancellationToken));

                var serverUser = new ServerUser(userSource, userSource.Uri(), allowLogin);
                serverUser.MergeWithCustomName(_globalAppSettings.CustomWindowsName);
                serverUser = await _userDatabase.CreateAsync(serverUser, cancellationToken);

                _logger.LogDebug($"New user created with username {serverUser.Name}");

                // Role choice: on a domain, the account created for the process's own Windows user
                // gets the server admin role on the main server, or the client owner role
                // elsewhere. Every other new account gets the timeline writer role.
                var owner = isOnDomain && userSource.Equals(_windowsUserFinder.GetWindowsUserForCurrentUser())
                    ? _globalAppSettings.IsMainServer
                        ? await _serverRoleDatabase.GetServerAdminRoleAsync(cancellationToken)
                        : await _serverRoleDatabase.GetClientOwnerRoleAsync(cancellationToken)
                    : await _serverRoleDatabase.GetTimelineWriterRoleAsync(cancellationToken);

                await _serverRoleDatabase.AddMemberAsync(owner, new ServerRoleMember(owner.Id, serverUser.Id, owner),
                    cancellationToken);

                // Every new account joins the configured default team as a plain member. Default
                // leave types and screenshot capture settings are then set up before the added
                // event is published.
                await _teamDatabase.AddTeamMember(TeamMemberType.Member, _globalAppSettings.DefaultTeamId, serverUser.Id, cancellationToken, true);

                _logger.LogDebug($"Adding user: {serverUser.Id}, {serverUser.Name}, {serverUser.UserSourceUri}");

                await _leaveService.AddLeaveTypes(await _leaveTypeDatabase.GetDefaultLeaveTypesAsync(cancellationToken), serverUser.Id, cancellationToken);
                await _screenshotsDiagnosticsService.ScreenshotsStartCaptureChanged(serverUser.Id, cancellationToken);

                await _notificationService.NotifyAsync(Notification.From(new UserAddedEvent
                {
                    ContextId = ++EventSequenceId.Instance,
                    UserId = serverUser.Id,
                }), cancellationToken);

                return new GetOrCreateUserResult(serverUser, true);
            }
        }

        public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            var collection = await GetCollectionAsync(cancellationToken);
            // Searches the current scope first, then falls back to a search across all tenants
            // that matches by user source rather than by exact URI.
            return GetUserByUserSource(collection, userSource) ?? await _tenantScopeFactory.ExecuteWithoutTenant(async () =>
                (await _userDatabase.GetCollectionAsync(cancellationToken)).FirstOrDefault(o => GetUserSource(o).Matches(userSource)));
        }

        public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            // Only the main server creates accounts here. The result is null when not on the main
            // server, or when the current Windows user's SSO names already cover this name.
            if (_globalAppSettings.IsMainServer)
            {
                var currentWindowsUser = _windowsUserFinder.GetWindowsUserForCurrentUser();

                // ContainsOrEmpty is used, so an empty SSO name list also counts as access, and no
                // account is created.
                var hasAccessToTheAppUser = (currentWindowsUser as ManicTimeUser)?.SsoUsernames is { } ssoUsernames &&
                                            ssoUsernames.ContainsOrEmpty(user.Name);

                if (!hasAccessToTheAppUser)
                {
                    var collection = await _userDatabase.GetCollectionAsync(cancellationToken);

                    var allowLogin = _licenseReader.ServerUsersLicencing
                        .CheckIfAllowMoreUsers(collection);

                    var newServerUser = new ServerUser(user, user.Uri(), allowLogin);
                    newServerUser = await _userDatabase.CreateAsync(newServerUser, cancellationToken);

                    await _screenshotsDiagnosticsService.ScreenshotsStartCaptureChanged(newServerUser.Id, cancellationToken);
                    return newServerUser;
                }
            }
            return null;
        }

        public Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            return SetAllowLoginAsync(user, true, cancellationToken);
        }

        public Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            return SetAllowLoginAsync(user, false, cancellationToken);
        }

        public async Task<ServerUser> SetAllowLoginAsync(IUserSource user, bool allowLogin, CancellationToken cancellationToken)
        {
            var serverUser = await GetAsync(user, cancellationToken);
            if (serverUser != null)
            {
                serverUser = await _userDatabase.SetAllowLoginAsync(serverUser.Id, allowLogin, cancellationToken);
                // Locking an account also ends its active sessions, so an already signed-in user
                // loses access immediately. Unlocking leaves sessions as they are.
                if (!allowLogin)
                {
                    await _tokenGenerator.KillUserSessionAsync(serverUser.UserSourceUri, cancellationToken);
                }
            }
            return serverUser;
        }

        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            var serverUser = await GetUserByUsername(manicTimeUser.Name, cancellationToken);
            if (serverUser != null)
            {
                // The reset is keyed on the Guid from the account's app-user URI. This assumes the
                // stored source URI is an app-user URI.
                if (!serverUser.IsDeleted)
                    return await _userDatabase.ResetPasswordAsync(serverUser.Id, serverUser.UserSourceUri.AsManicTimeUserUri().Guid, cancellationToken);

                // Deleted accounts are not reset. The deleted user is passed to HandleDeletedUser
                // and then returned to the caller unchanged.
                HandleDeletedUser(serverUser, cancellationToken);
            }

            return serverUser;
        }

        public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            // The incoming hash and salt are hashed again before storage, so the client-side hash
            // is never stored as is.
            var passwordHash = _passwordHasher.HashKeyWithSalt<ManicTimeUser>(manicTimeUser.PasswordHash.Hash, manicTimeUser.PasswordHash.Salt);

            // Looks the user up by source URI first, then falls back to the username.
            var serverUser = await _userDatabase.GetByUserSourceUriAsync(manicTimeUser.Uri, cancellationToken) ?? await GetUserByUsername(manicTimeUser.Name, cancellationToken);
            if (serverUser != null)
            {
                if (!serverUser.IsDeleted)
                    return await _userDatabase.AddOrChangePasswordHashAsync(serverUser.Id, passwordHash, cancellationToken);

                HandleDeletedUser(serverUser, cancellationToken);
            }
            return serverUser;
        }

        public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            var passwordHash = _passwordHasher.HashKeyWithSalt<ManicTimeUser>(manicTimeUser.PasswordHash.Hash, manicTimeUser.PasswordHash.Salt);

            var serverUser = await _userDatabase.GetByUserSourceUriAsync(manicTimeUser.Uri, cancellationToken) ?? await GetUserByUsername(manicTimeUser.Name, cancellationToken);
            if (serverUser != null)
            {
                // Unlike ResetPasswordAsync, this applies even to deleted accounts, because there
                // is no IsDeleted check.
                return await _userDatabase.AddPasswordHashHardAsync(serverUser.Id, passwordHash, cancellationToken);
            }
            return serverUser;
        }
    }
}
