/*
 * Keeps users, their work time settings and the last given user id in three tables of the settings
 * snapshot. Reads filter a table's rows; writes go through Change, which hands the lambda the rows
 * and returns what the lambda returns. SaveAsync takes a new id from NextUserId inside the users
 * change, and ChangeAsync applies an edit to one user found by id, throwing NotFoundException when
 * it is absent. Timeline deletion goes to the timeline service, and team names are resolved
 * through the team database.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Database.Users;

public interface IUserRepository
{
    /// <summary>
    /// Copies the user name, display name and e-mail that the given user carries onto the stored
    /// user.
    /// </summary>
    Task<ServerUser> UpdateUserAsync(int userId, ManicTimeUser user, CancellationToken cancellationToken);
    Task<WorkTimeSettings> GetWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken);
    Task UpdateWorkTimeSettingsAsync(int userId, WorkTimeSettings workTimeSettings, CancellationToken cancellationToken);
    Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken);
}

/// <summary>
/// A user's work time: per timeline, the work days, each with the global day it follows and
/// the user's own hours, if any.
/// </summary>
public record WorkTimeSettings(WorkTimeTimelineSettings[] Timelines);

public record WorkTimeTimelineSettings(string TimelineKey, WorkDayConfiguration[] WorkDays);

public record WorkDayConfiguration(GlobalWorkDay GlobalWorkDay, double? CustomHours = null);

public record GlobalWorkDay(DayOfWeek Day, double Hours)
{
    /// <summary>
    /// The day carries no custom hours of its own.
    /// </summary>
    public WorkDayConfiguration ToWorkDayConfiguration() => new(this);
}

public record UserWorkTimeSettings(int UserId, WorkTimeSettings Settings);

/// <summary>
/// The user store, under the names IUserDatabase and IUserRepository.
/// </summary>
public class UserDatabase(IGlobalAppSettingsSnapshot snapshot, ITimelineService timelineService, TeamDatabase teamDatabase)
    : IUserDatabase, IUserRepository
{
    private readonly JsonFileTable<ServerUser> _users = new(snapshot, "users");
    private readonly JsonFileTable<UserWorkTimeSettings> _workTimes = new(snapshot, "workTimeSettings");

    // The highest id ever given, so that the id of a removed user is not given again.
    private readonly JsonFileTable<int> _lastUserId = new(snapshot, "lastUserId");

    /// <summary>
    /// The query is applied in memory to every row; nothing matching gives an empty array.
    /// </summary>
    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
        => Task.FromResult(_users.Read().Where(query.Matches).ToArray());

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, int[] userIds)
        => GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    /// <summary>
    /// UserId 0 marks a new user, which gets the next id and is appended; any other id replaces the
    /// row with that id, or is appended with that id kept when no row has it.
    /// </summary>
    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
        => Task.FromResult(_users.Change(rows =>
        {
            var saved = user.UserId == 0 ? user with { UserId = NextUserId(rows) } : user;
            var index = rows.FindIndex(r => r.UserId == saved.UserId);
            if (index < 0)
            {
                rows.Add(saved);
            }
            else
            {
                rows[index] = saved;
            }

            return saved;
        }));

    public Task DeleteAsync(int userId, CancellationToken cancellationToken) => _users.RemoveAllAsync(u => u.UserId == userId);

    public async Task UpdateUserDetailsFromActiveDirectoryAsync(int userId, string? displayName, string? email, string? primaryTeam, string userKey, CancellationToken cancellationToken)
    {
        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Only the display name and the primary team fall back to the stored values; the user key
        // and e-mail are passed as given. A team name that matches no team keeps the current
        // primary team.
        await ChangeAsync(userId, u => u.Update(u.Username, displayName ?? u.DisplayName, userKey, email)
            .SetPrimaryTeamId(teams.FirstOrDefault(t => t.Name == primaryTeam)?.Id ?? u.PrimaryTeamId)).ConfigureAwait(false);
    }

    public Task<WindowsUserNameDisplayName[]> GetAllWindowsUserNamesDisplayNamesAsync(CancellationToken cancellationToken)
        => Task.FromResult(_users.Read().Where(u => !u.Deleted && u.UserType == "Windows")
            .Select(u => new WindowsUserNameDisplayName(u.UserId, u.Username, u.DisplayName)).ToArray());

    /// <summary>
    /// The name changes only when no previous name is given or the stored name still equals it;
    /// otherwise the user is returned unchanged. An unknown id still throws NotFoundException.
    /// </summary>
    public Task TryUpdatingDisplayName(string displayName, string? previousDisplayName, int userId, CancellationToken cancellationToken)
        => ChangeAsync(userId, u => previousDisplayName == null || u.DisplayName == previousDisplayName ? u with { DisplayName = displayName } : u);

    /// <summary>
    /// A null user name or display name keeps the stored one; the stored user key is kept and the
    /// e-mail is passed as given.
    /// </summary>
    public Task<ServerUser> UpdateUserAsync(int userId, ManicTimeUser user, CancellationToken cancellationToken)
        => ChangeAsync(userId, u => u.Update(user.Username ?? u.Username, user.DisplayName ?? u.DisplayName, u.UserKey, user.Email));

    /// <summary>
    /// A user with no stored row gets settings with no timelines.
    /// </summary>
    public Task<WorkTimeSettings> GetWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        => Task.FromResult(_workTimes.Read().FirstOrDefault(w => w.UserId == userId)?.Settings ?? new WorkTimeSettings([]));

    public Task UpdateWorkTimeSettingsAsync(int userId, WorkTimeSettings workTimeSettings, CancellationToken cancellationToken)
    {
        _workTimes.Change(rows =>
        {
            // Every earlier row of the user is removed first, so the user has exactly one row
            // afterwards.
            rows.RemoveAll(w => w.UserId == userId);
            rows.Add(new UserWorkTimeSettings(userId, workTimeSettings));
            return rows.Count;
        });
        return Task.CompletedTask;
    }

    public Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken) => timelineService.DeleteByUserAsync(userId, cancellationToken);

    private int NextUserId(List<ServerUser> rows)
        => _lastUserId.Change(ids =>
        {
            // Example: lastUserId holds 7 and the rows hold ids 3 and 5, so the new id is 8 and it
            // replaces 7. When both are empty, DefaultIfEmpty gives 0 and the first id is 1.
            // Including the rows keeps the id above every existing user even when lastUserId is
            // empty.
            var id = ids.Concat(rows.Select(r => r.UserId)).DefaultIfEmpty().Max() + 1;
            ids.Clear();
            ids.Add(id);
            return id;
        });

    private Task<ServerUser> ChangeAsync(int userId, Func<ServerUser, ServerUser> change)
        => Task.FromResult(_users.Change(rows =>
        {
            var index = rows.FindIndex(r => r.UserId == userId);
            if (index < 0)
            {
                throw new NotFoundException($"User with id {userId} could not be found.");
            }

            // The assignment stores the changed user in place, and its value is returned.
            return rows[index] = change(rows[index]);
        }));
}
