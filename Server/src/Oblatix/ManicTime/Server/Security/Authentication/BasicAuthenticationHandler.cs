/*
 * Authenticates a request from its HTTP Basic header. The Base64 payload is decoded as UTF-8 and
 * split into a name and a password. The name is turned into a ManicTimeUser, which gives the type
 * and key for a lookup that must find a single user, and PasswordHasher checks the password
 * against that user. On success the stored user is put on RequestStore before the ticket is
 * issued, so later code in the same request can read the full record as well as the claims.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.PasswordPolicy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security.Authentication
{
    /// <summary>
    /// HTTP Basic sign-in of the server's own users: the username is matched by user type and
    /// lower-cased key, the password against the stored hash; a locked user is refused. The user goes
    /// into RequestStore.User.
    /// </summary>
    public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string SchemeName = "Basic";

        private readonly IUserDatabase _userDatabase;
        private readonly PasswordHasher _passwordHasher;
        private readonly RequestStore _requestStore;

        public BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
            IUserDatabase userDatabase, PasswordHasher passwordHasher, RequestStore requestStore)
            : base(options, logger, encoder)
        {
            _userDatabase = userDatabase;
            _passwordHasher = passwordHasher;
            _requestStore = requestStore;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // A missing header, another scheme or an empty parameter gives NoResult rather than
            // Fail, which leaves the request to other schemes. The scheme test is ordinal and
            // case-sensitive, so a header using "basic" is not handled here.
            if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || header.Scheme != SchemeName || header.Parameter == null)
                return AuthenticateResult.NoResult();

            string[] credentials;
            try
            {
                // Splitting at the first colon only keeps any later colons inside the password:
                // "ann:a:b" gives "ann" and "a:b". A payload with no colon gives a single element,
                // which the check below rejects. Only malformed Base64 throws here.
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
            }
            catch (FormatException)
            {
                return AuthenticateResult.Fail("Invalid credentials");
            }

            var source = new ManicTimeUser(credentials[0]);
            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(source.UserType, source.UserKey), Context.RequestAborted)).SingleOrDefault();
            // Every refusal returns the same message: an unknown user, a locked or hidden user, a
            // missing password part or a wrong password. The response therefore does not tell
            // which check failed.
            if (user == null || user.LockSecret != null || user.HiddenSinceDate != null || credentials.Length != 2 || !_passwordHasher.VerifyPassword(user.Password, credentials[1]))
                return AuthenticateResult.Fail("Invalid username or password");

            _requestStore.User = user;
            // The ticket carries the username as Name and the numeric user id, as text, as
            // NameIdentifier.
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, user.Username), new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()) }, SchemeName);
            return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
        }
    }
}
