using System.Reactive.Subjects;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Teams;

public record Team(int Id, string Name, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
}

/// <summary>
/// A membership with an EnvironmentId holds only for that environment.
/// </summary>
public record TeamMember(int UserId, string? EnvironmentId = null, bool IsManager = false);

public record TeamSaved(Team Team);

/// <summary>
/// The teams; every save is published to the subscribers.
/// </summary>
public class TeamDatabase(IGlobalAppSettingsSnapshot snapshot) : IObservable<TeamSaved>
{
    private readonly JsonFileTable<Team> _teams = new(snapshot, "teams");
    private readonly Subject<TeamSaved> _saved = new();

    public Task<IEnumerable<Team>> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult<IEnumerable<Team>>(_teams.Read());

    /// <summary>
    /// A team with Id 0 is added under a new id.
    /// </summary>
    public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        var saved = _teams.Change(rows =>
        {
            var stored = team.Id == 0 ? team with { Id = rows.Select(r => r.Id).DefaultIfEmpty().Max() + 1 } : team;
            rows.RemoveAll(r => r.Id == stored.Id);
            rows.Add(stored);
            return stored;
        });
        _saved.OnNext(new TeamSaved(saved));
        return Task.FromResult(saved);
    }

    public IDisposable Subscribe(IObserver<TeamSaved> observer) => _saved.Subscribe(observer);
}
