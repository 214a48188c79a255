/*
 * Describes a user filter as a record that narrows by id list, type and key, and archive or
 * deletion state, together with the storage operations for users.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>
    /// Which users to load. All holds archived users and leaves out users marked as deleted.
    /// </summary>
    public record UserDatabaseQuery
    {
        public static readonly UserDatabaseQuery All = new();

        public int[]? UserIds { get; init; }
        public string? UserType { get; init; }
        public string? UserKey { get; init; }
        public bool IncludeArchived { get; init; } = true;
        public bool IncludeMarkedAsDeleted { get; init; }

        public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

        public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

        /// <summary>
        /// A null filter matches every user, while an empty UserIds array matches none. For
        /// example, All.WithUserIds(3) matches user 3 whether active, locked or archived, unless it
        /// is marked as deleted.
        /// </summary>
        public bool Matches(ServerUser user)
            => (UserIds == null || UserIds.Contains(user.UserId))
               && (UserType == null || user.UserType == UserType)
               && (UserKey == null || user.UserKey == UserKey)
               && (IncludeArchived || user.Status != ServerUserStatus.Archived)
               && (IncludeMarkedAsDeleted || !user.Deleted);
    }

    public interface IUserDatabase
    {
        Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

        Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

        Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

        Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

        Task DeleteAsync(int userId, CancellationToken cancellationToken);
    }
}
