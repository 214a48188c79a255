using System.Net;

namespace Oblatix.ManicTime.Shared
{
    public static class QueryStringHelper
    {
        /// <summary>
        /// Decodes a query string value ('+' is a space, %XX an escaped byte); null stays null.
        /// </summary>
        public static string UrlDecode(string value) => WebUtility.UrlDecode(value);
    }
}
