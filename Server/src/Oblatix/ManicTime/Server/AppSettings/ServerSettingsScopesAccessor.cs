/*
 * Holds the settings scopes for the current async flow in a static AsyncLocal, so all instances
 * see the same per-flow value.
 */
using System.Threading;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings
{
    public class ServerSettingsScopesAccessor : ISettingsScopesAccessor
    {
        private static readonly AsyncLocal<ScopesHolder> _currentScopes = new AsyncLocal<ScopesHolder>();
        
        public SettingsScope[] Scopes
        {
            get { return _currentScopes.Value?.Scopes; }
            // The holder object is reachable from flows that inherited it, so nulling its field
            // also clears the scopes there. Assigning null creates no new holder.
            set
            {
                var holder = _currentScopes.Value;
                if (holder != null)
                {
                    // Clear current scopes (keep holder, since still inside the same async context)
                    holder.Scopes = null;
                }

                if (value != null)
                {
                    // Set new value
                    _currentScopes.Value = new ScopesHolder() {Scopes = value};
                }
            }
        }
        
        private class ScopesHolder
        {
            public SettingsScope[] Scopes;
        }
    }
}
