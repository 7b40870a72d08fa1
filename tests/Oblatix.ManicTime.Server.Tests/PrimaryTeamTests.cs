/*
 * Tests how each user's primary team is chosen and kept current. CreateAsync writes the teams file
 * before the container loads it, then creates active users in order, and the tests expect these to
 * get ids 1 to n. PrimaryTeamsAsync reads primary team ids ordered by user id, so array position
 * n-1 belongs to user n. The updater is run directly, through its scheduler, and through the
 * observer that reacts when a team is saved. The last test groups users by team.
 */
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Oblatix.ManicTime.Server.Tests;

public class PrimaryTeamTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    private static async Task<int?[]> PrimaryTeamsAsync(TestContainer c)
        => (await c.Get<IUserDatabase>().GetAllUsersAsync(None)).OrderBy(u => u.UserId).Select(u => u.PrimaryTeamId).ToArray();

    private static async Task<TestContainer> CreateAsync(int users, params Team[] teams)
    {
        var c = await TestContainer.CreateAsync(rows: new() { ["teams"] = teams });
        for (var i = 1; i <= users; i++)
        {
            await c.CreateActiveUserAsync($"user{i}@example.com");
        }

        return c;
    }

    /// <summary>
    /// Polls up to 100 times, 50 ms apart, which is about five seconds. It returns without failing,
    /// so the assertion that follows is what reports a timeout.
    /// </summary>
    private static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 100 && !await condition(); i++)
        {
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task Updater_SetsTheFirstTeamThatCanBePrimary()
    {
        // Team 1 has only laptop memberships, which the expected result treats as unable to be a
        // primary team.
        using var c = await CreateAsync(4,
            new Team(1, "Environment only", [new TeamMember(1, "laptop"), new TeamMember(4, "laptop")]),
            new Team(2, "Second", [new TeamMember(1), new TeamMember(2)]),
            new Team(3, "Third", [new TeamMember(2), new TeamMember(3)]));
        await c.Users.SetPrimaryTeamAsync(2, 3, None);
        await c.Users.SetPrimaryTeamAsync(3, 99, None);
        await c.Users.SetPrimaryTeamAsync(4, 1, None);

        await c.Get<PrimaryTeamUpdater>().UpdateAsync(None);

        // User 1 gets team 2, its first plain membership, and user 2 keeps team 3, which is still
        // valid. User 3's unknown team 99 becomes 3. User 4 loses team 1, its only membership
        // being a laptop one, and gets null.
        Assert.Equal([2, 3, 3, null], await PrimaryTeamsAsync(c));
    }

    [Fact]
    public async Task Scheduler_ReplacesThePendingRunAndStops()
    {
        using var c = await CreateAsync(1, new Team(1, "Team", [new TeamMember(1)]));
        var scheduler = c.Get<PrimaryTeamUpdaterScheduler>();
        // The hour-long run is replaced by the 10 ms one, so the update happens almost at once.
        scheduler.Schedule(TimeSpan.FromHours(1));
        scheduler.Schedule(TimeSpan.FromMilliseconds(10));
        await WaitForAsync(async () => (await PrimaryTeamsAsync(c))[0] == 1);
        Assert.Equal([1], await PrimaryTeamsAsync(c));

        // The with expression saves the new team under Id 1, so user 1 stays a member. The user's
        // primary team is then cleared, and any run would set it back to 1.
        await c.Get<TeamDatabase>().SaveAsync(new Team(2, "Other", [new TeamMember(1)]) with { Id = 1 }, None);
        await c.Users.SetPrimaryTeamAsync(1, null, None);
        scheduler.Schedule(TimeSpan.FromHours(1));
        // Stopping cancels the pending hour-long run and must complete within five seconds.
        Assert.True(scheduler.StopAsync().Wait(TimeSpan.FromSeconds(5)));
        // Scheduling after stop runs nothing, so 200 ms later the cleared team is still null.
        scheduler.Schedule(TimeSpan.FromMilliseconds(1));
        await Task.Delay(200);
        Assert.Equal([null], await PrimaryTeamsAsync(c));
    }

    [Fact]
    public async Task SavingATeam_ReschedulesTheUpdate()
    {
        using var c = await CreateAsync(1, new Team(1, "First", [new TeamMember(1)]), new Team(2, "Second", [new TeamMember(1)]));
        await c.Users.SetPrimaryTeamAsync(1, 1, None);
        var observer = c.Get<PrimaryTeamSavedObserver>();
        // Once started, saving a team triggers a rescheduled update.
        observer.Start();

        // User 1 leaves team 1, so the update moves them to team 2, the other team they belong to.
        await c.Get<TeamDatabase>().SaveAsync(new Team(1, "First", []), None);

        await WaitForAsync(async () => (await PrimaryTeamsAsync(c))[0] == 2);
        Assert.Equal([2], await PrimaryTeamsAsync(c));
        observer.Stop();
    }

    [Fact]
    public void GroupByPrimaryTeam_DropsRecordsWithoutAKnownTeam()
    {
        var team = new Team(1, "Team", []);
        var users = new[] { new ServerUser { UserId = 1, PrimaryTeamId = 1 }, new ServerUser { UserId = 2 }, new ServerUser { UserId = 3, PrimaryTeamId = 9 }, new ServerUser { UserId = 4, PrimaryTeamId = 1 } };

        // Users whose PrimaryTeamId is missing or not a key in the dictionary are dropped. User 2
        // has none and user 3 points at 9.
        var groups = users.GroupByPrimaryTeam(u => u, new Dictionary<int, Team> { [1] = team }).ToArray();

        Assert.Equal(team, Assert.Single(groups).Key);
        // Members keep their input order within a group.
        Assert.Equal([1, 4], groups[0].Select(u => u.UserId));
    }
}
