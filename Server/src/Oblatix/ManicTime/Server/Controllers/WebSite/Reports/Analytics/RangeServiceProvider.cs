using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>
/// Makes a RangeService over the work-free days of the request's settings.
/// </summary>
public class RangeServiceProvider
{
    private readonly GlobalAppSettings _globalAppSettings;

    public RangeServiceProvider(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public RangeService Create() => new(_globalAppSettings.GetSnapshot().GetWorkFreeDays());
}
