/*
 * Exposes server folders, which are stored as categories in ICategoryDatabase, to the web UI. The
 * read actions load every category and map each one to CategoryViewModel. GetDefaults narrows that
 * list to the built-in default names and adds a Neutral entry that has no stored category. The
 * write actions check permissions in a fixed order. A token authorized for ModifyNotAllowed turns
 * the call into a silent no-op; otherwise EditServerFolders is asserted before anything is
 * written. Folder assignments are keyed by the report group type's schema name plus a hash of the
 * display key.
 */
using System.Linq;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.Reporting;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Category
{
	/// <summary>
	/// Order defaults to 0 and is only used to sort the default folder list.
	/// </summary>
	public class CategoryViewModel
	{
		public CategoryViewModel(int categoryId, string name, int order = 0)
		{
			CategoryId = categoryId;
			Name = name;
			Order = order;
		}

		public int CategoryId { get; set; }
		public string Name { get; set; }
		public int Order { get; set; }
	}

	[Route("ui-api/analytics/serverFolders")]
	public class ServerFoldersController : Controller
	{
		private readonly ManicTime.Shared.Categories.ICategoryDatabase _categoryDatabase;
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

		public ServerFoldersController(ManicTime.Shared.Categories.ICategoryDatabase categoryDatabase,
			IAuthorizationTokenAccessor authorizationTokenAccessor)
		{
			_categoryDatabase = categoryDatabase;
			_authorizationTokenAccessor = authorizationTokenAccessor;
		}

		[Authorize]
		[HttpGet("getAll")]
		public async Task<dynamic> GetAll(CancellationToken cancellationToken)
		{
			ManicTime.Shared.Categories.Category[] categoryItems = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken);

			// Select is lazy, so the mapping runs only when the result is enumerated. Every entry
			// gets the default order 0.
			return categoryItems.Select(a =>
			{
				return new CategoryViewModel(a.CategoryId, a.Name);
			});
		}

		[Authorize]
		[HttpGet("getDefaults")]
		public async Task<dynamic> GetDefaults(CancellationToken cancellationToken)
		{
			ManicTime.Shared.Categories.Category[] categoryItems = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken);
			// Names are matched to the defaults case-insensitively. The output uses the canonical
			// name and order from DefaultCategories, so a stored name in different casing is
			// returned in its default spelling.
			var defaultServerFolders = categoryItems.Where(a => DefaultCategories.GetNames().Contains(a.Name, StringComparer.OrdinalIgnoreCase))
				.Select(a =>
				{
					return new CategoryViewModel(a.CategoryId, DefaultCategories.GetByName(a.Name).Name, DefaultCategories.GetByName(a.Name).Order);
				}).ToList();
			// Neutral has no stored category, so it is added with id 0 and order 5. The final sort
			// places it among the defaults by that order.
			defaultServerFolders.Add(new CategoryViewModel(categoryId: 0, name: "Neutral", order: 5));

			// OrderBy is a stable sort, so entries with equal Order keep the order they had in the
			// database.
			return defaultServerFolders.OrderBy(a => a.Order);
		}

		[Authorize]
		[HttpGet("getSingle")]
		public async Task<dynamic> GetSingle(string displayKey, CancellationToken cancellationToken)
		{
			ManicTime.Shared.Categories.Category[] categoryItems = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken);

			// Single throws if no category, or more than one, matches the URL-decoded key. The
			// comparison ignores case.
			return categoryItems.Select(a =>
			{
				return new CategoryViewModel(a.CategoryId, a.Name);
			}).Single(a => a.Name.Equals(QueryStringHelper.UrlDecode(displayKey), StringComparison.OrdinalIgnoreCase));
		}

		[Authorize]
		[HttpPost("setServerFolder")]
		public async Task<CategoryViewModel> SetServerFolder(string folderName, int type, string displayKey, string name)
		{
			// The ModifyNotAllowed check comes first, so such tokens get null back instead of
			// reaching the EditServerFolders assertion.
			if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
				return null;
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerFolders);

			// The key is the schema name for the report group type plus a hash of displayKey.
			// ClearServerFolder derives it the same way, so clearing with the same type and
			// display key targets the group this call assigned.
			var schemaName = ReportGroupTypeMap.GetSchemaName((ManicTime.Shared.Reporting.ReportGroupType)type);
			var group = ManicTime.Shared.Categories.CategoryGroup.CreateNew(new CategoryGroupKey(schemaName, ReportHelper.CreateKeyHash(displayKey)),
				displayKey, name, (ManicTime.Shared.Reporting.ReportGroupType)type);

			// CancellationToken.None means an aborted request does not cancel the write.
			var categoryGroup = await _categoryDatabase.SetCategoryAsync(new[] { group }, folderName, cancellationToken: CancellationToken.None);
			return new CategoryViewModel(categoryGroup.CategoryId, categoryGroup.Name);
		}

		[Authorize]
		[HttpPost("clearServerFolder")]
		public async Task ClearServerFolder(int type, string displayKey)
		{
			if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
				return;
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerFolders);

			var schemaName = ReportGroupTypeMap.GetSchemaName((ManicTime.Shared.Reporting.ReportGroupType)type);
			// This key is built exactly as in SetServerFolder, so the two calls address the same
			// stored group.
			var categoryKey = new CategoryGroupKey(schemaName, ReportHelper.CreateKeyHash(displayKey));
			await _categoryDatabase.ClearCategoryAsync(new[] { categoryKey }, cancellationToken: CancellationToken.None);
		}

		[Authorize]
		[HttpPost("updateServerFolder")]
		public async Task UpdateServerFolder(string displayKey, string newName)
		{
			if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
				return;
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerFolders);

			var allCategories = await _categoryDatabase.GetAllCategoriesAsync(CancellationToken.None);
			// The trimmed key is matched against category names case-insensitively. No match skips
			// the rename, and more than one match makes SingleOrDefault throw.
			var categoryItem = allCategories.SingleOrDefault(a => a.Name.Equals(displayKey.Trim(), StringComparison.OrdinalIgnoreCase));
			if (categoryItem != null)
				await _categoryDatabase.UpdateCategoryAsync(categoryItem.SetName(newName), cancellationToken: CancellationToken.None);
		}

		[Authorize]
		[HttpPost("deleteServerFolder")]
		public async Task DeleteServerFolder(string displayKey)
		{
			if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
				return;
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerFolders);

			var allCategories = await _categoryDatabase.GetAllCategoriesAsync(CancellationToken.None);
			// This uses the same lookup as UpdateServerFolder, and the matched category is deleted
			// by its id.
			var categoryItem = allCategories.SingleOrDefault(a => a.Name.Equals(displayKey.Trim(), StringComparison.OrdinalIgnoreCase));
			if (categoryItem != null)
				await _categoryDatabase.DeleteCategoryAsync(categoryItem.CategoryId, CancellationToken.None);
		}
	}
}
