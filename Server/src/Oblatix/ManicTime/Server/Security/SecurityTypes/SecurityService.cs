/*
 * Creates administrator accounts. SecurityServiceFactory holds the user store, role store,
 * password hasher and token generator. Each Create call returns a new SecurityService that reaches
 * them through the factory's private fields. AddAdministratorAsync checks its arguments, refuses a
 * name that already maps to a stored user, and saves the new user. Only after that does it add the
 * Administrator membership, because the membership needs the UserId that the save returns.
 */
using Oblatix.ManicTime.Server.PasswordPolicy;
using Oblatix.ManicTime.Server.Security.DomainServices;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security.SecurityTypes
{
    public enum AddAdministratorResult
    {
        OK,
        AlreadyExists,
        InvalidArguments
    }

    public interface ISecurityService
    {
        Task<AddAdministratorResult> AddAdministratorAsync(string? username, string? password, CancellationToken cancellationToken);
    }

    public class SecurityServiceFactory
    {
        private readonly IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly PasswordHasher _passwordHasher;
        private readonly TokenGenerator _tokenGenerator;

        public SecurityServiceFactory(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, PasswordHasher passwordHasher, TokenGenerator tokenGenerator)
        {
            _userDatabase = userDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _passwordHasher = passwordHasher;
            _tokenGenerator = tokenGenerator;
        }

        /// <summary>
        /// The returned service keeps no state of its own beyond the factory.
        /// </summary>
        public ISecurityService Create() => new SecurityService(this);

        /// <summary>
        /// Adds a user of the server's own type with the Administrator role, unless that user exists.
        /// </summary>
        private class SecurityService : ISecurityService
        {
            private readonly SecurityServiceFactory _factory;

            public SecurityService(SecurityServiceFactory factory)
            {
                _factory = factory;
            }

            public async Task<AddAdministratorResult> AddAdministratorAsync(string? username, string? password, CancellationToken cancellationToken)
            {
                // A name made only of spaces is invalid, but any non-empty password passes, even "
                // ".
                if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                    return AddAdministratorResult.InvalidArguments;

                // The name is trimmed, so " admin " finds and creates the same user as "admin".
                var source = new ManicTimeUser(username.Trim());
                var existing = await _factory._userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(source.UserType, source.UserKey), cancellationToken).ConfigureAwait(false);
                // Any stored user with that type and key counts, whatever its status.
                if (existing.Any())
                    return AddAdministratorResult.AlreadyExists;

                // The username also serves as the display name. The password is hashed and the two
                // generated tokens are encrypted. The slot that CreateUserAsync fills with the
                // encrypted lock code is left null here, and the status is Active.
                var user = await _factory._userDatabase.SaveAsync(ServerUser.CreateNew(source.UserType, source.UserKey, source.Username!, source.Username!,
                    _factory._passwordHasher.HashPassword(password), TripleDesCipher.Encrypt(_factory._tokenGenerator.Generate()),
                    TripleDesCipher.Encrypt(_factory._tokenGenerator.Generate()), null, (int)ServerUserStatus.Active, null), cancellationToken).ConfigureAwait(false);
                // AddMemberAsync skips a membership that already exists, so this adds at most one
                // row.
                await _factory._serverRoleDatabase.AddMemberAsync(ServerRole.Administrator, user.UserId, cancellationToken).ConfigureAwait(false);
                return AddAdministratorResult.OK;
            }
        }
    }
}
