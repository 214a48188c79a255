// Stand-ins for the hidden tables that DeflateHelper names: their contents are not
// part of this source, no working decoder is written, and every member the decompressor uses
// throws NotSupportedException.
internal sealed class HuffmanTable
{
    public bool IsLeaf => throw new NotSupportedException();
    public int Symbol => throw new NotSupportedException();
    public HuffmanTable Zero => throw new NotSupportedException();
    public HuffmanTable One => throw new NotSupportedException();
}

internal sealed class HuffmanTableSet
{
    public HuffmanTable Literals => throw new NotSupportedException();
    public HuffmanTable Distances => throw new NotSupportedException();
}

internal static class DeflateTables
{
    public static HuffmanTableSet FixedTables => throw new NotSupportedException();
    public static int[] CodeLengthOrder => throw new NotSupportedException();
    public static int[] DistanceBase => throw new NotSupportedException();
    public static int[] DistanceExtraBits => throw new NotSupportedException();

    public static HuffmanCode[] CreateCodes(int[] codeLengths) => throw new NotSupportedException();
    public static void AssignCodes(HuffmanCode[] codes) => throw new NotSupportedException();
    public static HuffmanTableSet BuildTableSet(HuffmanCode[] literalCodes, HuffmanCode[] distanceCodes) => throw new NotSupportedException();
    public static HuffmanTable BuildTable(HuffmanCode[] codes) => throw new NotSupportedException();
    public static void GetLengthBase(int symbol, out int length, out int extraBits) => throw new NotSupportedException();
}
