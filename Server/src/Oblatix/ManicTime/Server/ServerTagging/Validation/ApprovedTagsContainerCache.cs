/*
 * Caches approved-tag containers keyed only by hash, using the same lock-then-create pattern as
 * the tag array cache, with a max age taken from its own setting.
 */
using System;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Tags.Validation;

namespace Oblatix.ManicTime.Server.ServerTagging.Validation
{
  public class ApprovedTagsContainerCache
  {
    private readonly object                                                     _syncRoot = new object();
    private readonly LruCache<string, ApprovedTagsContainer> _tagCombinationCache;


    public ApprovedTagsContainerCache(IGlobalAppSettingsSnapshot snapshot)
    {
      _tagCombinationCache
        = new LruCache<string, ApprovedTagsContainer>(maxAge: TimeSpan.FromSeconds(snapshot.Get<int>("tagging.approvedTagsContainerCache.maxAge")));
    }


    public ApprovedTagsContainer GetOrCreate((string, string[]) tagCombinationsWithHash, Func<ApprovedTagsContainer> createContainer)
    {
      // The combination strings are ignored here, so two inputs with the same hash share one
      // container; only the factory decides how it is built.
      var (hash, _) = tagCombinationsWithHash;
      lock (_syncRoot)
      {
        if (_tagCombinationCache.TryGetValue(hash, out var approvedTagsContainer))
          return approvedTagsContainer;

        approvedTagsContainer = createContainer();
        _tagCombinationCache.Add(hash, approvedTagsContainer);

        return approvedTagsContainer;
      }
    }
  }
}
