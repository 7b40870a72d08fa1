/*
 * Keeps annual leave allowances, the days each user has for a year, in a table of the settings
 * snapshot, with listing and removal by id.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public record AnnualLeave(int Id, int UserId, int Year, double Days);

public class AnnualLeaveDatabase(IGlobalAppSettingsSnapshot snapshot)
{
    private readonly JsonFileTable<AnnualLeave> _annualLeaves = new(snapshot, "annualLeaves");

    public Task<IEnumerable<AnnualLeave>> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult<IEnumerable<AnnualLeave>>(_annualLeaves.Read());

    /// <summary>
    /// Every row with the id is removed; an unknown id removes nothing.
    /// </summary>
    public Task DeleteAsync(int id, CancellationToken cancellationToken) => _annualLeaves.RemoveAllAsync(a => a.Id == id);
}
