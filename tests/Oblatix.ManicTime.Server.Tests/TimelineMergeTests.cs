/*
 * Tests merging a client tag timeline into the server tag timeline, in a container seeded with one
 * server-tag timeline and two client timelines. Each test signs in through the user-context scope
 * and calls MyTimelinesControllerService inside that scope. It then reads the stored timelines
 * back through ITimelineService. A successful merge must move the activities and remove the
 * source, and a failed merge must leave every timeline in place.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Oblatix.ManicTime.Server.Tests;

public class TimelineMergeTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Coding starts exactly where Meeting ends, so the merged result can be compared in order.
    /// </summary>
    private static readonly TaggedActivity Meeting = new(new DateTime(2026, 1, 5, 9, 0, 0), new DateTime(2026, 1, 5, 10, 0, 0), "Meeting");
    private static readonly TaggedActivity Coding = new(new DateTime(2026, 1, 5, 10, 0, 0), new DateTime(2026, 1, 5, 12, 0, 0), "Project A");

    /// <summary>
    /// tags-1 uses the server tag schema and is the merge target; laptop-1 is owned by user 1, who
    /// is the signed-in user, while laptop-2 is owned by user 2.
    /// </summary>
    private static Task<TestContainer> CreateAsync() => TestContainer.CreateAsync(rows: new()
    {
        ["timelines"] = new[]
        {
            new Timeline("tags-1", 1, ServerTagTimelineService.SchemaName, [Meeting]),
            new Timeline("laptop-1", 1, "ManicTime/Tags", [Meeting, Coding]),
            new Timeline("laptop-2", 2, "ManicTime/Tags", [Coding]),
        }
    });

    /// <summary>
    /// Every sign-in is user 1, and only the admin flag varies; callers must keep the returned
    /// scope open around the call under test.
    /// </summary>
    private static IDisposable SignIn(TestContainer c, bool admin)
        => c.Get<IUserContextScopeFactory>().Create(new UserContext(new ServerUser { UserId = 1 }, new AuthorizationToken(admin), []));

    /// <summary>
    /// Keys are sorted, so the assertions do not depend on the order the store returns.
    /// </summary>
    private static async Task<string[]> KeysAsync(TestContainer c) => (await c.Get<ITimelineService>().GetTimelinesAsync(None)).Select(t => t.TimelineKey).Order().ToArray();

    [Fact]
    public async Task Merge_CopiesActivitiesIntoTheServerTagTimelineAndDeletesTheSource()
    {
        using var c = await CreateAsync();
        using var _ = SignIn(c, true);

        await c.Get<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync("laptop-1", None);

        // Meeting appears once even though both tags-1 and laptop-1 held it, so the merge does not
        // duplicate an activity the target already has.
        Assert.Equal([Meeting, Coding], (await c.Get<ITimelineService>().GetTimelineAsync("tags-1", None))!.Activities);
        Assert.Equal(["laptop-2", "tags-1"], await KeysAsync(c));
    }

    [Fact]
    public async Task Merge_ErrorsDeleteNothing()
    {
        using var c = await CreateAsync();
        var service = c.Get<MyTimelinesControllerService>();
        // A non-admin is rejected with UnauthorizedAccessException.
        using (SignIn(c, false))
        {
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.MergeTimelineIntoServerTagTimelineAsync("laptop-1", None));
        }

        using (SignIn(c, true))
        {
            await Assert.ThrowsAsync<NotFoundException>(() => service.MergeTimelineIntoServerTagTimelineAsync("unknown", None));
            // laptop-2 belongs to user 2 rather than the signed-in user, and merging it fails
            // validation.
            await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("laptop-2", None));
            // Merging the server tag timeline into itself also fails validation.
            await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("tags-1", None));
        }

        // After all four failed attempts, no timeline has been removed.
        Assert.Equal(["laptop-1", "laptop-2", "tags-1"], await KeysAsync(c));
    }
}
