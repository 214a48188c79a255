/*
 * Small shared types: a dispose-once action wrapper, a JSON helper, a concurrency error, a random
 * value that serializes as a string, and a least-recently-used cache whose entries also expire by
 * age.
 */
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared
{
    public sealed class Disposable : IDisposable
    {
        private Action? _dispose;

        public Disposable(Action dispose)
        {
            _dispose = dispose;
        }

        /// <summary>
        /// Interlocked.Exchange clears the action atomically, so it runs at most once even when
        /// Dispose is called from several threads.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }

    public static class ObjectExtensions
    {
        public static string ToJson(this object value) => JsonConvert.SerializeObject(value, JsonSettings.Default);
    }

    public class ConcurrencyException : Exception
    {
        public ConcurrencyException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A random value renewed on every save of a record, used to detect concurrent changes.
    /// </summary>
    [JsonConverter(typeof(RandomSequenceConverter))]
    public sealed record RandomSequence(long Value)
    {
        /// <summary>
        /// NextInt64(1, long.MaxValue) returns values from 1 to long.MaxValue − 1, so a new value
        /// is never zero or negative.
        /// </summary>
        public static RandomSequence New() => new(Random.Shared.NextInt64(1, long.MaxValue));

        public static RandomSequence Parse(string value) => new(long.Parse(value));

        public override string ToString() => Value.ToString();

        private class RandomSequenceConverter : JsonConverter<RandomSequence>
        {
            /// <summary>
            /// Written as a JSON string; for example, 42 is written as "42". A null value is
            /// written as a JSON null.
            /// </summary>
            public override void WriteJson(JsonWriter writer, RandomSequence? value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());

            public override RandomSequence? ReadJson(JsonReader reader, Type objectType, RandomSequence? existingValue, bool hasExistingValue, JsonSerializer serializer)
                => reader.Value == null ? null : Parse(reader.Value.ToString()!);
        }
    }

    /// <summary>
    /// Keeps values for at most maxAge, dropping the least recently used beyond maxCount.
    /// </summary>
    public class LruCache<TKey, TValue> where TKey : notnull
    {
        private readonly TimeSpan _maxAge;
        private readonly int _maxCount;
        /// <summary>
        /// Most recently used entries sit at the front. Each entry keeps its key, so evicting from
        /// the back can also remove the entry from the dictionary.
        /// </summary>
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Added)> _order = new();
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Added)>> _items = new();

        public LruCache(TimeSpan maxAge, int maxCount = 100)
        {
            _maxAge = maxAge;
            _maxCount = maxCount;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            value = default!;
            if (!_items.TryGetValue(key, out var node))
                return false;
            // Age is measured from the Add call, not from the last read, so reading an entry does
            // not extend its life. An expired entry is removed when it is read.
            if (DateTime.UtcNow - node.Value.Added > _maxAge)
            {
                _order.Remove(node);
                _items.Remove(key);
                return false;
            }

            _order.Remove(node);
            _order.AddFirst(node);
            value = node.Value.Value;
            return true;
        }

        public void Add(TKey key, TValue value)
        {
            if (_items.Remove(key, out var old))
                _order.Remove(old);
            // Adding an existing key replaces its value, moves it to the front and restarts its
            // age.
            _items[key] = _order.AddFirst((key, value, DateTime.UtcNow));
            // At most one entry goes over the limit per Add, so dropping the single oldest entry
            // is enough. For example, with maxCount 2, adding a, b and then c evicts a.
            if (_items.Count > _maxCount)
            {
                _items.Remove(_order.Last!.Value.Key);
                _order.RemoveLast();
            }
        }
    }
}
