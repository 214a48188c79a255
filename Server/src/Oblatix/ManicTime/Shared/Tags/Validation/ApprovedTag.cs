namespace Oblatix.ManicTime.Shared.Tags.Validation
{
    /// <summary>
    /// One line of a tag combination list: a tag combination a user may use, e.g. "Project A, Design".
    /// </summary>
    public record ApprovedTag(string[] Tags)
    {
        public string TagCombination => string.Join(", ", Tags);

        /// <summary>
        /// Null for a line that holds no tag combination: blank, only commas, or a comment starting
        /// with "//".
        /// </summary>
        public static ApprovedTag? Parse(string line)
        {
            var trimmed = (line ?? string.Empty).Trim();
            if (trimmed.StartsWith("//", StringComparison.Ordinal))
                return null;

            var tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(trimmed);
            return tags.Length == 0 ? null : new ApprovedTag(tags);
        }
    }

    /// <summary>
    /// The approved tag combinations of a list, each once.
    /// </summary>
    public class ApprovedTagsContainer
    {
        private ApprovedTagsContainer(ApprovedTag[] tags)
        {
            Tags = tags;
        }

        public ApprovedTag[] Tags { get; }

        /// <summary>
        /// Keeps the first of combinations that are equal (ignoring case unless caseSensitive).
        /// </summary>
        public static ApprovedTagsContainer Build(ApprovedTag[] tags, bool caseSensitive)
        {
            var comparer = caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
            return new ApprovedTagsContainer(tags.DistinctBy(a => a.TagCombination, comparer).ToArray());
        }
    }
}
