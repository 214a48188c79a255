using System.Drawing;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        /// <summary>
        /// The colour as six hex digits, red, green, blue, e.g. "FF8000".
        /// </summary>
        public static string ToRgbString(Color color) => $"{color.R:X2}{color.G:X2}{color.B:X2}";
    }
}
