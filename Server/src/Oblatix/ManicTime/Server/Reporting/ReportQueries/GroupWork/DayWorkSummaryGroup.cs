namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

/// <summary>
/// A group of a report: a user (id, username, display name), a team (id, name) or everyone.
/// </summary>
public record DayWorkSummaryGroup(string Id, string Name, string DisplayName);
