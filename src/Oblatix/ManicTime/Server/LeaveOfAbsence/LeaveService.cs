/*
 * Holds leave requests and leave types in two tables of the settings snapshot, with bulk removal
 * of either all requests of one user or every leave type.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public record LeaveRequest(int Id, int UserId, int LeaveTypeId, DateOnly From, DateOnly To);

public record LeaveType(int Id, string Name);

public class LeaveService(IGlobalAppSettingsSnapshot snapshot)
{
    private readonly JsonFileTable<LeaveRequest> _requests = new(snapshot, "leaveRequests");

    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) => _requests.RemoveAllAsync(r => r.UserId == userId);
}

public class LeaveTypeDatabase(IGlobalAppSettingsSnapshot snapshot)
{
    private readonly JsonFileTable<LeaveType> _types = new(snapshot, "leaveTypes");

    /// <summary>
    /// The predicate matches every row, so the whole leave type table is emptied.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => _types.RemoveAllAsync(_ => true);
}
