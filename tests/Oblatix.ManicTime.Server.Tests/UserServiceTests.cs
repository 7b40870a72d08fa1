/*
 * Tests the user service's account jobs through the program's container: invite, unlock and lock,
 * password reset, email change, get-or-create from external user sources, deactivation and
 * deletion, cleanup of a user's data, duplicate-name repair, and the allowed-operation and
 * visibility rules. Each test builds its own container, optionally seeded with rows per store. It
 * creates users through helpers, calls c.Users, and checks the result by reading back through
 * IUserDatabase and the other stores. Users made by the helpers get ids 1, 2, 3 and so on in
 * creation order, and the seeded rows and literal ids rely on that.
 */
using Oblatix.ManicTime.Server.Database.Users;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Oblatix.ManicTime.Server.Tests;

/// <summary>
/// The user service's jobs, through the program's own container.
/// </summary>
public class UserServiceTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// A user source that is not an email account, used to exercise get-or-create. DetailCalls is
    /// bumped with Interlocked because two lookups run at once, and the delay widens the window in
    /// which both could ask for details.
    /// </summary>
    private sealed record OtherUserSource(string UserType, string UserKey, string Username) : IUserSource
    {
        public int DetailCalls;

        public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref DetailCalls);
            await Task.Delay(50, cancellationToken);
            return new UserDetails("Other " + Username, Username + "@example.com");
        }
    }

    /// <summary>
    /// Every seeded timeline uses the same tag schema, and only the owner id and key vary.
    /// </summary>
    private static Timeline TimelineOf(int ownerId, string key) => new(key, ownerId, "ManicTime/Tags", []);

    /// <summary>
    /// Includes users marked as deleted so soft-deleted rows can still be read; Single throws if
    /// the id matches no row.
    /// </summary>
    private static async Task<ServerUser> ReadAsync(TestContainer c, int userId)
        => (await c.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(userId) with { IncludeMarkedAsDeleted = true }, None)).Single();

    [Fact]
    public async Task InviteUnlockAndLock()
    {
        using var c = await TestContainer.CreateAsync();
        // A user key that is not an email is rejected before anything is stored.
        await Assert.ThrowsAsync<ArgumentException>(() => c.Users.CreateUserAsync(new ManicTimeUser("not-an-email", LockSecret: "lock"), None));
        var invited = await c.InviteAsync("ann@example.com", "invite-secret");
        // The invite stores the lock secret hashed, never as given.
        Assert.Equal(SecretHasher.Hash("invite-secret"), invited.LockSecret);
        Assert.Equal("ann@example.com", invited.UserKey);

        // The user key differs from the invited one only in case and still finds the invited user.
        var unlock = new ManicTimeUser("Ann@example.com", Password: "Password-1", Token: "t", CookieSecret: "c", LockSecret: "wrong");
        // A wrong lock secret yields null rather than an exception.
        Assert.Null(await c.Users.UnlockUserAsync(unlock, None));
        var unlocked = await c.Users.UnlockUserAsync(unlock with { LockSecret = "invite-secret" }, None);
        // Unlocking clears the lock secret and stores the password as a hash that verifies against
        // the plain text.
        Assert.Null(unlocked.LockSecret);
        Assert.True(c.Get<PasswordHasher>().VerifyPassword(unlocked.Password!, "Password-1"));

        // Locking needs a lock secret, so a user without one throws; an unknown user returns null.
        await Assert.ThrowsAsync<ArgumentException>(() => c.Users.LockUserAsync(new ManicTimeUser("ann@example.com"), None));
        Assert.Null(await c.Users.LockUserAsync(new ManicTimeUser("nobody@example.com", LockSecret: "x"), None));
        var locked = await c.Users.LockUserAsync(new ManicTimeUser("ann@example.com", LockSecret: "relock"), None);
        Assert.Equal(SecretHasher.Hash("relock"), locked!.LockSecret);
    }

    [Fact]
    public async Task ForgetAndResetPassword()
    {
        using var c = await TestContainer.CreateAsync();
        var user = await c.CreateActiveUserAsync("ann@example.com");
        // Forgetting a password without a reset secret throws.
        await Assert.ThrowsAsync<ArgumentException>(() => c.Users.ForgetPasswordAsync(new ManicTimeUser("ann@example.com") { PasswordResetDate = DateTime.Now }, None));
        var forgotten = await c.Users.ForgetPasswordAsync(new ManicTimeUser("ann@example.com", PasswordResetSecret: "reset") { PasswordResetDate = DateTime.Now }, None);
        Assert.Equal(SecretHasher.Hash("reset"), forgotten!.PasswordResetSecret);

        var reset = new ManicTimeUser("ann@example.com", Password: "New-1", Token: "t2", CookieSecret: "c2", PasswordResetSecret: "wrong");
        // A wrong reset secret returns null and leaves the reset pending, so the right secret
        // still works on the next call.
        Assert.Null(await c.Users.ResetPasswordAsync(reset, None));
        var done = await c.Users.ResetPasswordAsync(reset with { PasswordResetSecret = "reset" }, None);
        // A successful reset clears the stored reset secret.
        Assert.Null(done!.PasswordResetSecret);
        Assert.True(c.Get<PasswordHasher>().VerifyPassword(done.Password!, "New-1"));

        // The hard reset needs no reset secret and keeps the same user id.
        var hard = await c.Users.ResetPasswordHardAsync(new ManicTimeUser("ann@example.com", Password: "Hard-1", Token: "t3", CookieSecret: "c3"), None);
        Assert.True(c.Get<PasswordHasher>().VerifyPassword(hard!.Password!, "Hard-1"));
        Assert.Equal(user.UserId, hard.UserId);
    }

    [Fact]
    public async Task ChangeEmail_MailError_PrimaryTeam()
    {
        using var c = await TestContainer.CreateAsync();
        var active = await c.CreateActiveUserAsync("ann@example.com");
        var invited = await c.InviteAsync("bob@example.com");

        // The new address keeps the casing it was given.
        await c.Users.ChangeUserEmailAsync(active.UserId, "Ann.Lee@Example.org", None);
        var changed = await ReadAsync(c, active.UserId);
        Assert.Equal("Ann.Lee@Example.org", changed.Username);
        // Changing the email issues a new token.
        Assert.NotEqual(active.Token, changed.Token);
        // Lookup by the new address ignores case.
        Assert.Equal(active.UserId, (await c.Users.GetAsync(new ManicTimeUser("ann.lee@EXAMPLE.org"), None))!.UserId);
        await Assert.ThrowsAsync<NotFoundException>(() => c.Users.ChangeUserEmailAsync(99, "x@example.com", None));

        // Setting a mail error fails with InvalidOperationException for an active user and with
        // ArgumentException for an unknown id, and succeeds for an invited user.
        await Assert.ThrowsAsync<InvalidOperationException>(() => c.Users.SetMailErrorAsync(active.UserId, "bounced", None));
        await Assert.ThrowsAsync<ArgumentException>(() => c.Users.SetMailErrorAsync(99, "bounced", None));
        await c.Users.SetMailErrorAsync(invited.UserId, "bounced", None);
        Assert.Equal("bounced", (await ReadAsync(c, invited.UserId)).MailError);

        Assert.Equal(7, (await c.Users.SetPrimaryTeamAsync(active.UserId, 7, None)).PrimaryTeamId);
        // An unknown user id gives null instead of throwing.
        Assert.Null(await c.Users.SetPrimaryTeamAsync(99, 7, None));
    }

    [Fact]
    public async Task GetOrCreateUser_CreatesOnceAndArchivesOverTheSeatLimit()
    {
        // trial: false means no licence, which the later seat-limit check relies on.
        using var c = await TestContainer.CreateAsync(trial: false);
        // An email-style source with no stored user is not created on the fly and throws
        // UserNotFoundException.
        await Assert.ThrowsAsync<UserNotFoundException>(() => c.Users.GetOrCreateUserAsync(new ManicTimeUser("ann@example.com"), None));

        var source = new OtherUserSource("Windows", "S-1-5-21-1", "DOMAIN\\ann");
        // Two concurrent calls for the same source fetch details once and resolve to one user; one
        // call reports it as new and the other as existing.
        var results = await Task.WhenAll(c.Users.GetOrCreateUserAsync(source, None), c.Users.GetOrCreateUserAsync(source, None));
        Assert.Equal(1, source.DetailCalls);
        Assert.Equal(results[0].ServerUser.UserId, results[1].ServerUser.UserId);
        Assert.Equal([false, true], results.Select(r => r.Existing).Order());
        // The display name comes from the source's user details.
        Assert.Equal("Other DOMAIN\\ann", results[0].ServerUser.DisplayName);
        Assert.False(results[0].ServerUser.Archived);

        // Without a licence the limit is one user.
        var second = await c.Users.GetOrCreateUsersAsync([source, new OtherUserSource("Windows", "S-1-5-21-2", "DOMAIN\\bob")], None);
        // The already-stored source stays active, while the new one is stored archived because the
        // single seat is taken.
        Assert.Equal([false, true], second.Select(u => u.Archived));
    }

    [Fact]
    public async Task DeactivateAndDelete()
    {
        // Each seeded timeline is owned by one of the four users created next, ids 1 to 4 in
        // order.
        using var c = await TestContainer.CreateAsync(rows: new() { ["timelines"] = new[] { TimelineOf(1, "a"), TimelineOf(2, "b"), TimelineOf(3, "c"), TimelineOf(4, "d") } });
        var users = new List<ServerUser>();
        foreach (var name in new[] { "a", "b", "c", "d" })
        {
            users.Add(await c.CreateActiveUserAsync(name + "@example.com"));
        }

        var repository = c.Get<IUserRepository>();
        // Gives user 1's timeline a Monday with custom hours, so the deactivation below can be
        // seen to clear them.
        var workTime = new WorkTimeSettings([new WorkTimeTimelineSettings("a", [new WorkDayConfiguration(new GlobalWorkDay(DayOfWeek.Monday, 8), 6)])]);
        await repository.UpdateWorkTimeSettingsAsync(users[0].UserId, workTime, None);

        var deactivated = await c.Users.DeactivateAsync(users[0], None);
        // DeactivateAsync renames the user to "Inactive user (<key>)" and clears custom work-time
        // hours.
        Assert.Equal("Inactive user (a@example.com)", deactivated.DisplayName);
        Assert.Null((await repository.GetWorkTimeSettingsAsync(users[0].UserId, None)).Timelines[0].WorkDays[0].CustomHours);
        Assert.True((await c.Users.DeactivateUserAsync(users[1], None)).Deactivated);
        // DeactivateUserAsync returns null when no user has the given key.
        Assert.Null(await c.Users.DeactivateUserAsync(users[1] with { UserKey = "nobody" }, None));

        // Delete only marks the row as deleted, while DeleteAsync removes the row even for an
        // admin.
        await c.Users.Delete(users[2].UserId, None);
        Assert.True((await ReadAsync(c, users[2].UserId)).Deleted);
        await c.Get<ServerRoleDatabase>().SetUserServerRolesAsync(users[3].UserId, [ServerRoleEnum.Admin], None);
        await c.Users.DeleteAsync(users[3].UserId, None);
        Assert.Empty(await c.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(users[3].UserId) with { IncludeMarkedAsDeleted = true }, None));
        // Only user 2's timeline is left, so DeactivateAsync, Delete and DeleteAsync each removed
        // the owner's timelines and DeactivateUserAsync did not.
        Assert.Equal(["b"], (await c.Get<ITimelineService>().GetTimelinesAsync(None)).Select(t => t.TimelineKey));

        // The id of a removed user is not given again, not even after a restart.
        var invited = await c.InviteAsync("e@example.com");
        // Id 5 is issued although user 4's row is gone, so ids are never reused; the new user also
        // inherits none of the removed admin's roles.
        Assert.Equal(5, invited.UserId);
        Assert.Empty(c.Get<ServerRoleDatabase>().GetUserServerRoles(invited.UserId));
        await c.Users.DeleteAsync(invited.UserId, None);
        // A second container over the same data directory continues at 6 after id 5 was deleted,
        // so the id counter is persisted.
        using var restarted = await TestContainer.CreateAsync(dataDir: c.DataDir);
        Assert.Equal(6, (await restarted.InviteAsync("f@example.com")).UserId);
    }

    [Fact]
    public async Task RemoveAllUserReferences_ClearsEverythingOfTheUser()
    {
        // Every store is seeded with one row for user 1 and one for user 2, so the test can check
        // that only user 1's rows go.
        using var c = await TestContainer.CreateAsync(rows: new()
        {
            ["timelines"] = new[] { TimelineOf(1, "mine"), TimelineOf(2, "other") },
            ["leaveRequests"] = new[] { new LeaveRequest(1, 1, 1, default, default), new LeaveRequest(2, 2, 1, default, default) },
            ["notifications"] = new[] { new Notification(1, 1, "hi"), new Notification(2, 2, "hi") },
            ["annualLeaves"] = new[] { new AnnualLeave(1, 1, 2026, 20), new AnnualLeave(2, 2, 2026, 20) },
            ["assignments"] = new[] { new Assignment(1, "app", "work"), new Assignment(2, "app", "work") },
            ["teams"] = new[] { new Team(1, "Team", [new TeamMember(1), new TeamMember(2)]) },
        });
        var user = await c.CreateActiveUserAsync("ann@example.com");
        await c.CreateActiveUserAsync("bob@example.com");
        await c.Get<ServerRoleDatabase>().SetUserServerRolesAsync(1, [ServerRoleEnum.Admin], None);
        // Custom work time lives in global settings, while the dashboard value is a per-user
        // setting scope.
        await c.SetAsync("workTime.customWorkTime", new[] { new CustomWorkTime { UserId = 1 }, new CustomWorkTime { UserId = 2 } });
        using (var updater = await c.Get<GlobalAppSettings>().GetUpdaterAsync(SettingsScopes.User(1)))
        {
            updater.Set("dashboard", "x");
            await updater.CommitAsync(None);
        }

        // Creates a screenshot folder for user 1 that the cleanup must remove.
        var screenshots = Directory.CreateDirectory(Path.Combine(c.DataDir, "screenshots", "1")).FullName;

        // Custom work time is removed by its own call before RemoveAllUserReferences.
        await c.Users.RemoveCustomWorkTime(1, None);
        await c.Users.RemoveAllUserReferences(user, None);

        Assert.Equal(["other"], (await c.Get<ITimelineService>().GetTimelinesAsync(None)).Select(t => t.TimelineKey));
        Assert.Empty(c.Get<ServerRoleDatabase>().GetUserServerRoles(1));
        Assert.Equal([2], (await c.Get<AnnualLeaveDatabase>().GetAllAsync(None)).Select(a => a.UserId));
        Assert.Equal([2], (await c.Get<TeamDatabase>().GetAllAsync(None)).Single().Members.Select(m => m.UserId));
        using (var updater = await c.Get<GlobalAppSettings>().GetUpdaterAsync(SettingsScopes.User(1)))
        {
            Assert.Empty(updater.GetAllRootKeys());
        }

        using (var updater = await c.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(None))
        {
            Assert.Equal([2], updater.GetWorkTimeCustomWorkTime().Select(w => w.UserId));
        }

        Assert.False(Directory.Exists(screenshots));
        // These stores are checked through their raw JSON files in the data directory.
        Assert.DoesNotContain("\"UserId\": 1", File.ReadAllText(Path.Combine(c.DataDir, "db", "leaveRequests.json")));
        Assert.DoesNotContain("\"UserId\": 1", File.ReadAllText(Path.Combine(c.DataDir, "db", "notifications.json")));
        Assert.DoesNotContain("\"UserId\": 1", File.ReadAllText(Path.Combine(c.DataDir, "db", "assignments.json")));
        // The user row itself is removed, including from the soft-deleted view.
        Assert.Equal([2], (await c.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, None)).Select(u => u.UserId));
    }

    [Fact]
    public async Task RemoveAllDeletedUserReferences_OnlyForDeletedUsers()
    {
        using var c = await TestContainer.CreateAsync(rows: new() { ["timelines"] = new[] { TimelineOf(1, "deleted"), TimelineOf(2, "kept") } });
        var deleted = await c.CreateActiveUserAsync("ann@example.com");
        await c.CreateActiveUserAsync("bob@example.com");
        // Marks the first user deleted through the database directly, without using the service.
        await c.Get<IUserDatabase>().SaveAsync(deleted.Delete(), None);

        // Takes no user or token and sweeps every user marked as deleted, so the active second
        // user's timeline stays.
        await c.Users.RemoveAllDeletedUserReferencesAsync();

        Assert.Equal(["kept"], (await c.Get<ITimelineService>().GetTimelinesAsync(None)).Select(t => t.TimelineKey));
    }

    [Fact]
    public async Task RemoveTimelines_MatchesTheExactOwnerKey()
    {
        // Owner ids 7 and 70 share a prefix; removing 7 must not touch 70's timeline.
        using var c = await TestContainer.CreateAsync(rows: new() { ["timelines"] = new[] { TimelineOf(7, "seven"), TimelineOf(70, "seventy") } });
        await c.Users.RemoveTimelines(7, None);
        Assert.Equal(["seventy"], (await c.Get<ITimelineService>().GetTimelinesAsync(None)).Select(t => t.TimelineKey));
    }

    [Fact]
    public async Task RemoveAllExpiredPasswordResets_OnlyOlderThanADay()
    {
        using var c = await TestContainer.CreateAsync();
        var database = c.Get<IUserDatabase>();
        // One reset request is two days old and the other one hour old.
        var old = await database.SaveAsync((await c.CreateActiveUserAsync("ann@example.com")).ForgetPassword("s", DateTime.Now.AddDays(-2)), None);
        var recent = await database.SaveAsync((await c.CreateActiveUserAsync("bob@example.com")).ForgetPassword("s", DateTime.Now.AddHours(-1)), None);

        await c.Users.RemoveAllExpiredPasswordResetsAsync();

        Assert.Null((await ReadAsync(c, old.UserId)).PasswordResetSecret);
        // The one-hour-old reset keeps its secret.
        Assert.Equal("s", (await ReadAsync(c, recent.UserId)).PasswordResetSecret);
    }

    [Fact]
    public async Task RenameDuplicateUsernames()
    {
        using var c = await TestContainer.CreateAsync();
        var database = c.Get<IUserDatabase>();
        // The two usernames differ only by case.
        var ann = await database.SaveAsync(ServerUser.CreateNew("ManicTime", "ann", "ann", "Ann", null), None);
        var other = await database.SaveAsync(ServerUser.CreateNew("ManicTime", "ann2", "Ann", "Ann", null), None);

        await c.Users.RenameDuplicateUsernames(None);

        Assert.Equal("ann", (await ReadAsync(c, ann.UserId)).Username);
        // The later user gets "_old" appended, and the first keeps its name.
        Assert.Equal("Ann_old", (await ReadAsync(c, other.UserId)).Username);
    }

    [Fact]
    public async Task RenameDuplicateUsernamesAsync_RenamesSharedDisplayNamesOfWindowsUsers()
    {
        using var c = await TestContainer.CreateAsync();
        var database = c.Get<IUserDatabase>();
        // Two Windows users share a display name, and a third has a unique one.
        var first = await database.SaveAsync(ServerUser.CreateNew("Windows", "S-1", "DOMAIN\\jsmith", "John Smith", null), None);
        var second = await database.SaveAsync(ServerUser.CreateNew("Windows", "S-2", "DOMAIN\\john.smith", "John Smith", null), None);
        var third = await database.SaveAsync(ServerUser.CreateNew("Windows", "S-3", "DOMAIN\\ann", "Ann", null), None);

        await c.Users.RenameDuplicateUsernamesAsync(None);

        // The shared display names become the account part after the backslash, and the unique
        // name is left as it was.
        Assert.Equal(["jsmith", "john.smith", "Ann"], new[] { first, second, third }.Select(u => ReadAsync(c, u.UserId).Result.DisplayName));
    }

    [Fact]
    public async Task AllowedOperations_FollowTheRules()
    {
        using var c = await TestContainer.CreateAsync();
        var self = await c.CreateActiveUserAsync("admin@example.com");
        var other = await c.CreateActiveUserAsync("ann@example.com");
        // These three users are never saved; the ids are set by hand so they have their own
        // entries in the result map.
        var windows = ServerUser.CreateNew("Windows", "S-1", "DOMAIN\\bob", "Bob", null) with { UserId = 10 };
        var archived = other.Archive() with { UserId = 11 };
        var deleted = other.Delete() with { UserId = 12 };

        var operations = await c.Users.GetUsersAllowedOperationsAsync([self, other, windows, archived, deleted], self.UserId, None);

        // Acting on itself, the user may not delete, deactivate or lock but may still reset its
        // own password.
        Assert.DoesNotContain(ServerUserOperation.Delete, operations[self.UserId]);
        Assert.DoesNotContain(ServerUserOperation.Deactivate, operations[self.UserId]);
        Assert.DoesNotContain(ServerUserOperation.Lock, operations[self.UserId]);
        Assert.Contains(ServerUserOperation.ResetPassword, operations[self.UserId]);
        Assert.Contains(ServerUserOperation.Lock, operations[other.UserId]);
        // Unarchive is offered only for archived users, and a deleted user gets no operations at
        // all.
        Assert.DoesNotContain(ServerUserOperation.Unarchive, operations[other.UserId]);
        // A Windows user has no ChangeEmail operation but can be deleted.
        Assert.DoesNotContain(ServerUserOperation.ChangeEmail, operations[windows.UserId]);
        Assert.Contains(ServerUserOperation.Delete, operations[windows.UserId]);
        Assert.Contains(ServerUserOperation.Unarchive, operations[archived.UserId]);
        Assert.Empty(operations[deleted.UserId]);

        Assert.True(await c.Users.CheckAllowedOperationsAsync(other, self.UserId, ServerUserOperation.Lock));
        Assert.Contains(ServerUserOperation.SetPrimaryTeam, await c.Users.GetAllowedOperationsAsync(other, self.UserId));
        Assert.Empty((await c.Users.GetAllowedOperationsAsync([other], self.UserId))[other.UserId]);

        // Under Windows authentication, password reset is no longer allowed while deactivation
        // still is.
        await c.SetAsync("authenticationType", "Windows");
        Assert.False(await c.Users.IsOperationAllowedAsync(other, self.UserId, ServerUserOperation.ResetPassword, None));
        Assert.True(await c.Users.IsOperationAllowedAsync(other, self.UserId, ServerUserOperation.Deactivate, None));
    }

    [Fact]
    public async Task AllowedOperations_NoUnarchiveAtTheSeatLimit()
    {
        // Without a licence the single seat is already taken by the active user, so unarchiving
        // another is refused.
        using var c = await TestContainer.CreateAsync(trial: false);
        var self = await c.CreateActiveUserAsync("admin@example.com");
        var archived = self.Archive() with { UserId = 2 };
        Assert.False(await c.Users.IsOperationAllowedAsync(archived, self.UserId, ServerUserOperation.Unarchive, None));
    }

    [Fact]
    public async Task VisibleUsers_AdminMultitenancyAndTeamManager()
    {
        // User 2 manages team 1, user 3 is a plain member, and users 1 and 4 are in no team.
        using var c = await TestContainer.CreateAsync(rows: new() { ["teams"] = new[] { new Team(1, "T", [new TeamMember(2, IsManager: true), new TeamMember(3)]) } });
        var users = new List<ServerUser>();
        foreach (var name in new[] { "a", "b", "c", "d" })
        {
            users.Add(await c.CreateActiveUserAsync(name + "@example.com"));
        }

        var checker = c.Get<VisibleUsersChecker>();
        var scopes = c.Get<IUserContextScopeFactory>();
        async Task<int[]> VisibleAsync(ServerUser user, bool admin)
        {
            using var _ = scopes.Create(new UserContext(user, new AuthorizationToken(admin), []));
            return (await checker.GetAllUsersVisibleToCurrentUserAsync()).Select(u => u.UserId).ToArray();
        }

        // The admin sees every user, in ascending id order.
        Assert.Equal(new[] { 1, 2, 3, 4 }, await VisibleAsync(users[0], true));
        // The non-admin manager sees the team, including itself, while a user outside any team
        // sees only itself.
        Assert.Equal(new[] { 2, 3 }, await VisibleAsync(users[1], false));
        Assert.Equal(new[] { 4 }, await VisibleAsync(users[3], false));

        // With multitenancy enabled, even the admin sees only itself.
        await c.SetAsync("multitenancy.enabled", true);
        Assert.Equal(new[] { 1 }, await VisibleAsync(users[0], true));
    }
}
