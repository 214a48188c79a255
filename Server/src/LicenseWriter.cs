/*
 * Stores a licence as the text returned by Describe() in the global-scope client settings, and
 * registers the entitlement provider and this writer with Autofac as single instances.
 */
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Stores a licence in the global client settings, where EntitlementProvider.Resolve reads it.
/// </summary>
internal class LicenseWriter
{
    private readonly GlobalAppSettings _appSettings;

    public LicenseWriter(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public async Task Set(LicenseInfo license, CancellationToken cancellationToken)
    {
        // The updater is committed before the using declaration disposes it, and the same token
        // cancels both the fetch and the commit.
        using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.SetClientSettingsLicense(license.Describe());
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}

internal class LicensingModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Single instances, so every resolve shares one provider and one writer.
        builder.RegisterType<EntitlementProvider>().SingleInstance();
        builder.RegisterType<LicenseWriter>().SingleInstance();
    }
}
