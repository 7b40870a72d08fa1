using System.Reactive.Disposables;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One holder per key at a time; different keys do not wait for each other. With
/// removeReleasedKeys a key's lock is dropped once nobody holds or waits for it.
/// </summary>
public class AsyncLockWithKey(bool removeReleasedKeys)
{
    private readonly Dictionary<string, Entry> _entries = new();

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
    {
        Entry? entry;
        lock (_entries)
        {
            if (!_entries.TryGetValue(key, out entry))
            {
                _entries[key] = entry = new Entry();
            }

            entry.Users++;
        }

        try
        {
            await entry.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Leave(key, entry, false);
            throw;
        }

        return Disposable.Create(() => Leave(key, entry, true));
    }

    private void Leave(string key, Entry entry, bool held)
    {
        lock (_entries)
        {
            if (held)
            {
                entry.Semaphore.Release();
            }

            if (--entry.Users == 0 && removeReleasedKeys)
            {
                _entries.Remove(key);
            }
        }
    }

    private sealed class Entry
    {
        public readonly SemaphoreSlim Semaphore = new(1, 1);
        public int Users;
    }
}
