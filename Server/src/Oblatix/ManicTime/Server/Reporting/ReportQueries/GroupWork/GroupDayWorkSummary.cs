using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

/// <summary>
/// One user's day: the active time counted for it, the time expected of it, and the first start and
/// last end of the counted activity (null when there is none).
/// </summary>
public record GroupDayWorkSummary(
    ServerUser User,
    DateOnly Date,
    TimeSpanSeconds WorkTime,
    TimeSpanSeconds ExpectedWorkTime,
    DateTime? ActiveStart,
    DateTime? ActiveEnd);
