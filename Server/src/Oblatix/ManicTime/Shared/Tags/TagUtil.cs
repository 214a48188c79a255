namespace Oblatix.ManicTime.Shared.Tags
{
    /// <summary>
    /// A tag combination is its single tags joined by commas, e.g. "Project A, Design". A single tag
    /// starting with '#' is a label (e.g. "#billable"): it marks the combination but is no level of
    /// the tag tree.
    /// </summary>
    public static class TagUtil
    {
        public const string LabelPrefix = "#";

        /// <summary>
        /// The trimmed, non-empty single tags in order; of tags differing only in case the first is kept.
        /// </summary>
        public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(string tagCombination)
        {
            return (tagCombination ?? string.Empty)
                .Split(',')
                .Select(a => a.Trim())
                .Where(a => a.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// The tags without the labels.
        /// </summary>
        public static string[] GetDisplayNameWithoutLabels(string[] tags)
        {
            return tags.Where(a => !a.StartsWith(LabelPrefix, StringComparison.Ordinal)).ToArray();
        }
    }
}
