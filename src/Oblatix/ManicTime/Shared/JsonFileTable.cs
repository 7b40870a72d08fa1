using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// The rows of one store, kept in one JSON file under &lt;DataDir&gt;/db: read at start and
/// written on every change.
/// </summary>
public class JsonFileTable<T>
{
    private readonly string _path;
    private readonly object _sync = new();
    private readonly List<T> _rows;

    public JsonFileTable(IGlobalAppSettingsSnapshot snapshot, string name)
    {
        _path = Path.Combine(snapshot.DataDir(), "db", name + ".json");
        _rows = File.Exists(_path) ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(_path)) ?? [] : [];
    }

    public T[] Read()
    {
        lock (_sync)
        {
            return _rows.ToArray();
        }
    }

    /// <summary>
    /// Changes the rows and writes the file in one step.
    /// </summary>
    public TResult Change<TResult>(Func<List<T>, TResult> change)
    {
        lock (_sync)
        {
            var result = change(_rows);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path + ".tmp", JsonConvert.SerializeObject(_rows, Formatting.Indented));
            File.Move(_path + ".tmp", _path, true);
            return result;
        }
    }

    public Task RemoveAllAsync(Predicate<T> match)
    {
        Change(rows => rows.RemoveAll(match));
        return Task.CompletedTask;
    }
}
