using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// The user service as UserServiceExtensions calls it.
    /// </summary>
    public interface IUserService
    {
        /// <summary>
        /// Gets all allowed operations of the given users for the caller.
        /// </summary>
        /// <returns>The allowed operations by user id.</returns>
        Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
    }
}
