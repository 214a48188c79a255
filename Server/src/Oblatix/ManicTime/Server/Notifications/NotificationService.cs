/*
 * Stores notifications in the notifications JSON table, always under a new id and with a UTC
 * creation time. A user's notifications are found by loading the whole table and filtering by
 * recipient.
 */
using Npgsql;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// Stores notifications, one record per recipient.
/// </summary>
public class NotificationService
{
    private readonly JsonTable<Notification> _table;

    public NotificationService(NpgsqlDataSource dataSource)
    {
        _table = new JsonTable<Notification>(dataSource, "notifications");
    }

    public Task<Notification> AddAsync(int userId, string type, int leaveId, string? approverNotes, CancellationToken cancellationToken)
        => _table.SaveAsync(0, id => new Notification(id, userId, type, leaveId, approverNotes, DateTime.UtcNow), cancellationToken);

    public async Task<Notification[]> GetAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        Notification[] notifications = await _table.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Kept in the table's id order.
        return notifications.Where(a => a.UserId == userId).ToArray();
    }

    public async Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        // Reads the user's notifications first, then deletes them one by one; with none, nothing
        // runs.
        foreach (Notification notification in await GetAllForUserAsync(userId, cancellationToken).ConfigureAwait(false))
        {
            await _table.DeleteAsync(notification.Id, cancellationToken).ConfigureAwait(false);
        }
    }
}
