/*
 * Holds the dependencies that the other parts of UserService share, each set once by the
 * constructor and never changed after. Most arrive as constructor parameters, but the entitlement
 * provider is taken from the service provider. RenameDuplicateUsernamesAsync only awaits
 * RenameDuplicateUsernames and is marked as supported on Windows only.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.PasswordPolicy;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.DomainServices;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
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
        /// <summary>
        /// RemoveAllUserReferences opens an updater limited to the "User" scope from these settings
        /// to delete every stored setting of a removed user.
        /// </summary>
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<UserService> _logger;
        private readonly TokenGenerator _tokenGenerator;
        /// <summary>
        /// RemoveAllUserReferences opens a scope from this factory around the deletes of leaves and
        /// notifications.
        /// </summary>
        private readonly TenantScopeFactory _tenantScopeFactory;
        /// <summary>
        /// When Enabled is true, RemoveAllUserReferences also deletes every leave type inside the
        /// tenant scope.
        /// </summary>
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly NotificationService _notificationService;
        /// <summary>
        /// IsUserCountBelowLicenseLimitAsync reads Limits.SeatCount from this provider's resolved
        /// result and uses 1 seat when Resolve gives null.
        /// </summary>
        private readonly EntitlementProvider _licenseReader;
        /// <summary>
        /// This implementation always reports that users can be edited.
        /// </summary>
        public bool CanEditUsers => true;

        /// <summary>
        /// Static, so every UserService instance shares this one lock.
        /// </summary>
        private static readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);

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
            // GetRequiredService throws when no EntitlementProvider is registered, so building the
            // service fails then, not at the first license check.
            _licenseReader = serviceProvider.GetRequiredService<EntitlementProvider>();
        }

        /// <summary>
        /// The platform attribute makes the .NET platform analyzer warn at calls that are not
        /// guarded for Windows.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            await RenameDuplicateUsernames(cancellationToken).ConfigureAwait(false);
        }
    }
}
