using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Static access to the program's logging for code that has no logger of its own; the start
/// hands it the logger factory.
/// </summary>
public static class ApplicationLog
{
    internal static ILogger Logger { get; private set; } = NullLogger.Instance;

    public static void Initialize(ILoggerFactory loggerFactory) => Logger = loggerFactory.CreateLogger("Oblatix.ManicTime");

    public static void WriteInfo(string message) => Logger.LogInformation("{message}", message);

    public static void WriteError(Exception exception) => Logger.LogError(exception, "{message}", exception.Message);
}
