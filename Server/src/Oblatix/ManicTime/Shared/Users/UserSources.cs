/*
 * Describes where users come from. Users of the server's own type are keyed by their lower-cased
 * username and get their details locally, with no remote lookup.
 */
using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users
{
    public record UserDetails(string? Name);

    /// <summary>
    /// Where a user comes from: its type and key identify the stored user.
    /// </summary>
    public interface IUserSource
    {
        string UserType { get; }
        string UserKey { get; }
        string? Username { get; }

        Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
    }

    /// <summary>
    /// A user of the server's own type, signed in by e-mail address and password; the key is the
    /// lower-cased username.
    /// </summary>
    public class ManicTimeUser : IUserSource
    {
        public ManicTimeUser(string username, string? displayName = null, string? password = null, string? token = null,
            string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
        {
            Username = username;
            DisplayName = displayName;
            Password = password;
            Token = token;
            CookieSecret = cookieSecret;
            LockSecret = lockSecret;
            PasswordResetSecret = passwordResetSecret;
        }

        public string UserType => "ManicTime";
        public string UserKey => Username?.ToLowerInvariant() ?? "";
        public string? Username { get; }
        public string? DisplayName { get; }
        public string? Password { get; }
        public string? Token { get; }
        public string? CookieSecret { get; }
        public string? LockSecret { get; }
        public string? PasswordResetSecret { get; }
        public DateTime? PasswordResetDate { get; init; }

        public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

        public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
            => Task.FromResult(new UserDetails(DisplayName));
    }

    public static class UserTypeAndKey
    {
        public static string Format(string userType, string userKey) => $"{userType}:{userKey}";
    }

    public record GetOrCreateUserResult(ServerUser ServerUser, bool Existed);

    public class UserNotFoundException : Exception
    {
        public UserNotFoundException() : base("User not found.")
        {
        }
    }
}
