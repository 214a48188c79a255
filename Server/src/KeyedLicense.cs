/*
 * A License that only holds a key, seat count and product name fixed at construction; disposing it
 * releases nothing.
 */
using System.ComponentModel;

internal class KeyedLicense : License
{
    public KeyedLicense(string? licenseKey, int seatCount, string? productName)
    {
        LicenseKey = licenseKey;
        SeatCount = seatCount;
        ProductName = productName;
    }

    public override string? LicenseKey { get; }
    public string? ProductName { get; }
    public int SeatCount { get; }

    public override void Dispose()
    {
    }
}
