namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries
{
    /// <summary>
    /// What a report puts together: everyone in one group, a group per user or a group per team.
    /// </summary>
    public enum GroupByUnit
    {
        All = 0,
        User = 1,
        Team = 2
    }
}
