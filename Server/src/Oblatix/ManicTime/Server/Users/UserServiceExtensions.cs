/*
 * Adds a single-user form of GetAllowedOperationsAsync to IUserService. It wraps the user in a
 * one-element array, calls the batch overload, and returns the operation set of the only entry.
 */
using System.Collections.Generic;
using Oblatix.ManicTime.Shared.Users;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace Oblatix.ManicTime.Server.Users
{
    public static class UserServiceExtensions
    {
        public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
        {
            var operationsByUserId = await userService.GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken).ConfigureAwait(false);
            // Single throws unless the batch result has exactly one entry, so the batch call must
            // return one entry for the one user passed.
            return operationsByUserId.Single().Value;
        }
    }
}
