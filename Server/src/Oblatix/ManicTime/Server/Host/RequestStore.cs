using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Host
{
    /// <summary>
    /// What the current request knows: the signed-in user, null for anonymous requests.
    /// </summary>
    public class RequestStore
    {
        public ServerUser? User { get; set; }

        public AuthorizationUser? CreateAuthorizationUser()
            => User == null ? null : new AuthorizationUser(User.UserId, User.Status, null, 0);
    }
}
