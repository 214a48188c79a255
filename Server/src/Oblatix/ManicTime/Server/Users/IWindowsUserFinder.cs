using Oblatix.ManicTime.Server.Users.Ldap;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// Looks users up in the Windows domain; null when the user or the domain is not found.
    /// </summary>
    public interface IWindowsUserFinder
    {
        WindowsUser? Find(string username);

        WindowsUser? FindBySecurityId(string securityId);
    }
}
