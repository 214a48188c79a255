using System;
using System.Collections.Generic;
using System.Linq;

internal static class HexDecoder
{
    /// <summary>
    /// Maps only the uppercase digits 0-9 and A-F to values 0 to 15, so callers must upper-case
    /// input before looking it up.
    /// </summary>
    private static readonly Dictionary<char, byte> LookupTable = "0123456789ABCDEF".Select((a, i) => new { Char = a, Value = (byte)i }).ToDictionary(a => a.Char, a => a.Value);
    public static byte[] ToBytes(string hex)
    {
        // A null input returns null rather than throwing.
        if (hex == null)
        {
            return null;
        }

        var result = new byte[hex.Length];
        for (var i = 0; i < result.Length; i += 2)
        {
            result[i] = HexToByte(hex[i]);
        }

        return result;
    }

    private static byte HexToByte(char hex)
    {
        // Upper-casing lets lowercase digits such as 'a' match the 'A' entry.
        if (!LookupTable.TryGetValue(char.ToUpper(hex), out var res))
        {
            // Builds a list like "0|1|...|F|" for the error message.
            var lookupValues = LookupTable.Keys.Aggregate(string.Empty, (a, b) => a + b + '|');
            throw new ArgumentException($"Wrong hex value - '{hex}' (decimal - {Convert.ToByte(hex)}). Allowed chars - '{lookupValues}'", nameof(hex));
        }

        return res;
    }
}
