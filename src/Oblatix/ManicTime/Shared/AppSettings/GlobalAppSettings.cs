using System.Reactive.Subjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Shared.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The settings store: settings.json in the data folder, one JSON object per scope. Snapshots
/// are read-only views; an updater is a copy of one scope that CommitAsync writes back to the
/// file, after which subscribers get the new snapshot. One updater is open at a time.
/// </summary>
public class GlobalAppSettings : IObservable<IGlobalAppSettingsSnapshot>
{
    internal static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    });

    private static readonly SettingsScope[] GlobalScope = [SettingsScopes.Global];
    private readonly string _dataDir;
    private readonly string _path;
    private readonly SemaphoreSlim _updaterLock = new(1, 1);
    private readonly Subject<IGlobalAppSettingsSnapshot> _changes = new();
    private JObject _settings;

    public GlobalAppSettings(string dataDir)
    {
        _dataDir = Path.GetFullPath(dataDir);
        _path = Path.Combine(_dataDir, "settings.json");
        _settings = Load();
    }

    /// <summary>
    /// Keys are looked up in the given scopes in order, then in the global scope. Without the
    /// cache the file is read again.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[]? scopes = null, bool useCache = true)
    {
        if (!useCache)
        {
            _settings = Load();
        }

        return new Snapshot(_dataDir, _settings, (scopes ?? []).Concat(GlobalScope).ToArray());
    }

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => GetSnapshot(GlobalScope);

    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken)
        => GetUpdaterAsync(GlobalScope, cancellationToken);

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken)
        => GetUpdaterAsync(GlobalScope, cancellationToken);

    /// <summary>
    /// The updater edits the first of the given scopes.
    /// </summary>
    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, CancellationToken cancellationToken = default)
    {
        await _updaterLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        var name = scopes[0].Name;
        return new Updater(this, name, (JObject?)_settings[name]?.DeepClone() ?? new JObject());
    }

    public IDisposable Subscribe(IObserver<IGlobalAppSettingsSnapshot> observer) => _changes.Subscribe(observer);

    private JObject Load() => File.Exists(_path) ? JObject.Parse(File.ReadAllText(_path)) : new JObject();

    private async Task CommitAsync(string scopeName, JObject scope, CancellationToken cancellationToken)
    {
        var settings = (JObject)_settings.DeepClone();
        settings[scopeName] = scope.DeepClone();
        Directory.CreateDirectory(_dataDir);
        await File.WriteAllTextAsync(_path + ".tmp", settings.ToString(), cancellationToken).ConfigureAwait(false);
        File.Move(_path + ".tmp", _path, true);
        _settings = settings;
        _changes.OnNext(GetSnapshot());
    }

    private static JToken? Find(JToken? root, string key) => root?.SelectToken(key) is { Type: not JTokenType.Null } token ? token : null;

    private sealed class Snapshot(string dataDir, JObject settings, SettingsScope[] scopes) : IGlobalAppSettingsSnapshot
    {
        public string DataDir => dataDir;

        public T Get<T>(string key)
        {
            var token = scopes.Select(s => Find(settings[s.Name], key)).FirstOrDefault(t => t != null);
            return token == null ? default! : token.ToObject<T>(Serializer)!;
        }

        public string AuthenticationType() => Get<string?>("authenticationType") ?? "ManicTime";
    }

    private sealed class Updater(GlobalAppSettings owner, string scopeName, JObject scope) : IGlobalAppSettingsUpdater
    {
        private bool _disposed;

        public T Get<T>(string key) => Find(scope, key) is { } token ? token.ToObject<T>(Serializer)! : default!;

        /// <summary>
        /// A dotted key creates the objects on its path.
        /// </summary>
        public void Set(string key, object? value)
        {
            var parts = key.Split('.');
            var parent = scope;
            foreach (var part in parts[..^1])
            {
                parent = parent[part] as JObject ?? (JObject)(parent[part] = new JObject());
            }

            parent[parts[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value, Serializer);
        }

        public IEnumerable<string> GetAllRootKeys() => scope.Properties().Select(p => p.Name).ToArray();

        public void Delete(string key) => scope.Remove(key);

        public Task CommitAsync(CancellationToken cancellationToken) => owner.CommitAsync(scopeName, scope, cancellationToken);

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                owner._updaterLock.Release();
            }
        }
    }
}

public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// The folder that settings.json lives in.
    /// </summary>
    string DataDir { get; }

    T Get<T>(string key);

    /// <summary>
    /// "ManicTime" unless the settings name another authentication type.
    /// </summary>
    string AuthenticationType();
}

public interface IGlobalAppSettingsUpdater : IDisposable
{
    T Get<T>(string key);

    void Set(string key, object? value);

    IEnumerable<string> GetAllRootKeys();

    void Delete(string key);

    Task CommitAsync(CancellationToken cancellationToken);
}
