/*
 * Reads the work-free days from a global settings snapshot and returns an empty array when the
 * setting is absent.
 */
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

public static class WorkFreeDaySettings
{
    public static WorkFreeDay[] GetWorkFreeDays(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<WorkFreeDay[]>("workTime.workFreeDays") ?? Array.Empty<WorkFreeDay>();
}
