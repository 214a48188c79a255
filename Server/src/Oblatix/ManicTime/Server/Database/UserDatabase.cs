/*
 * Stores server users in the users JSON table. Every query loads all users and filters them in
 * memory with UserDatabaseQuery.Matches. Saving a user with id 0 stores it under a new id, and the
 * returned copy carries that id.
 */
using Npgsql;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Database
{
    /// <summary>
    /// Users kept in the table "users"; queries are applied in memory.
    /// </summary>
    public class UserDatabase : IUserDatabase
    {
        private readonly JsonTable<ServerUser> _table;

        public UserDatabase(NpgsqlDataSource dataSource)
        {
            _table = new JsonTable<ServerUser>(dataSource, "users");
        }

        /// <summary>
        /// The cost grows with the whole table, not with the number of matches; the result keeps
        /// the table's id order.
        /// </summary>
        public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
            => (await _table.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(query.Matches).ToArray();

        public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => _table.GetAllAsync(cancellationToken);

        /// <summary>
        /// Goes through GetAsync, so it also loads every user and filters by the ids.
        /// </summary>
        public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
            => GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

        public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
            => _table.SaveAsync(user.UserId, id => user with { UserId = id }, cancellationToken);

        public Task DeleteAsync(int userId, CancellationToken cancellationToken) => _table.DeleteAsync(userId, cancellationToken);
    }
}
