using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Ldap
{
    /// <summary>
    /// A domain user, identified by its security id (SID).
    /// </summary>
    public class WindowsUser : IUserSource
    {
        public WindowsUser(string sid, string? username)
        {
            Sid = sid;
            Username = username;
        }

        public string Sid { get; }
        public string UserType => "Windows";
        public string UserKey => Sid;
        public string? Username { get; }

        /// <summary>
        /// Reads the display name from the directory; no name when the directory does not answer
        /// within <paramref name="timeout"/>.
        /// </summary>
        public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            var lookup = Task.Run(() => WindowsUserFinder.FindUser(IdentityType.Sid, Sid, a => new UserDetails(a.DisplayName)), cancellationToken);
            try
            {
                return await lookup.WaitAsync(timeout, cancellationToken).ConfigureAwait(false) ?? new UserDetails(null);
            }
            catch (TimeoutException)
            {
                return new UserDetails(null);
            }
        }
    }
}
