/*
 * Holds attendance items in a read-only property set once by the constructor.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

public class AttendanceViewModel
{
    public AttendanceViewModel(AttendanceViewModelItem[] items)
    {
        Items = items;
    }

    public AttendanceViewModelItem[] Items { get; }
}
