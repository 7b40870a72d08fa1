/*
 * Merges a user's timeline into that user's server tag timeline and then deletes the source. After
 * the EditTimelines check, it loads the source and finds the owner's server tag timeline. It
 * refuses a missing target and a merge of a timeline into itself. Tags are imported under an
 * update lock on the target, and the source is locked and deleted only after that lock is
 * released, so the two locks are never held together.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService
{
    private readonly ITimelineService _timelineService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TagImportService _tagImportService;
    private readonly TimelineLockService _timelineLockService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public MyTimelinesControllerService(
        ITimelineService timelineService,
        ServerTagTimelineService serverTagTimelineService,
        TagImportService tagImportService,
        TimelineLockService timelineLockService,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _timelineService = timelineService;
        _serverTagTimelineService = serverTagTimelineService;
        _tagImportService = tagImportService;
        _timelineLockService = timelineLockService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

        // The source is loaded with CancellationToken.None, so the caller's token cannot cancel
        // this lookup.
        var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None)
            .ConfigureAwait(continueOnCapturedContext: false);
        if (sourceTimeline == null) { throw new NotFoundException("Timeline " + sourceTimelineKey + " not found!"); }

        var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(
            sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        if (serverTagTimeline == null)
        {
            throw new OperationValidationException(
                $@"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
        }

        // Without this check the import would read and write one timeline, and the later delete
        // would remove the merged result.
        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
        {
            throw new OperationValidationException("Cannot merge same timeline!");
        }

        // Each lock waits up to 10 seconds and is released when the using block disposes it.
        using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey,
                   System.TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
        {
            await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline,
                TagMode.Merge, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        // The delete runs only if the import finished without throwing, so a failed import leaves
        // the source timeline in place.
        using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey,
                   System.TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
        {
            await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey,
                reason: "Merged into server tag timeline", systemEnvironment: null, cancellationToken: cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}
