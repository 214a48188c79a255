using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// The jobs of <see cref="UserService"/>: inviting, activating, locking, closing and deleting
    /// users, their passwords and e-mail, and what a caller may do with each user.
    /// </summary>
    public interface IUserService
    {
        bool CanEditUsers { get; }

        IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null);

        /// <summary>
        /// Stores a new locked user of the server's own type (archived when no seat is left).
        /// </summary>
        Task<ServerUser?> CreateUserAsync(IUserSource user, CancellationToken cancellationToken);

        /// <summary>
        /// Makes a locked user active when the lock secret matches; null otherwise.
        /// </summary>
        Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken);

        Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken);

        Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

        Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default);

        Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default);

        Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Changes the username and key of a user of the server's own type and renews its secrets.
        /// </summary>
        Task ChangeUserEmailAsync(int userId, string? email, CancellationToken cancellationToken);

        Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken);

        Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken);

        Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken);

        Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken);

        Task<ServerUser?> CloseUserAsync(ServerUser serverUser, CancellationToken cancellationToken);

        Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken);

        /// <summary>
        /// Marks the user deleted and removes everything that refers to it.
        /// </summary>
        Task DeleteAsync(int userId, CancellationToken cancellationToken);

        Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken);

        Task<bool> CanAddUserAsync(CancellationToken cancellationToken);

        Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets all allowed operations of the given users for the caller.
        /// </summary>
        /// <returns>The allowed operations by user id.</returns>
        Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);

        Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken);

        Task<bool> GetUserAllowedOperationAsync(ServerUser user, ServerUserOperation serverUserOperation, int currentUserId, CancellationToken cancellationToken);

        Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default);

        Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken);

        Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken);
    }
}
