/*
 * Hashes a password with PBKDF2-SHA256, a random 16-byte salt and 100,000 rounds into one string.
 * A password is checked by deriving again with the iteration count and salt read back from that
 * string.
 */
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.PasswordPolicy
{
    /// <summary>
    /// Salted PBKDF2 (SHA-256) hashes, stored as "iterations.salt.hash" in base64.
    /// </summary>
    public class PasswordHasher
    {
        private const int Iterations = 100_000;

        public string HashPassword(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
            return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
        }

        public bool VerifyPassword(string? hashedPassword, string password)
        {
            var parts = hashedPassword?.Split('.');
            // A null string, a string without exactly three parts, or a non-numeric count gives
            // false. Using the stored count keeps older hashes verifiable if Iterations changes.
            if (parts is not { Length: 3 } || !int.TryParse(parts[0], out var iterations))
                return false;
            var expected = Convert.FromBase64String(parts[2]);
            // The output length comes from the stored hash, and FixedTimeEquals takes the same
            // time wherever the bytes differ.
            var actual = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[1]), iterations, HashAlgorithmName.SHA256, expected.Length);
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
    }
}
