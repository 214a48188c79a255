using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries;

/// <summary>
/// The users whose timelines a report may read.
/// </summary>
public record TimelineFilter(int[] UserIds)
{
    public bool Matches(Timeline timeline) => UserIds.Contains(timeline.OwnerId);
}
