/*
 * Builds per-user authorization data from a shared cache: a token listing the operations a user
 * may perform per resource and the resource ids they may reach, and a filter that keeps only users
 * allowed a given operation on a resource. Both public methods ask the cache to refresh with a
 * one-minute maximum age before reading it. Demo users skip the cache for operations and get a
 * fixed server role instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security
{
  public class AuthorizationReader
  {
    private readonly AuthorizerCache _authorizerCache;
    private static readonly TimeSpan AuthorizerCacheMaxAge = TimeSpan.FromMinutes(1);


    public AuthorizationReader(AuthorizerCache authorizerCache)
    {
      _authorizerCache = authorizerCache;
    }


    public async Task<AuthorizationToken> CreateAuthorizationTokenAsync(AuthorizationUser user, CancellationToken cancellationToken = default)
    {
      using (Profiler.Task("Authorizer.CreateAuthorizationToken"))
      {
        if (user == null)
          return null;

        await _authorizerCache.RefreshIfStaleAsync(AuthorizerCacheMaxAge, cancellationToken).ConfigureAwait(false);

        var authorizedOperations = GetAuthorizedOperations(user);

        // Resource ids come from the cache even for demo users; only the operations take the demo
        // path.
        var authorizedResourceIds = _authorizerCache.GetAuthorizedResourceIds(user.UserId, user.Status == ServerUserStatus.Archived);
        return new AuthorizationToken(authorizedOperations, authorizedResourceIds);
      }
    }


    public async Task<ServerUser[]> GetAuthorizedUsersAsync(ResourceKey resourceKey, Operation operation, ServerUser[] users, CancellationToken cancellationToken)
    {
      using (Profiler.Task("Authorizer.GetAuthorizedUserIds"))
      {
        if (!users.Any())
          return users;

        await _authorizerCache.RefreshIfStaleAsync(AuthorizerCacheMaxAge, cancellationToken).ConfigureAwait(false);

        // A user is kept only if their cache entry has the resource key and that key's set
        // contains the operation; this path reads the cache directly, so the demo role mapping is
        // not applied here.
        var authorizedUsers = users
          .Where(a => _authorizerCache.GetAuthorizedOperations(a.UserId, a.ActiveStatus == (int)ServerUserStatus.Archived)
            .TryGetValue(resourceKey, out var authorizedOperations) && authorizedOperations.Contains(operation))
          .ToArray();

        return authorizedUsers;
      }
    }


    private IReadOnlyDictionary<ResourceKey, IReadOnlySet<Operation>> GetAuthorizedOperations(AuthorizationUser user)
    {
      using (Profiler.Task("Authorizer.GetAuthorizedOperations"))
      {
        // IsDemoAdmin being null marks a non-demo user, whose operations come straight from the
        // cache.
        if (!user.IsDemoAdmin.HasValue)
          return _authorizerCache.GetAuthorizedOperations(user.UserId, user.Status == ServerUserStatus.Archived);

        // True maps to Administrator; false maps to AnonymousAdmin when DemoUserRole is Admin,
        // otherwise to AnonymousRegular.
        var roleId = user.IsDemoAdmin.Value
          ? ServerRole.Administrator.ServerRoleId
          :
          user.DemoUserRole == DemoUserRole.Admin
            ? ServerRole.AnonymousAdmin.ServerRoleId
            : ServerRole.AnonymousRegular.ServerRoleId;

        var role = ServerRole.Get(roleId);
        // The result holds only the Server key, filled from the role's archived permissions when
        // the user is archived.
        var authorizedOperations = new Dictionary<ResourceKey, IReadOnlySet<Operation>>
        {
          {
            ResourceKey.Server,
            user.Status == ServerUserStatus.Archived ? role.PermissionsWhenMemberArchived.ToHashSet() : role.Permissions.ToHashSet()
          }
        };
        return authorizedOperations;
      }
    }
  }
}
