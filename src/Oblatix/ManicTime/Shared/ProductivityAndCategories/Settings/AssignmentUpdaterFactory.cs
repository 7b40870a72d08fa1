using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// A user's assignment of an application to a category.
/// </summary>
public record Assignment(int UserId, string Application, string Category);

/// <summary>
/// One updater is open at a time, so no commit overwrites another's changes.
/// </summary>
public class AssignmentUpdaterFactory(IGlobalAppSettingsSnapshot snapshot)
{
    private readonly JsonFileTable<Assignment> _assignments = new(snapshot, "assignments");
    private readonly SemaphoreSlim _updaterLock = new(1, 1);

    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
    {
        await _updaterLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new AssignmentUpdater(_assignments, () => _updaterLock.Release());
    }
}

/// <summary>
/// Changes a copy of the assignments; CommitAsync stores it and Dispose lets the next updater in.
/// </summary>
public sealed class AssignmentUpdater(JsonFileTable<Assignment> assignments, Action release) : IDisposable
{
    private readonly List<Assignment> _rows = assignments.Read().ToList();
    private Action? _release = release;

    public void DeleteAll() => _rows.Clear();

    public void DeleteRange(Func<Assignment, bool> predicate) => _rows.RemoveAll(a => predicate(a));

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        assignments.Change(rows =>
        {
            rows.Clear();
            rows.AddRange(_rows);
            return rows.Count;
        });
        return Task.CompletedTask;
    }

    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}
