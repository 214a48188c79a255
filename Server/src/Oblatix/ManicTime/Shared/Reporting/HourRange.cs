namespace Oblatix.ManicTime.Shared.Reporting
{
    /// <summary>
    /// Hours of the clock, from FromHour (included) to ToHour (excluded), e.g. 8 to 12 is 08:00-12:00.
    /// </summary>
    public record HourRange(int FromHour, int ToHour);
}
