/*
 * Reports whether multitenancy is on by reading "multitenancy.enabled" from a new global-scope
 * snapshot each time Enabled is read.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.Multitenancy
{
    public class MultitenancySettings : IMultitenancySettings
    {
        private readonly GlobalAppSettings _globalAppSettings;

        public MultitenancySettings(GlobalAppSettings globalAppSettings)
        {
            _globalAppSettings = globalAppSettings;
        }

        public bool Enabled => _globalAppSettings.GetSnapshotForGlobalScope().Get<bool>("multitenancy.enabled");
    }
}
