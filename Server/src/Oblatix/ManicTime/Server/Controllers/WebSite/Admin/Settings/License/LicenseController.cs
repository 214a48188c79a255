/*
 * Serves the admin license settings under ui-api/license through three endpoints: reading the
 * current license, checking a name and key pair, and saving a choice. Get and Check answer callers
 * without EditSettings with an empty result instead of an error, while Post asserts that
 * permission. Check looks limits up in the configuration store, Get reads the resolved
 * entitlement, and Post hands a LicenseInfo to the writer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly IConfigurationStore _licenseDataProvider;
    private readonly EntitlementProvider _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    /// <summary>
    /// The store, entitlement provider and writer come from the service provider;
    /// GetRequiredService throws if any of them is not registered.
    /// </summary>
    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<IConfigurationStore>();
        _licenseReader = serviceProvider.GetRequiredService<EntitlementProvider>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            return null;

        var license = _licenseReader.Resolve();
        if (license == null)
            return null;

        // A license whose Kind is its default value is reported as a trial, with only the seat
        // count and no name, key or date.
        if (license.License.Kind == default)
            return new() { LicenseType = "trial", Quantity = license.Limits.SeatCount };

        // The expiry date, when present, becomes a DateTime at the start of that day.
        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = license.License.Name,
            LicenseKey = license.License.Key,
            FreeUpgradeExpirationDate = license.Limits.Expiry?.ToDateTime(TimeOnly.MinValue),
            Quantity = license.Limits.SeatCount
        };
    }

    [Authorize]
    [HttpGet("check")]
    public LicenseCheckResult Check(string licenseName, string licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            return LicenseCheckResult.Null;

        // Name and key are trimmed before the lookup; a null result means the pair was not
        // recognised.
        var checkResult = _licenseDataProvider.GetLicenseLimits(licenseName?.Trim(), licenseKey?.Trim());
        if (checkResult == null)
            return LicenseCheckResult.InvalidLicenseKey;

        // A trial result is reported as Expired; otherwise the limits are returned with no error
        // message.
        return checkResult.IsTrial
            ? LicenseCheckResult.Expired
            : new LicenseCheckResult(null, checkResult.Expiry?.ToDateTime(TimeOnly.MinValue), checkResult.SeatCount);
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        // Callers authorised for ModifyNotAllowed return without saving, before EditSettings is
        // even asserted.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return;
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        // Only "license" and "trial" are accepted; any other type, including null, yields null and
        // nothing is written.
        var license = viewModel.LicenseType switch
        {
            "license" => LicenseInfo.Create(viewModel.LicenseName, viewModel.LicenseKey),
            "trial" => LicenseInfo.None,
            _ => null
        };
        if (license == null)
            return;

        await _licenseWriter.Set(license, cancellationToken);
    }
}
