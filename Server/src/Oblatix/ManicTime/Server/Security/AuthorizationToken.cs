/*
 * Carries a user's authorized operations per resource key and authorized resource ids per
 * resource-type operation; NotSet holds two empty maps, so any lookup in it finds nothing.
 */
using System.Collections.Generic;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Security
{
  public record AuthorizationToken(IReadOnlyDictionary<ResourceKey, IReadOnlySet<Operation>> AuthorizedOperations, IReadOnlyDictionary<ResourceTypeOperation, IReadOnlySet<string>> AuthorizedResourceIds)
  {
    public static AuthorizationToken NotSet = new AuthorizationToken(new Dictionary<ResourceKey, IReadOnlySet<Operation>>(), new Dictionary<ResourceTypeOperation, IReadOnlySet<string>>());
  }
}
