/*
 * Keeps leave types in the leave_types JSON table. Lookups by id return null when the type is
 * absent, saving with id 0 assigns a new id, and deletion is by id.
 */
using Npgsql;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveTypeDatabase
{
    private readonly JsonTable<LeaveType> _table;

    public LeaveTypeDatabase(NpgsqlDataSource dataSource)
    {
        _table = new JsonTable<LeaveType>(dataSource, "leave_types");
    }

    public Task<LeaveType?> GetAsync(int id, CancellationToken cancellationToken) => _table.GetAsync(id, cancellationToken);

    public Task<LeaveType[]> GetAllAsync(CancellationToken cancellationToken) => _table.GetAllAsync(cancellationToken);

    /// <summary>
    /// Id 0 takes a new id.
    /// </summary>
    public Task<LeaveType> SaveAsync(LeaveType leaveType, CancellationToken cancellationToken)
        => _table.SaveAsync(leaveType.Id, id => leaveType with { Id = id }, cancellationToken);

    public Task DeleteAsync(int id, CancellationToken cancellationToken) => _table.DeleteAsync(id, cancellationToken);

    /// <summary>
    /// The table holds one tenant's types only, so this removes every type in it.
    /// </summary>
    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        // Reads all types first, then deletes them one statement at a time. A failure part way
        // leaves the rest in place, and types added meanwhile are not removed.
        foreach (LeaveType leaveType in await _table.GetAllAsync(cancellationToken).ConfigureAwait(false))
        {
            await _table.DeleteAsync(leaveType.Id, cancellationToken).ConfigureAwait(false);
        }
    }
}
