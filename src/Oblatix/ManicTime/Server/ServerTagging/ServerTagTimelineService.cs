using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class ServerTagTimelineService(ITimelineService timelineService)
{
    public const string SchemaName = "ManicTime/ServerTags";

    /// <summary>
    /// The owner's timeline of the server tag schema; null when none.
    /// </summary>
    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
        => (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(t => t.OwnerId == ownerId && t.SchemaName == SchemaName);
}
