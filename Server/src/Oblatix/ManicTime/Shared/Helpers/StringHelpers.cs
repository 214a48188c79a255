/*
 * Splits text into lines at CRLF, CR or LF. CRLF comes first in the list so it counts as one
 * break, not two.
 */
namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class StringHelpers
    {
        private static readonly string[] LineBreaks = { "\r\n", "\r", "\n" };

        public static string[] SplitIntoLines(this string value, StringSplitOptions options)
            => value.Split(LineBreaks, options);
    }
}
