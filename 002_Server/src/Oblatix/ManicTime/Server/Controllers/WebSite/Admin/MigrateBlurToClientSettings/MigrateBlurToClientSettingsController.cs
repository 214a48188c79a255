using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.MigrateBlurToClientSettings
{
    [Route("ui-api/migrateBlurToClientSettings")]
    [Authorize]
    public class MigrateBlurToClientSettingsController : Controller
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IMultitenancySettings _multitenancySettings;

        public MigrateBlurToClientSettingsController(GlobalAppSettings globalAppSettings, IMultitenancySettings multitenancySettings)
        {
            _globalAppSettings = globalAppSettings;
            _multitenancySettings = multitenancySettings;
        }

        [HttpGet]
        public bool Get()
        {
            // The setting is read as a nullable bool, so an absent key gives null.
            bool? value = _globalAppSettings.GetSnapshot().Get<bool?>("screenshots.blur");
            // Returns true when "screenshots.blur" is no longer present, and false while it still
            // exists.
            return value == null;
        }

        [HttpGet]
        [Route("delete")]
        public async Task Delete()
        {
            // With multitenancy enabled, GetUpdaterAsync is used. Otherwise the global-scope
            // updater is used.
            IGlobalAppSettingsUpdater updater = _multitenancySettings.Enabled
                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

            using (updater)
            {
                updater.Delete("screenshots.blur", DeleteOptions.None);
                await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
    }
}
