// Stand-in for the code's hidden array table (DESIGN §9): the real values are not part of this
// source, and nothing here decodes them. Every entry reads as 0.
internal static class ArrayTable
{
    public static int GetInt32(int id) => 0;
}
