/*
 * Turns a user's tag combination strings into approved tags and an approved-tags container,
 * memoizing both in the singleton caches under the hash that comes with the strings. The
 * per-request path loads the tag combination list document, takes the current request user's
 * combinations from it, then goes through the container cache, whose factory in turn goes through
 * the tag array cache.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.TagCombinationLists;
using Oblatix.ManicTime.Shared.Tags.Validation;

namespace Oblatix.ManicTime.Server.ServerTagging.Validation
{
  public class ApprovedTagsService
  {
    private readonly ApprovedTagsContainerCache      _approvedTagsContainerCache;
    private readonly ApprovedTagsCache               _approvedTagsCache;
    private readonly TagCombinationListService       _tagCombinationListService;
    private readonly RequestStore                    _requestStore;


    public ApprovedTagsService(ApprovedTagsContainerCache approvedTagsContainerCache, ApprovedTagsCache approvedTagsCache,
      TagCombinationListService tagCombinationListService, RequestStore requestStore)
    {
      _approvedTagsContainerCache = approvedTagsContainerCache;
      _approvedTagsCache = approvedTagsCache;
      _tagCombinationListService = tagCombinationListService;
      _requestStore = requestStore;
    }


    public ApprovedTag[] GetApprovedTags((string, string[]) tagCombinationsWithHash)
    {
      return _approvedTagsCache.GetOrCreate(tagCombinationsWithHash, tagCombinations =>
      {
        // Strings that ApprovedTag.Parse turns into null are dropped, so unparsable combinations
        // leave no entry.
        return tagCombinations
          .Select(ApprovedTag.Parse)
          .Where(c => c != null)
          .ToArray();
      });
    }


    public async Task<ApprovedTagsContainer> GetApprovedTagsContainerForCurrentUserAsync(CancellationToken cancellationToken)
    {
      var tagCombinationListDocument = await _tagCombinationListService.GetAsync(cancellationToken).ConfigureAwait(false);
      var userTagCombinations = await _tagCombinationListService
        .GetUserTagCombinationsAsync(tagCombinationListDocument, _requestStore.User.UserId, _requestStore.User.Username, cancellationToken).ConfigureAwait(false);

      return GetApprovedTagsContainer(userTagCombinations);
    }


    public ApprovedTagsContainer GetApprovedTagsContainer((string, string[]) tagCombinationsWithHash)
    {
      // On a miss, the container cache's lock is held while GetApprovedTags takes the tag cache's
      // lock, so locks are always taken container first, then tags; code that takes them the other
      // way round must not be added.
      return _approvedTagsContainerCache.GetOrCreate(tagCombinationsWithHash, () =>
      {
        return ApprovedTagsContainer.Build(GetApprovedTags(tagCombinationsWithHash), false);
      });
    }
  }
}
