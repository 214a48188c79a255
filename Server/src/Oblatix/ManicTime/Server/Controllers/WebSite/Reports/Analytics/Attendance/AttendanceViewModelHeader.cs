namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

/// <summary>
/// Totals of the details rows, in seconds: the user's name when the rows are of one user, total
/// work and expected work, and the average work of the active days (null when there is none).
/// </summary>
public class AttendanceViewModelHeader
{
    public AttendanceViewModelHeader(AttendanceDetailsViewModelItem[] items)
    {
        var names = items.Select(a => a.DisplayName).Distinct().ToArray();
        var activeDays = items.Where(a => a.AttendanceStatus == AttendanceStatus.Active).ToArray();

        DisplayName = names.Length == 1 ? names[0] : null;
        TotalWorkTime = items.Sum(a => (long)(a.WorkTime ?? 0));
        TotalExpectedWorkTime = items.Sum(a => (long)a.ExpectedWorkTime);
        AverageWorkTime = activeDays.Length == 0 ? null : (int)activeDays.Average(a => a.WorkTime ?? 0);
    }

    public string? DisplayName { get; }
    public long TotalWorkTime { get; }
    public long TotalExpectedWorkTime { get; }
    public int? AverageWorkTime { get; }
}
