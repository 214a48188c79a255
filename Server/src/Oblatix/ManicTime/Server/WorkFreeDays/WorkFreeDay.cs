namespace Oblatix.ManicTime.Server.WorkFreeDays;

/// <summary>
/// A day off for everyone, e.g. a public holiday, that does not count as a work day.
/// </summary>
public record WorkFreeDay(DateOnly Date, string Name);
