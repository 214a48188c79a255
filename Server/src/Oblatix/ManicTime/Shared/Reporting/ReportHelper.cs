using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Reporting
{
    public static class ReportHelper
    {
        /// <summary>
        /// A stable key for a text: the lower-case hex SHA-256 of its UTF-8 bytes (null counts as "").
        /// </summary>
        public static string CreateKeyHash(string text)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));
        }
    }
}
