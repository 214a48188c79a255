using Npgsql;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveDatabase
{
    private readonly JsonTable<Leave> _table;

    public LeaveDatabase(NpgsqlDataSource dataSource)
    {
        _table = new JsonTable<Leave>(dataSource, "leaves");
    }

    public Task<Leave?> GetAsync(int id, CancellationToken cancellationToken) => _table.GetAsync(id, cancellationToken);

    public Task<Leave[]> GetAllAsync(CancellationToken cancellationToken) => _table.GetAllAsync(cancellationToken);

    /// <summary>
    /// Stores the leave with a new timestamp, so a later save that still holds the old one can be
    /// told apart as stale. Id 0 takes a new id.
    /// </summary>
    public Task<Leave> SaveAsync(Leave leave, CancellationToken cancellationToken)
        => _table.SaveAsync(leave.Id, id => leave with { Id = id, Timestamp = RandomSequence.New() }, cancellationToken);

    public Task DeleteAsync(int id, CancellationToken cancellationToken) => _table.DeleteAsync(id, cancellationToken);
}
