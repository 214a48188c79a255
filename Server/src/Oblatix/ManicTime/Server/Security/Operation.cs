/*
 * Declares the operations that roles grant, the single resource key and a pair of resource type
 * and operation. It also declares the interfaces for reading the current AuthorizationToken and
 * for opening a disposable scope for a token.
 */
namespace Oblatix.ManicTime.Server.Security
{
    /// <summary>
    /// What a token may allow on a resource.
    /// </summary>
    public enum Operation
    {
        ViewTimelines,
        EditLeave,
        EditTeams,
        EditSettings,
        EditServerFolders,
        CreateSetup,
        /// <summary>
        /// ServerRole gives this value to both anonymous roles and leaves it out of Administrator's
        /// permissions.
        /// </summary>
        ModifyNotAllowed
    }

    public enum ResourceKey
    {
        Server
    }

    public record ResourceTypeOperation(string ResourceType, Operation Operation);

    public interface IAuthorizationTokenAccessor
    {
        AuthorizationToken Token { get; }
    }

    public interface IAuthorizationScopeFactory
    {
        IDisposable Create(AuthorizationToken authorizationToken);
    }
}
