using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Users.Ldap
{
    /// <summary>
    /// Finds users in the domain of this machine. Works only on Windows in a domain: elsewhere the
    /// directory calls throw PlatformNotSupportedException, which gives null.
    /// </summary>
    public class WindowsUserFinder : IWindowsUserFinder
    {
        public WindowsUser? Find(string username)
            => FindUser(IdentityType.SamAccountName, username, a => new WindowsUser(a.Sid.Value, a.SamAccountName));

        public WindowsUser? FindBySecurityId(string securityId)
            => FindUser(IdentityType.Sid, securityId, a => new WindowsUser(a.Sid.Value, a.SamAccountName));

        internal static T? FindUser<T>(IdentityType identityType, string identity, Func<UserPrincipal, T> read) where T : class
        {
            try
            {
                using var context = new PrincipalContext(ContextType.Domain);
                using var principal = UserPrincipal.FindByIdentity(context, identityType, identity);
                return principal == null ? null : read(principal);
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException or PrincipalException)
            {
                ApplicationLog.WriteError(ex);
                return null;
            }
        }
    }
}
