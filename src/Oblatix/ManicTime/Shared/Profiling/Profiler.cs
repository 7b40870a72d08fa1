using System.Diagnostics;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class Profiler
{
    /// <summary>
    /// Disposing logs the task's elapsed time at debug level.
    /// </summary>
    public static IDisposable Task([CallerMemberName] string? name = null, object? context = null)
    {
        var stopwatch = Stopwatch.StartNew();
        return Disposable.Create(() => ApplicationLog.Logger.LogDebug("{task} {context} took {elapsed} ms", name, context, stopwatch.ElapsedMilliseconds));
    }
}
