namespace Oblatix.ManicTime.Shared.Timelines
{
    public record TimelineSchemaType(string Name);

    /// <summary>
    /// The kind of data a timeline holds, e.g. "ManicTime/ComputerUsage" or "ManicTime/Tags".
    /// </summary>
    public record TimelineSchema(TimelineSchemaType Type)
    {
        public static TimelineSchema Create(string name) => new(new TimelineSchemaType(name));
    }

    public record TimelineProperty(string Name, string? Value);

    /// <summary>
    /// A stored timeline of one owner; its activity is in the activities table under its key.
    /// </summary>
    public record Timeline
    {
        public int Id { get; init; }
        public string TimelineKey { get; init; } = "";
        public string? SingleInstanceKey { get; init; }
        public int OwnerId { get; init; }
        public TimelineSchema Schema { get; init; } = TimelineSchema.Create("");
        public string? EnvironmentId { get; init; }
        public string? DeviceName { get; init; }
        public TimelineProperty[]? Properties { get; init; }
        public DateTime CreatedUtc { get; init; }

        public string GetDeviceDisplayName() => DeviceName ?? EnvironmentId ?? "";
    }

    public interface ITimelineService
    {
        Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

        Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

        Task<Timeline?> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey, CancellationToken cancellationToken);

        Task<Timeline> CreateTimelineAsync(CreateTimeline create, CancellationToken cancellationToken);

        /// <summary>
        /// Removes the timeline and its activity; reason and changedBy say why and by whom.
        /// </summary>
        Task DeleteTimelineAsync(string timelineKey, string reason, string? changedBy, CancellationToken cancellationToken);
    }
}
