/*
 * Copies a server user's id, username and display name into an immutable view record, passing null
 * through.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

public record LeaveUserViewModel(
    int UserId,
    string Username,
    string DisplayName)
{
    public static LeaveUserViewModel? CreateFromServerUser(ServerUser? user)
    {
        // A missing user yields null instead of throwing, so callers must check the result.
        if (user is null)
        {
            return null;
        }

        return new LeaveUserViewModel(user.UserId, user.Username, user.DisplayName);
    }
}
