using System;
using System.Collections.Generic;
using System.Linq;

internal static class HexDecoder
{
    /// <summary>
    /// Maps the digits 0-9 and A-F to values 0 to 15; HexToByte upper-cases each digit before
    /// looking it up, so lowercase input is accepted.
    /// </summary>
    private static readonly Dictionary<char, byte> LookupTable = "0123456789ABCDEF".Select((a, i) => new { Char = a, Value = (byte)i }).ToDictionary(a => a.Char, a => a.Value);
    public static byte[] ToBytes(string hex)
    {
        // A null input returns null rather than throwing.
        if (hex == null)
        {
            return null;
        }

        var result = new byte[hex.Length / 2];
        for (var i = 0; i < hex.Length - 1; i += 2)
        {
            result[i / 2] = (byte)(HexToByte(hex[i]) << 4 | HexToByte(hex[i + 1]));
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
