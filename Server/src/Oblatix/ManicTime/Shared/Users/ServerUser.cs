/*
 * Keeps a stored user as an immutable record and derives its status from the stored integer. Each
 * state change, such as lock, unlock, archive, password reset, deactivate or delete, returns a
 * modified copy through a with expression.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    public enum ServerUserStatus
    {
        Active = 0,
        Locked = 1,
        Archived = 2
    }

    /// <summary>
    /// A stored user. Secrets (password hash, token, cookie, lock and reset secrets) are stored as
    /// given by the caller; every change returns a new copy.
    /// </summary>
    public record ServerUser
    {
        public int UserId { get; init; }
        public string UserType { get; init; } = "";
        public string UserKey { get; init; } = "";
        public string Username { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string? Email { get; init; }
        public string? Password { get; init; }
        public string? Token { get; init; }
        public string? CookieSecret { get; init; }
        public string? LockSecret { get; init; }
        public string? PasswordResetSecret { get; init; }
        public DateTime? PasswordResetDate { get; init; }
        public string? MailError { get; init; }
        public int ActiveStatus { get; init; }
        public bool Deleted { get; init; }
        public DateTime? HiddenSinceDate { get; init; }

        /// <summary>
        /// A cast with no range check: a stored value outside 0–2 gives an unnamed enum value,
        /// which no status comparison matches.
        /// </summary>
        public ServerUserStatus Status => (ServerUserStatus)ActiveStatus;

        /// <summary>
        /// UserId stays 0 and Email null here.
        /// </summary>
        public static ServerUser CreateNew(string userType, string userKey, string username, string displayName, string? password,
            string? token, string? cookieSecret, string? lockSecret, int activeStatus, DateTime? hiddenSinceDate)
        {
            return new ServerUser
            {
                UserType = userType,
                UserKey = userKey,
                Username = username,
                DisplayName = displayName,
                Password = password,
                Token = token,
                CookieSecret = cookieSecret,
                LockSecret = lockSecret,
                ActiveStatus = activeStatus,
                HiddenSinceDate = hiddenSinceDate
            };
        }

        public ServerUser Update(string username, string displayName, string userKey)
            => this with { Username = username, DisplayName = displayName, UserKey = userKey };

        public ServerUser Archive() => this with { ActiveStatus = (int)ServerUserStatus.Archived };

        /// <summary>
        /// Locks the user with a new lock secret; the password stays until the user is unlocked again.
        /// </summary>
        public ServerUser Lock(string lockSecret)
            => this with { LockSecret = lockSecret, ActiveStatus = Status == ServerUserStatus.Archived ? ActiveStatus : (int)ServerUserStatus.Locked };

        /// <summary>
        /// An archived user stays archived, so unlocking never takes a seat.
        /// </summary>
        public ServerUser Unlock(string password, string token, string cookieSecret)
            => this with
            {
                LockSecret = null,
                MailError = null,
                Password = password,
                Token = token,
                CookieSecret = cookieSecret,
                ActiveStatus = Status == ServerUserStatus.Archived ? ActiveStatus : (int)ServerUserStatus.Active
            };

        /// <summary>
        /// Only records the reset secret and its date; the current password stays valid until a
        /// reset is applied.
        /// </summary>
        public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate)
            => this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

        public ServerUser ResetPassword(string password, string token, string cookieSecret)
            => ResetPasswordHard(password, token, cookieSecret);

        /// <summary>
        /// The name "Hard" means the password may be null. The reset secret and date are cleared
        /// first, so the reset cannot be applied twice.
        /// </summary>
        public ServerUser ResetPasswordHard(string? password, string token, string cookieSecret)
            => RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };

        public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

        public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

        /// <summary>
        /// An existing HiddenSinceDate is kept, so deactivating again does not move the date. Token
        /// and cookie secret are cleared.
        /// </summary>
        public ServerUser Deactivate() => this with { HiddenSinceDate = HiddenSinceDate ?? DateTime.UtcNow, Token = null, CookieSecret = null };

        /// <summary>
        /// Marked as deleted in addition to everything that Deactivate does.
        /// </summary>
        public ServerUser Delete() => Deactivate() with { Deleted = true };
    }
}
