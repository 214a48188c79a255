/*
 * Keeps categories as JSON records that each own a set of category groups identified by key.
 * SetCategoryAsync moves the given groups into one category and takes them out of every other one.
 * ClearCategoryAsync removes groups everywhere. Each write method takes the one-slot semaphore,
 * reads the whole table, then saves each changed category separately through JsonTable.SaveAsync,
 * so two writes on the same instance never interleave. Reads through GetAllCategoriesAsync don't
 * wait for the semaphore.
 */
using Npgsql;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Categories;

namespace Oblatix.ManicTime.Server.Categories
{
    /// <summary>
    /// Categories stored in the categories table; changes that touch several categories run one at
    /// a time.
    /// </summary>
    public class CategoryDatabase : ICategoryDatabase
    {
        private readonly JsonTable<Category> _categories;
        /// <summary>
        /// One permit shared by all write methods of this instance; it is released in finally, so
        /// an exception or cancellation after WaitAsync never leaves it held.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        public CategoryDatabase(NpgsqlDataSource dataSource)
        {
            _categories = new JsonTable<Category>(dataSource, "categories");
        }

        public Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken) => _categories.GetAllAsync(cancellationToken);

        public async Task<Category> SetCategoryAsync(CategoryGroup[] groups, string folderName, CancellationToken cancellationToken)
        {
            // Null, empty and whitespace-only names are refused before the lock is taken.
            if (string.IsNullOrWhiteSpace(folderName))
                throw new ArgumentException("A folder name is needed.", nameof(folderName));
            var name = folderName.Trim();
            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var all = await _categories.GetAllAsync(cancellationToken).ConfigureAwait(false);
                // Matched by trimmed name ignoring case, so " Work" and "work" hit the same
                // category; with no match, a new category is built from the trimmed name alone.
                var target = all.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? new Category { Name = name };
                var keys = groups.Select(a => a.Key).ToHashSet();
                // Every other category holding any of the given keys loses those groups. Each is
                // saved on its own, so a failure part way leaves the earlier saves in place.
                foreach (var other in all.Where(a => a.CategoryId != target.CategoryId && a.Groups.Any(g => keys.Contains(g.Key))))
                    await SaveAsync(other with { Groups = other.Groups.Where(g => !keys.Contains(g.Key)).ToArray() }, cancellationToken).ConfigureAwait(false);

                // The target keeps its groups whose keys are not given, and the given groups are
                // appended. A key already in the target is replaced, not doubled: a target with A
                // and B, given B' and C, ends with A, B' and C.
                var targetGroups = target.Groups.Where(g => !keys.Contains(g.Key)).Concat(groups).ToArray();
                return await SaveAsync(target with { Groups = targetGroups }, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Removes the given keys from every category that holds them. Categories left with no
        /// groups are kept. An empty key array matches nothing and saves nothing.
        /// </summary>
        public async Task ClearCategoryAsync(CategoryGroupKey[] keys, CancellationToken cancellationToken)
        {
            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var all = await _categories.GetAllAsync(cancellationToken).ConfigureAwait(false);
                foreach (var category in all.Where(a => a.Groups.Any(g => keys.Contains(g.Key))))
                    await SaveAsync(category with { Groups = category.Groups.Where(g => !keys.Contains(g.Key)).ToArray() }, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task UpdateCategoryAsync(Category category, CancellationToken cancellationToken)
        {
            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Only the name is taken from the given category, so groups moved since it was read stay where they are.
                var stored = await _categories.GetAsync(category.CategoryId, cancellationToken).ConfigureAwait(false)
                             ?? throw new NotFoundException($"Category {category.CategoryId} not found.");
                // A category id that is not in the table raises NotFoundException instead of
                // creating a record; the new name is trimmed as in SetCategoryAsync.
                await SaveAsync(stored with { Name = category.Name.Trim() }, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken)
        {
            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Deleting an id that has no row is not an error; the deleted category's groups
                // are removed with its record.
                await _categories.DeleteAsync(categoryId, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// The callback copies the category with the id JsonTable settles on, so a new category
        /// comes back carrying its assigned id.
        /// </summary>
        private Task<Category> SaveAsync(Category category, CancellationToken cancellationToken)
            => _categories.SaveAsync(category.CategoryId, id => category with { CategoryId = id }, cancellationToken);
    }
}
