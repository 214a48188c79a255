// Stand-in for the code's hidden string table: the real table is not part of this
// source, and nothing here decodes it. GetString returns only a marker naming the entry.
internal static class StringTable
{
    public static string GetString(int id) => $"[string {id}]";
}
