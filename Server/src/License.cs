/*
 * Turns the licensing string from global app settings into an entitlement. Resolve reads it,
 * LicenseInfo.Parse splits it into kind, name and key, and a trial maps to the shared Free
 * entitlement. For a full license the configuration store supplies the limits, and a missing
 * setting or missing limits make Resolve return null.
 */
using System;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

internal record Entitlement(LicenseInfo License, LicenseLimits Limits)
{
    public static readonly Entitlement Free = new(LicenseInfo.None, new LicenseLimits(false, null, ArrayTable.GetInt32(5)));
}

internal record LicenseInfo(LicenseKind Kind, string? Name, string? Key)
{
    public static readonly LicenseInfo None = new(LicenseKind.Trial, null, null);

    /// <summary>
    /// Redeclaring the positional property trims the value, so " n " is stored as "n"; Key works
    /// the same.
    /// </summary>
    public string? Name { get; } = Name?.Trim();

    public string? Key { get; } = Key?.Trim();

    public static LicenseInfo Create(string? name, string? key)
    {
        return new(LicenseKind.License, name, key);
    }

    public static LicenseInfo Parse(string? value)
    {
        // Blank settings give null, which Resolve treats as no entitlement.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null!;
        }

        if (value == "trial")
        {
            return new(LicenseKind.Trial, null, null);
        }
        // For "n:k", Name is "n" and Key is "k".
        var data = value.Split(':');
        return new(LicenseKind.License, data[0], data[1]);
    }

    public string Describe()
    {
        if (Kind == LicenseKind.Trial)
        {
            return "trial";
        }

        // Mirrors Parse by rebuilding "Name:Key" only when both parts are present.
        if (Kind == LicenseKind.License && !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(Key))
        {
            return $"{Name}:{Key}";
        }

        return string.Empty;
    }
}

internal record LicenseLimits(
    bool IsTrial,
    DateOnly? Expiry,
    int? SeatCount);

internal class EntitlementProvider
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IConfigurationStore _decoder;

    public EntitlementProvider(GlobalAppSettings appSettings, IConfigurationStore decoder)
    {
		_appSettings = appSettings;
		_decoder = decoder;
    }

	public Entitlement? Resolve()
	{
        var data = _appSettings.GetSnapshotForGlobalScope().GetClientSettings().DeserializeGlobal().Licensing;
        DeploymentFileSanitizer.Ensure(data);
        var result = LicenseInfo.Parse(data?.License);
        if (result == null)
        {
            return null;
        }
        if (result.Kind == LicenseKind.Trial)
        {
            return Entitlement.Free;
        }
        // A null result means no entitlement, not the free one.
        var limits = _decoder.GetLicenseLimits(result.Name, result.Key);
        if (limits == null)
        {
            return null;
        }
        return new(result, limits);
    }
}
