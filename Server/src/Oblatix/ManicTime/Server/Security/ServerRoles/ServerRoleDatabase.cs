/*
 * Stores role memberships through a JsonTable. Every operation first reads all memberships and
 * filters them in memory. Adding skips a role and user pair that already exists, and removing a
 * user deletes each of that user's rows one at a time.
 */
using Npgsql;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Security.ServerRoles
{
    /// <summary>
    /// Role memberships, kept in the table "server_role_members".
    /// </summary>
    public class ServerRoleDatabase
    {
        private readonly JsonTable<ServerRoleMember> _members;

        public ServerRoleDatabase(NpgsqlDataSource dataSource)
        {
            _members = new JsonTable<ServerRoleMember>(dataSource, "server_role_members");
        }

        public Task<ServerRoleMember[]> GetMembersAsync(CancellationToken cancellationToken) => _members.GetAllAsync(cancellationToken);

        public async Task AddMemberAsync(ServerRole role, int userId, CancellationToken cancellationToken)
        {
            var members = await GetMembersAsync(cancellationToken).ConfigureAwait(false);
            // Membership is matched on role id and user id together, so the same user may hold
            // several different roles.
            if (!members.Any(a => a.ServerRoleId == role.ServerRoleId && a.UserId == userId))
                await _members.SaveAsync(0, id => new ServerRoleMember(id, role.ServerRoleId, userId), cancellationToken).ConfigureAwait(false);
        }

        public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
        {
            // A user with no memberships causes no deletes.
            foreach (var member in (await GetMembersAsync(cancellationToken).ConfigureAwait(false)).Where(a => a.UserId == userId))
                await _members.DeleteAsync(member.Id, cancellationToken).ConfigureAwait(false);
        }
    }
}
