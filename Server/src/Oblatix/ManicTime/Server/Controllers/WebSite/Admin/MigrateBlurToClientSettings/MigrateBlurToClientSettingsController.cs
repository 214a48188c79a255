/*
 * Reports on and removes the screenshots.blur setting. Get returns true when the key has no value.
 * Delete applies the same ModifyNotAllowed and EditSettings guard as the other admin writes, then
 * removes the key through an updater. Whether that updater is tenant-scoped or global depends on
 * whether multitenancy is enabled.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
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
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public MigrateBlurToClientSettingsController(GlobalAppSettings globalAppSettings, IMultitenancySettings multitenancySettings, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _globalAppSettings = globalAppSettings;
            _multitenancySettings = multitenancySettings;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [HttpGet]
        public bool Get()
        {
            bool? value = _globalAppSettings.GetSnapshot().Get<bool?>("screenshots.blur");
            // Only a missing key gives true. A stored false or true both count as present and
            // return false.
            return value == null;
        }

        [HttpPost]
        [Route("delete")]
        public async Task Delete()
        {
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
                return;
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            // With multitenancy enabled, the default updater from GetUpdaterAsync is used.
            // Otherwise the global-scope updater is used. In both cases the key is deleted and
            // committed the same way.
            IGlobalAppSettingsUpdater updater = _multitenancySettings.Enabled
                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

            using (updater)
            {
                updater.Delete("screenshots.blur", DeleteOptions.None);
                // The deletion takes effect only after CommitAsync. The using block then disposes
                // the updater.
                await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
    }
}
