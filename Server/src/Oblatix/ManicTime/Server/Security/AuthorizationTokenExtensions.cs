/*
 * Checks an authorization token's permissions per resource. The overloads without a resource key
 * default to the server resource. IsAuthorized looks the resource up in the token's operation map,
 * and AssertAuthorized turns a failed check into a SecurityException. The getters return the
 * token's stored set for a resource or a resource-type operation, or else a shared empty set.
 */
using System.Collections.Generic;
using System.Security;

namespace Oblatix.ManicTime.Server.Security;

public static class AuthorizationTokenExtensions
{
    public static void AssertAuthorized(this AuthorizationToken token, Operation operation)
    {
        token.AssertAuthorized(ResourceKey.Server, operation);
    }

    public static void AssertAuthorized(this AuthorizationToken token, ResourceKey resourceKey, Operation operation)
    {
        if (!token.IsAuthorized(resourceKey, operation))
        {
            throw new SecurityException($"Unauthorized operation: {operation}");
        }
    }

    public static bool IsAuthorized(this AuthorizationToken token, Operation operation)
    {
        return token.IsAuthorized(ResourceKey.Server, operation);
    }

    public static bool IsAuthorized(this AuthorizationToken token, ResourceKey resourceKey, Operation operation)
    {
        // The resource must be present and hold the operation, so NotSet, with empty maps, passes
        // no check.
        return token.AuthorizedOperations.TryGetValue(resourceKey, out var operations) && operations.Contains(operation);
    }


    public static IReadOnlySet<Operation> GetAuthorizedOperations(this AuthorizationToken token)
    {
        return token.GetAuthorizedOperations(ResourceKey.Server);
    }

    public static IReadOnlySet<Operation> GetAuthorizedOperations(this AuthorizationToken token, ResourceKey resourceKey)
    {
        // A null token and a resource missing from the map both yield the shared empty set instead
        // of null.
        return token?.AuthorizedOperations.GetValueOrDefault(resourceKey) ?? NoAuthorizedOperations;
    }

    /// <summary>
    /// These shared empty fallbacks mean that lookups which find nothing allocate no new set.
    /// </summary>
    private static readonly IReadOnlySet<Operation> NoAuthorizedOperations = new HashSet<Operation>();

    private static readonly IReadOnlySet<string> NoAuthorizedResourceIds = new HashSet<string>();

    public static IReadOnlySet<string> GetAuthorizedResourceIds(this AuthorizationToken token, ResourceTypeOperation resourceTypeOperation)
    {
        return token?.AuthorizedResourceIds.GetValueOrDefault(resourceTypeOperation) ?? NoAuthorizedResourceIds;
    }
}
