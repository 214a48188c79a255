/*
 * Gives each key its own one-slot semaphore. Each dictionary entry counts the callers that are
 * waiting for or holding that key, and the entry is removed when the count drops to zero, so keys
 * do not pile up. The key comparison is ordinal, optionally ignoring case.
 */
namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
    /// <summary>
    /// One async lock per key; callers with different keys never wait for each other.
    /// </summary>
    public class AsyncLockWithKey
    {
        private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks;

        public AsyncLockWithKey(bool ignoreCase)
        {
            _locks = new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        }

        public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
        {
            SemaphoreSlim semaphore;
            lock (_locks)
            {
                var entry = _locks.TryGetValue(key, out var found) ? found : (new SemaphoreSlim(1, 1), 0);
                // The count goes up before the wait, so a concurrent Release cannot remove the
                // entry while this caller still needs the semaphore.
                _locks[key] = (entry.Item1, entry.Item2 + 1);
                semaphore = entry.Item1;
            }

            try
            {
                await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A cancelled or failed wait drops its count but does not release the semaphore,
                // because it never entered.
                Release(key, false);
                throw;
            }

            // The count is dropped and the semaphore released only when the returned handle is
            // disposed.
            return new Disposable(() => Release(key, true));
        }

        private void Release(string key, bool entered)
        {
            lock (_locks)
            {
                var (semaphore, users) = _locks[key];
                if (users == 1)
                    _locks.Remove(key);
                else
                    _locks[key] = (semaphore, users - 1);
                if (entered)
                    semaphore.Release();
            }
        }
    }
}
