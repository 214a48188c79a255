using Npgsql;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport
{
    /// <summary>
    /// One distinct activity name of the group type's timelines, e.g. the tag combination
    /// "Project A, Design".
    /// </summary>
    public record CommonGroupList(string Name);

    public interface IActivityReportDatabase
    {
        /// <summary>
        /// The distinct activity names of every timeline of the group type whose tags (labels aside)
        /// start with startTags, ignoring case; empty startTags keeps all.
        /// </summary>
        Task<CommonGroupList[]> GetCommonGroupListsAsync(ReportGroupType groupType, string startTags, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Reads the activities table, matched to the stored timelines in memory.
    /// </summary>
    public class ActivityReportDatabase : IActivityReportDatabase
    {
        private readonly NpgsqlDataSource _dataSource;
        private readonly ITimelineService _timelineService;

        public ActivityReportDatabase(NpgsqlDataSource dataSource, ITimelineService timelineService)
        {
            _dataSource = dataSource;
            _timelineService = timelineService;
        }

        public async Task<CommonGroupList[]> GetCommonGroupListsAsync(ReportGroupType groupType, string startTags, CancellationToken cancellationToken)
        {
            var schemaName = ReportGroupTypeMap.GetSchemaName(groupType);
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            var timelineKeys = timelines.Where(a => a.Schema.Type.Name == schemaName).Select(a => a.TimelineKey).ToArray();
            if (timelineKeys.Length == 0)
                return Array.Empty<CommonGroupList>();

            var names = new List<string>();
            await using (var command = _dataSource.CreateCommand("SELECT DISTINCT name FROM activities WHERE timeline_key = ANY($1)"))
            {
                command.Parameters.Add(new NpgsqlParameter { Value = timelineKeys });
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    names.Add(reader.GetString(0));
            }

            var start = TagUtil.GetDisplayNameWithoutLabels(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(startTags));
            return names
                .Where(name => StartsWith(TagUtil.GetDisplayNameWithoutLabels(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(name)), start))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(a => a, StringComparer.OrdinalIgnoreCase)
                .Select(a => new CommonGroupList(a))
                .ToArray();
        }

        private static bool StartsWith(string[] tags, string[] start)
            => tags.Length >= start.Length && start.Select((tag, i) => tag.Equals(tags[i], StringComparison.OrdinalIgnoreCase)).All(a => a);
    }
}
