using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries;

/// <summary>
/// The users whose timelines a report may read, and the team asked for, if any.
/// </summary>
public record TimelineFilter(int[] UserIds, int? TeamId)
{
    public bool Matches(Timeline timeline) => UserIds.Contains(timeline.OwnerId);
}
