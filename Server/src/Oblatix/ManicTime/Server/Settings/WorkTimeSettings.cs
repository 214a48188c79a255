using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// The work-time settings under "workTime."; the defaults are in the defaults file.
/// </summary>
public static class WorkTimeSettings
{
    /// <summary>
    /// The shift is stored as a time span, e.g. "04:00:00" for days that start at 04:00.
    /// </summary>
    public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot)
        => new(snapshot.Get<TimeSpan>("workTime.dayStartShift"));

    public static ExpectedWorkHours GetWorkTimeExpectedWorkHours(this IGlobalAppSettingsSnapshot snapshot)
        => new(snapshot.Get<double>("workTime.expectedWorkHours"));

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<List<CustomWorkTime>>("workTime.customWorkTime") ?? new List<CustomWorkTime>();

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTime)
        => updater.Set("workTime.customWorkTime", customWorkTime);

    /// <summary>
    /// Removes the given entries from the list, e.g. those of a user being deleted.
    /// </summary>
    public static void RemoveRange(this List<CustomWorkTime> customWorkTime, IEnumerable<CustomWorkTime> toRemove)
    {
        var removed = toRemove.ToHashSet();
        customWorkTime.RemoveAll(removed.Contains);
    }
}
