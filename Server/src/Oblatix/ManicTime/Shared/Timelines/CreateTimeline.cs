using Oblatix.ManicTime.Shared.DeviceInformation;

namespace Oblatix.ManicTime.Shared.Timelines
{
    /// <summary>
    /// What ITimelineService.CreateTimelineAsync stores as a new timeline.
    /// </summary>
    public record CreateTimeline(
        string TimelineKey,
        string? SingleInstanceKey,
        SystemEnvironment CreatedOnEnvironment,
        int OwnerId,
        DateTime? CreatedUtc,
        TimelineSchema Schema,
        TimelineProperty[]? Properties,
        SystemEnvironment CreatedFromEnvironment)
    {
        /// <summary>
        /// A timeline kept by the server itself (its master copy is on the server); createdUtc null
        /// means now.
        /// </summary>
        public static CreateTimeline ServerMaster(string timelineKey, string? singleInstanceKey, SystemEnvironment createdOnEnvironment, int ownerId,
            DateTime? createdUtc, TimelineSchema schema, TimelineProperty[]? properties, SystemEnvironment createdFromEnvironment)
            => new(timelineKey, singleInstanceKey, createdOnEnvironment, ownerId, createdUtc, schema, properties, createdFromEnvironment);
    }
}
