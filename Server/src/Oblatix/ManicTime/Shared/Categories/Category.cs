using Oblatix.ManicTime.Shared.Reporting;

namespace Oblatix.ManicTime.Shared.Categories
{
    /// <summary>
    /// Identifies a report group: its timeline schema and the hash of its display key.
    /// </summary>
    public record CategoryGroupKey(string SchemaName, string KeyHash);

    /// <summary>
    /// A report group (e.g. a tag) put into a category (server folder).
    /// </summary>
    public record CategoryGroup(CategoryGroupKey Key, string DisplayKey, string Name, ReportGroupType Type)
    {
        public static CategoryGroup CreateNew(CategoryGroupKey key, string displayKey, string name, ReportGroupType type) => new(key, displayKey, name, type);
    }

    /// <summary>
    /// A server folder holding report groups; a group is in at most one folder.
    /// </summary>
    public record Category
    {
        public int CategoryId { get; init; }
        public string Name { get; init; } = "";
        public CategoryGroup[] Groups { get; init; } = Array.Empty<CategoryGroup>();

        public Category SetName(string name) => this with { Name = name };
    }

    public interface ICategoryDatabase
    {
        Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Moves the groups into the category named folderName (made if there is none) and answers it.
        /// </summary>
        Task<Category> SetCategoryAsync(CategoryGroup[] groups, string folderName, CancellationToken cancellationToken);

        /// <summary>
        /// Takes the groups with these keys out of whatever category holds them.
        /// </summary>
        Task ClearCategoryAsync(CategoryGroupKey[] keys, CancellationToken cancellationToken);

        /// <summary>
        /// Renames the stored category to the given category's name.
        /// </summary>
        Task UpdateCategoryAsync(Category category, CancellationToken cancellationToken);

        Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken);
    }
}
