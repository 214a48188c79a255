// Stand-ins for the hidden tables that DeflateHelper names (DESIGN §9): their contents are not
// part of this source, no working decoder is written, and every member the decompressor uses
// throws NotSupportedException.
internal sealed class HuffmanTable
{
    public bool oxp => throw new NotSupportedException();
    public int oxq => throw new NotSupportedException();
    public HuffmanTable oxr => throw new NotSupportedException();
    public HuffmanTable oxs => throw new NotSupportedException();
}

internal sealed class HuffmanTableSet
{
    public HuffmanTable oxt => throw new NotSupportedException();
    public HuffmanTable oxu => throw new NotSupportedException();
}

internal static class DeflateTables
{
    public static HuffmanTableSet owi => throw new NotSupportedException();
    public static int[] owj => throw new NotSupportedException();
    public static int[] owm => throw new NotSupportedException();
    public static int[] own => throw new NotSupportedException();

    public static HuffmanCode[] owq(int[] codeLengths) => throw new NotSupportedException();
    public static void owr(HuffmanCode[] codes) => throw new NotSupportedException();
    public static HuffmanTableSet ows(HuffmanCode[] literalCodes, HuffmanCode[] distanceCodes) => throw new NotSupportedException();
    public static HuffmanTable owt(HuffmanCode[] codes) => throw new NotSupportedException();
    public static void owv(int symbol, out int length, out int extraBits) => throw new NotSupportedException();
}
