namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// How long a work day is expected to be, in hours, e.g. 8.
/// </summary>
public record ExpectedWorkHours(double Hours);
