/*
 * Serves the tag picker. Given the tags already chosen, it lists the distinct tags found at the
 * next position of the stored tag combinations. Each tag gets a color generated from its name, and
 * the list can be filtered by prefix and sorted by name. The controller reads tag group lists from
 * the activity report database, and the private helper picks one position out of each combination.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Tags;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Analytics.TagPicker
{
    [Route("ui-api/analytics/tagPicker")]
    public class TagPickerController : Controller
    {
        private readonly IActivityReportDatabase _groupReportDatabase;

        public TagPickerController(IActivityReportDatabase groupReportDatabase)
        {
            _groupReportDatabase = groupReportDatabase;
        }

        [Route("get")]
        [Authorize]
        [HttpGet]
        public async Task<object> Get(string startTags, bool sortAscending, string filter, CancellationToken cancellationToken)
        {
            // The level is the number of single tags in startTags. For example, a start of two
            // tags gives level 2, so index 2 (the third tag) of each combination is picked. A null
            // or empty start gives level 0.
            int level = string.IsNullOrEmpty(startTags) ? 0 : TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(startTags).Length;
            // A null startTags is replaced with an empty string before querying.
            var commonGroupLists = await _groupReportDatabase.GetCommonGroupListsAsync(ReportGroupType.Tag, startTags ?? string.Empty, cancellationToken);
            var tags = commonGroupLists
                .Select(a => GetTagAtLevel(a.Name, level))
                .Where(a => !string.IsNullOrEmpty(a))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(a => new TagPickerTagViewModel(a, level, "#" + ColorHelper.ToRgbString(RandomColorGenerator.GetRandomColor(a))))
                .ToArray();
            if (!string.IsNullOrEmpty(filter))
            {
                // The prefix filter is case-insensitive and runs after de-duplication, so it never
                // brings back dropped duplicates.
                tags = tags.Where(a => a.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            // OrderBy uses the default culture-sensitive string comparer, unlike the ordinal
            // comparisons used above.
            tags = sortAscending ? tags.OrderBy(a => a.Name).ToArray() : tags.OrderByDescending(a => a.Name).ToArray();

            return new TagPickerViewModel(tags);
        }

        private string GetTagAtLevel(string tagCombination, int level)
        {
            string[] parts = TagUtil.GetDisplayNameWithoutLabels(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination));
            // A combination with level or fewer parts has nothing at this index, so null is
            // returned and the caller filters it out.
            if (parts.Length <= level)
                return null;

            return parts[level];
        }
    }

    public class TagPickerTagViewModel
    {
        public string Name { get; set; }
        public string Color { get; set; }
        public int Level { get; set; }

        public TagPickerTagViewModel(string name, int level, string color)
        {
            Name = name;
            Level = level;
            Color = color;
        }
    }

    public class TagPickerViewModel
    {
        public TagPickerTagViewModel[] Tags { get; set; }

        public TagPickerViewModel(TagPickerTagViewModel[] tags)
        {
            Tags = tags;
        }
    }
}
