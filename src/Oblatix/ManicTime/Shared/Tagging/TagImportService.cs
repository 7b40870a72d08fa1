using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    Merge
}

public class TagImportService(TimelineService timelineService)
{
    /// <summary>
    /// Merge copies the source's tagged activities into the target, skipping the ones the target
    /// already has.
    /// </summary>
    public Task ImportFromTimelineAsync(Timeline targetTimeline, Timeline sourceTimeline, TagMode tagMode, CancellationToken cancellationToken)
    {
        var activities = targetTimeline.Activities.Union(sourceTimeline.Activities).ToArray();
        return timelineService.SaveAsync(targetTimeline with { Activities = activities }, cancellationToken);
    }
}
