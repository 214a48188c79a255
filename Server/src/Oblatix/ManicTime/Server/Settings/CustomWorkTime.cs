namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// A user's own expected hours per work day, in place of the expected work hours of the settings.
/// </summary>
public record CustomWorkTime(int UserId, double Hours);
