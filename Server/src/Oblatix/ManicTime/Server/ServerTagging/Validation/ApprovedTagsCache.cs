/*
 * Caches parsed approved-tag arrays keyed by a hash that callers send along with the tag
 * combination strings; the entry max age is read in seconds from a setting.
 */
using System;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Tags.Validation;

namespace Oblatix.ManicTime.Server.ServerTagging.Validation
{
  public class ApprovedTagsCache
  {
    private readonly object                                          _syncRoot = new object();
    private readonly LruCache<string, ApprovedTag[]> _approvedTagsCache;


    public ApprovedTagsCache(IGlobalAppSettingsSnapshot snapshot)
    {
      _approvedTagsCache
        = new LruCache<string, ApprovedTag[]>(maxAge: TimeSpan.FromSeconds(snapshot.Get<int>("tagging.approvedTagsCache.maxAge")));
    }


    public ApprovedTag[] GetOrCreate((string, string[]) tagCombinationsWithHash, Func<string[], ApprovedTag[]> createValue)
    {
      var (hash, tagCombinations) = tagCombinationsWithHash;
      // The lookup, the factory call and the add all run under one lock, so for a given hash the
      // factory runs once per miss and concurrent callers wait for its result.
      lock (_syncRoot)
      {
        if (_approvedTagsCache.TryGetValue(hash, out var value))
          return value;

        value = createValue(tagCombinations);
        _approvedTagsCache.Add(hash, value);

        return value;
      }
    }
  }
}
