namespace Oblatix.ManicTime.Server.Categories
{
    public record DefaultCategory(string Name, int Order);

    /// <summary>
    /// The default server folders, one per DefaultCategoryType. Orders are 0, 10, … so that the
    /// unstored "Neutral" (order 5) falls between Productive and Unproductive.
    /// </summary>
    public static class DefaultCategories
    {
        private static readonly DefaultCategory[] All = Enum.GetValues<DefaultCategoryType>()
            .Select(a => new DefaultCategory(a.ToString(), ((int)a - 1) * 10))
            .ToArray();

        public static string[] GetNames() => All.Select(a => a.Name).ToArray();

        /// <summary>
        /// Finds a default by name, ignoring case; throws for a name that is not a default.
        /// </summary>
        public static DefaultCategory GetByName(string name)
            => All.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
               ?? throw new ArgumentException($"'{name}' is not a default category.", nameof(name));
    }
}
