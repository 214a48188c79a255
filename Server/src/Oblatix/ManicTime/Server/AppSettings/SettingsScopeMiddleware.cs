/*
 * Middleware that sets the settings scopes for each request and clears them when the rest of the
 * pipeline finishes.
 */
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.AppSettings
{
    public class SettingsScopeMiddleware
    {
        private readonly RequestDelegate _next;
        
        public SettingsScopeMiddleware(RequestDelegate next)
        {
            _next = next;
        }
        
        /// <summary>
        /// Per-request services arrive as extra Invoke parameters. Anonymous requests get only the
        /// global scopes. Signed-in users also get a "User" scope keyed by their user id.
        /// </summary>
        public async Task Invoke(HttpContext context, RequestStore requestStore, ServerSettingsScopesAccessor scopeAccessor)
        {
            scopeAccessor.Scopes = requestStore.User == null
                ? SettingsScope.GlobalScopes
                : new[]
                {
                    SettingsScope.Global,
                    new SettingsScope("User", requestStore.User.UserId.ToString()),
                };

            try
            {
                await _next(context);
            }
            finally
            {
                // This runs in finally, so the scopes are cleared even when later middleware
                // throws.
                scopeAccessor.Scopes = null;
            }
        }
    }
}
