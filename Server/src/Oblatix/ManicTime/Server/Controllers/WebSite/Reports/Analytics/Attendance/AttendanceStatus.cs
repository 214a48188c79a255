namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

/// <summary>
/// A user's day: active (some work counted), on leave or absent on a work day without work, or
/// none (no figures yet, or a day off without work). attendanceFilter takes these numbers; 0 keeps
/// every row.
/// </summary>
public enum AttendanceStatus
{
    None = 0,
    Active = 1,
    Absent = 2,
    OnLeave = 3
}
