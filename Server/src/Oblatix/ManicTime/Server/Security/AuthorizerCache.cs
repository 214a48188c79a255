using Oblatix.ManicTime.Server.Security.ServerRoles;

namespace Oblatix.ManicTime.Server.Security
{
    /// <summary>
    /// The stored role memberships, read again when older than the age a caller allows.
    /// </summary>
    public class AuthorizerCache
    {
        private static readonly IReadOnlyDictionary<ResourceTypeOperation, IReadOnlySet<string>> NoResourceIds = new Dictionary<ResourceTypeOperation, IReadOnlySet<string>>();

        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly SemaphoreSlim _refreshLock = new(1, 1);
        private ServerRoleMember[] _members = Array.Empty<ServerRoleMember>();
        private DateTime _readUtc = DateTime.MinValue;

        public AuthorizerCache(ServerRoleDatabase serverRoleDatabase)
        {
            _serverRoleDatabase = serverRoleDatabase;
        }

        public async Task RefreshIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken)
        {
            if (DateTime.UtcNow - _readUtc <= maxAge)
                return;
            await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (DateTime.UtcNow - _readUtc > maxAge)
                {
                    _members = await _serverRoleDatabase.GetMembersAsync(cancellationToken).ConfigureAwait(false);
                    _readUtc = DateTime.UtcNow;
                }
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// The operations of all roles the user holds on the server; an archived member gets the
        /// roles' archived permissions. A user without a role gets no resource at all.
        /// </summary>
        public IReadOnlyDictionary<ResourceKey, IReadOnlySet<Operation>> GetAuthorizedOperations(int userId, bool isArchived)
        {
            var roles = _members.Where(a => a.UserId == userId).Select(a => ServerRole.Get(a.ServerRoleId)).ToArray();
            var result = new Dictionary<ResourceKey, IReadOnlySet<Operation>>();
            if (roles.Any())
                result[ResourceKey.Server] = roles.SelectMany(a => isArchived ? a.PermissionsWhenMemberArchived : a.Permissions).ToHashSet();
            return result;
        }

        /// <summary>
        /// Roles are held on the server as a whole; no permission on single resources is stored.
        /// </summary>
        public IReadOnlyDictionary<ResourceTypeOperation, IReadOnlySet<string>> GetAuthorizedResourceIds(int userId, bool isArchived) => NoResourceIds;
    }
}
