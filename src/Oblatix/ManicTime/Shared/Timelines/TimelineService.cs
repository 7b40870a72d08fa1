using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A user's timeline: the tagged activities of one schema.
/// </summary>
public record Timeline(string TimelineKey, int OwnerId, string SchemaName, TaggedActivity[] Activities)
{
    [JsonIgnore] public string OwnerKey => $"User:{OwnerId}";
}

public record TaggedActivity(DateTime StartTime, DateTime EndTime, string Tags);

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);
    Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken);
    Task DeleteTimelineAsync(string timelineKey, string reason, string? systemEnvironment, CancellationToken cancellationToken);
    Task DeleteByUserAsync(int userId, CancellationToken cancellationToken);
}

/// <summary>
/// The timelines, kept in the timeline store.
/// </summary>
public class TimelineService(IGlobalAppSettingsSnapshot snapshot, ILogger<TimelineService> logger) : ITimelineService
{
    private readonly JsonFileTable<Timeline> _timelines = new(snapshot, "timelines");

    public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        => Task.FromResult(_timelines.Read().FirstOrDefault(t => t.TimelineKey == timelineKey));

    public Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken)
        => Task.FromResult<IEnumerable<Timeline>>(_timelines.Read());

    public Task DeleteTimelineAsync(string timelineKey, string reason, string? systemEnvironment, CancellationToken cancellationToken)
    {
        logger.LogInformation("Deleting timeline {timelineKey}: {reason}", timelineKey, reason);
        return _timelines.RemoveAllAsync(t => t.TimelineKey == timelineKey);
    }

    public Task DeleteByUserAsync(int userId, CancellationToken cancellationToken) => _timelines.RemoveAllAsync(t => t.OwnerId == userId);

    public Task SaveAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        _timelines.Change(rows =>
        {
            rows.RemoveAll(t => t.TimelineKey == timeline.TimelineKey);
            rows.Add(timeline);
            return timeline;
        });
        return Task.CompletedTask;
    }
}
