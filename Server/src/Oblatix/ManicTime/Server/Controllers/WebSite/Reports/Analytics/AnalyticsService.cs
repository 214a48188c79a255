using Oblatix.ManicTime.Shared.Reporting;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>
/// Reads the filters of the analytics requests.
/// </summary>
public static class AnalyticsService
{
    /// <summary>
    /// Comma-separated days of week as numbers (0 = Sunday … 6 = Saturday) or names, e.g. "1,2,3"
    /// or "Monday,Friday". Null for null or empty input, which means every day.
    /// </summary>
    public static DayOfWeek[]? ParseDaysOfWeek(string? daysOfWeek)
    {
        if (string.IsNullOrWhiteSpace(daysOfWeek))
            return null;

        return daysOfWeek
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(a => Enum.TryParse<DayOfWeek>(a, true, out var day) && Enum.IsDefined(day)
                ? day
                : throw new FormatException($"Invalid day of week: {a}"))
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Comma-separated hour ranges "from-to" of the clock, the end excluded, or single hours, e.g.
    /// "8-12,13-17" or "9" (09:00-10:00). Hours are 0 to 24. Null for null or empty input, which
    /// means the whole day.
    /// </summary>
    public static HourRange[]? ParseHoursOfDays(string? hoursOfDay)
    {
        if (string.IsNullOrWhiteSpace(hoursOfDay))
            return null;

        return hoursOfDay
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseHourRange)
            .ToArray();
    }

    private static HourRange ParseHourRange(string value)
    {
        var parts = value.Split('-', StringSplitOptions.TrimEntries);
        if (parts.Length is 1 or 2 && int.TryParse(parts[0], out var from))
        {
            var to = from + 1;
            if ((parts.Length == 1 || int.TryParse(parts[1], out to)) && 0 <= from && from < to && to <= 24)
                return new HourRange(from, to);
        }

        throw new FormatException($"Invalid hours of day: {value}");
    }
}
