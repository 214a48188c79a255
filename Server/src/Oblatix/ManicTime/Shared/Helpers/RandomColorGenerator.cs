using System.Drawing;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class RandomColorGenerator
    {
        /// <summary>
        /// A colour that looks random but is always the same for a text (ignoring case): each channel
        /// comes from a byte of the text's SHA-256, kept between 48 and 207 so it is neither too dark
        /// nor too light.
        /// </summary>
        public static Color GetRandomColor(string text)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes((text ?? string.Empty).ToLowerInvariant()));
            return Color.FromArgb(48 + hash[0] % 160, 48 + hash[1] % 160, 48 + hash[2] % 160);
        }
    }
}
