/*
 * ASP.NET Core middleware that builds an authorization user from the request store, reads a token
 * for it, and keeps a scope from that token open while the rest of the pipeline runs.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Host;

namespace Oblatix.ManicTime.Server.Security
{
    public class AuthorizationScopeMiddleware
    {
        readonly RequestDelegate _next;
        public AuthorizationScopeMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(
            HttpContext context,
            RequestStore requestStore,
            AuthorizationReader authorizationReader,
            IAuthorizationScopeFactory authorizationScopeFactory)
        {   
            var user = requestStore.CreateAuthorizationUser(); 
            var authorizationToken = await authorizationReader.CreateAuthorizationTokenAsync(user);                      
            // The scope is disposed only after downstream middleware finishes or throws, so it
            // covers the whole remaining request.
            using (authorizationScopeFactory.Create(authorizationToken))
            {
                await _next.Invoke(context);
            }
        }
    }
}
