/*
 * Reads and writes layered JSON settings, with the global and per-scope layers kept in a
 * "settings" table. A read merges, in order, the bundled defaults file, the release-date override,
 * every requested scope but the last, and then the last scope. Stored scope data is cached per
 * scope key after the first load and replaced in the cache when an updater commits. One updater at
 * a time is allowed across all scopes. It edits a private copy of the last scope, and CommitAsync
 * writes that copy back. The caller must dispose the updater to let the next one start.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// A stored layer of settings: the global scope, or a scope of one user.
    /// </summary>
    public record SettingsScope(string Type, string? Id)
    {
        public static readonly SettingsScope Global = new("Global", null);
        public static readonly SettingsScope[] GlobalScopes = { Global };

        /// <summary>
        /// The global scope's key is just "Global"; a scope with an id gets "Type:Id", for example
        /// "User:7". This key is the row key in the settings table and the cache key.
        /// </summary>
        public string Key => Id == null ? Type : $"{Type}:{Id}";
    }

    public interface ISettingsScopesAccessor
    {
        SettingsScope[] Scopes { get; set; }
    }

    public enum DeleteOptions
    {
        None
    }

    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
    }

    public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
    {
        void Set(string key, object? value);
        void Delete(string key, DeleteOptions options = DeleteOptions.None);
        string[] GetAllRootKeys();
        Task CommitAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Settings read by dotted keys from layers, later over earlier: the defaults file, the release
    /// date, the stored global scope and the request's stored scopes. A layer's
    /// "_nameAllowOverride": "forbid" keeps every later layer from changing "name".
    /// </summary>
    public class GlobalAppSettings
    {
        private readonly NpgsqlDataSource _dataSource;
        private readonly ISettingsScopesAccessor _scopesAccessor;
        /// <summary>
        /// The defaults file and the release-date override are read once here, so edits to either
        /// take effect only when a new instance is built.
        /// </summary>
        private readonly JObject[] _baseLayers;
        /// <summary>
        /// Holds the parsed stored data per scope key, including empty objects for scopes that have
        /// no row. Guarded by locking on the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, JObject> _stored = new();
        /// <summary>
        /// A single semaphore shared by every scope, so updaters for different users also wait for
        /// each other.
        /// </summary>
        private readonly SemaphoreSlim _updateLock = new(1, 1);

        public GlobalAppSettings(NpgsqlDataSource dataSource, ISettingsScopesAccessor scopesAccessor)
        {
            _dataSource = dataSource;
            _scopesAccessor = scopesAccessor;
            _baseLayers = new[]
            {
                JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "defaultsettings.json"))),
                JObject.Parse(new ReleaseDateConfig().GetReleaseDateOverrideJson())
            };
        }

        public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[]? scopes = null, bool useRequestScopes = true)
            => new Snapshot(Merge(scopes ?? (useRequestScopes ? RequestScopes : SettingsScope.GlobalScopes), null));

        public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => GetSnapshot(SettingsScope.GlobalScopes);

        public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken)
            => GetUpdaterAsync(RequestScopes, null, cancellationToken);

        public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken)
            => GetUpdaterAsync(SettingsScope.GlobalScopes, null, cancellationToken);

        /// <summary>
        /// The updater changes the last of the scopes; updates wait for each other until disposed.
        /// </summary>
        public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, string? changedBy, CancellationToken cancellationToken)
        {
            // The semaphore is taken before the copy is loaded, so the copy reflects every earlier
            // commit. It is released only by the updater's Dispose.
            await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            // The cached object is deep-cloned so that Set and Delete never touch the cache before
            // CommitAsync runs.
            return new Updater(this, scopes, (JObject)Load(scopes[^1].Key).DeepClone());
        }

        /// <summary>
        /// When no request scopes have been set, the settings fall back to the global scope alone.
        /// </summary>
        private SettingsScope[] RequestScopes => _scopesAccessor.Scopes ?? SettingsScope.GlobalScopes;

        private JObject Merge(SettingsScope[] scopes, JObject? lastScopeData)
        {
            var result = new JObject();
            foreach (var layer in _baseLayers)
                MergeLayer(result, layer);
            // Every scope but the last comes from storage. The last scope may be the updater's
            // uncommitted copy instead, which lets the updater's Get see its own pending changes.
            foreach (var scope in scopes.Take(scopes.Length - 1))
                MergeLayer(result, Load(scope.Key));
            MergeLayer(result, lastScopeData ?? Load(scopes[^1].Key));
            return result;
        }

        internal static void MergeLayer(JObject target, JObject layer)
        {
            foreach (var property in layer.Properties())
            {
                // A property named like "_xAllowOverride" is guarded by itself, and any other
                // property "x" is guarded by "_xAllowOverride". So once a layer forbids overrides,
                // later layers can change neither the value nor the guard.
                var guard = property.Name.StartsWith('_') && property.Name.EndsWith("AllowOverride") ? property.Name : $"_{property.Name}AllowOverride";
                // Example: if the target holds {"_timeoutAllowOverride":"forbid","timeout":30},
                // then a later {"timeout":60} is skipped and 30 remains. The guard is looked up
                // only in the object at the current nesting level.
                if ((string?)target[guard] == "forbid")
                    continue;
                // Objects are merged key by key only when both sides are objects. Arrays, scalars
                // and nulls replace the earlier value whole, so a layer holding null hides lower
                // layers.
                if (property.Value is JObject layerObject && target[property.Name] is JObject targetObject)
                    MergeLayer(targetObject, layerObject);
                else
                    target[property.Name] = property.Value.DeepClone();
            }
        }

        private JObject Load(string scopeKey)
        {
            // The database query runs while the lock is held, so concurrent first loads of a key
            // run one at a time and end with a single cached object.
            lock (_stored)
            {
                if (_stored.TryGetValue(scopeKey, out var data))
                    return data;
                using var command = _dataSource.CreateCommand("SELECT data FROM settings WHERE scope = $1");
                command.Parameters.Add(new NpgsqlParameter { Value = scopeKey });
                var json = (string?)command.ExecuteScalar();
                // A scope with no row is cached as an empty object, so it is queried only once.
                return _stored[scopeKey] = json == null ? new JObject() : JObject.Parse(json);
            }
        }

        private async Task StoreAsync(string scopeKey, JObject data, CancellationToken cancellationToken)
        {
            await using var command = _dataSource.CreateCommand(
                "INSERT INTO settings (scope, data) VALUES ($1, $2) ON CONFLICT (scope) DO UPDATE SET data = excluded.data");
            command.Parameters.Add(new NpgsqlParameter { Value = scopeKey });
            command.Parameters.Add(new NpgsqlParameter { Value = data.ToString(Formatting.None), NpgsqlDbType = NpgsqlDbType.Jsonb });
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // The cache gets its own clone because the updater may keep editing its data after
            // committing.
            lock (_stored)
                _stored[scopeKey] = (JObject)data.DeepClone();
        }

        private class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly JObject _data;

            public Snapshot(JObject data)
            {
                _data = data;
            }

            public T Get<T>(string key)
            {
                JToken? token = _data;
                // Walks one key part at a time. A missing part, or a part that lands on a
                // non-object, makes the token null. For example, "a.b" on {"a":{"b":5}} gives 5,
                // while "a.b.c" gives default(T).
                foreach (var part in key.Split('.'))
                    token = (token as JObject)?[part];
                // A JSON null is read the same way as an absent key, as default(T).
                return token == null || token.Type == JTokenType.Null ? default! : token.ToObject<T>(JsonSerializer.Create(JsonSettings.Default))!;
            }
        }

        private class Updater : IGlobalAppSettingsUpdater
        {
            private readonly GlobalAppSettings _settings;
            private readonly SettingsScope[] _scopes;
            private readonly JObject _data;
            private bool _disposed;

            public Updater(GlobalAppSettings settings, SettingsScope[] scopes, JObject data)
            {
                _settings = settings;
                _scopes = scopes;
                _data = data;
            }

            /// <summary>
            /// Rebuilds the whole merge on every call, so reads see Set and Delete results that
            /// have not been committed.
            /// </summary>
            public T Get<T>(string key) => new Snapshot(_settings.Merge(_scopes, _data)).Get<T>(key);

            public void Set(string key, object? value)
            {
                var parts = key.Split('.');
                var parent = _data;
                foreach (var part in parts.Take(parts.Length - 1))
                {
                    // Intermediate parts that are missing or are not objects are replaced by new
                    // empty objects. For example, Set("a.b", 1) on {"a":3} gives {"a":{"b":1}}.
                    if (parent[part] is not JObject child)
                        parent[part] = child = new JObject();
                    parent = child;
                }

                // A null value is stored as an explicit JSON null, which hides lower layers.
                // Delete instead removes the key, so lower layers show through again.
                parent[parts[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value, JsonSerializer.Create(JsonSettings.Default));
            }

            public void Delete(string key, DeleteOptions options = DeleteOptions.None)
            {
                var parts = key.Split('.');
                JToken? parent = _data;
                foreach (var part in parts.Take(parts.Length - 1))
                    parent = (parent as JObject)?[part];
                (parent as JObject)?.Remove(parts[^1]);
            }

            /// <summary>
            /// Lists only the root keys of the edited scope's own data, not the merged view.
            /// </summary>
            public string[] GetAllRootKeys() => _data.Properties().Select(a => a.Name).ToArray();

            /// <summary>
            /// Committing does not release the semaphore, so Dispose is still needed after it.
            /// </summary>
            public Task CommitAsync(CancellationToken cancellationToken) => _settings.StoreAsync(_scopes[^1].Key, _data, cancellationToken);

            public void Dispose()
            {
                // A second Dispose returns early, so the shared semaphore is released only once
                // per updater.
                if (_disposed)
                    return;
                _disposed = true;
                _settings._updateLock.Release();
            }
        }
    }
}
