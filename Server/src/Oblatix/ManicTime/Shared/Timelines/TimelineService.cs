/*
 * Manages timeline records through a JSON-backed table. Every lookup loads all timelines and
 * filters them in memory. Creation checks for duplicates and inserts while holding a lock.
 * Deletion removes the timeline's rows in the activities table before removing the timeline
 * itself.
 */
using Npgsql;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Timelines
{
    /// <summary>
    /// Timelines stored in the timelines table; their activity is in the activities table under
    /// the timeline key.
    /// </summary>
    public class TimelineService : ITimelineService
    {
        private readonly NpgsqlDataSource _dataSource;
        private readonly JsonTable<Timeline> _timelines;
        /// <summary>
        /// Serializes CreateTimelineAsync calls on this instance, so the duplicate check and the
        /// save cannot interleave between two of them.
        /// </summary>
        private readonly SemaphoreSlim _createLock = new(1, 1);

        public TimelineService(NpgsqlDataSource dataSource)
        {
            _dataSource = dataSource;
            _timelines = new JsonTable<Timeline>(dataSource, "timelines");
        }

        public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => _timelines.GetAllAsync(cancellationToken);

        public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var timelines = await _timelines.GetAllAsync(cancellationToken).ConfigureAwait(false);
            return timelines.FirstOrDefault(a => a.TimelineKey == timelineKey);
        }

        public async Task<Timeline?> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey, CancellationToken cancellationToken)
        {
            var timelines = await _timelines.GetAllAsync(cancellationToken).ConfigureAwait(false);
            return timelines.FirstOrDefault(a => a.SingleInstanceKey == singleInstanceKey);
        }

        /// <summary>
        /// Refuses a timeline key or single-instance key that is already stored.
        /// </summary>
        public async Task<Timeline> CreateTimelineAsync(CreateTimeline create, CancellationToken cancellationToken)
        {
            await _createLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var timelines = await _timelines.GetAllAsync(cancellationToken).ConfigureAwait(false);
                // The single-instance key takes part only when the request has one, so any number
                // of timelines can go without it.
                if (timelines.Any(a => a.TimelineKey == create.TimelineKey
                                       || (create.SingleInstanceKey != null && a.SingleInstanceKey == create.SingleInstanceKey)))
                    throw new ConcurrencyException($"Timeline '{create.TimelineKey}' ({create.SingleInstanceKey}) already exists.");

                var timeline = new Timeline
                {
                    TimelineKey = create.TimelineKey,
                    SingleInstanceKey = create.SingleInstanceKey,
                    OwnerId = create.OwnerId,
                    Schema = create.Schema,
                    EnvironmentId = create.CreatedOnEnvironment.EnvironmentId,
                    DeviceName = create.CreatedOnEnvironment.MachineName,
                    Properties = create.Properties,
                    CreatedUtc = create.CreatedUtc ?? DateTime.UtcNow
                };
                // Passes 0 and a function that copies the timeline with the id it is given; the
                // saved timeline is returned.
                return await _timelines.SaveAsync(0, id => timeline with { Id = id }, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _createLock.Release();
            }
        }

        public async Task DeleteTimelineAsync(string timelineKey, string reason, string? changedBy, CancellationToken cancellationToken)
        {
            // Activities are deleted by key even when no timeline row exists, so orphaned activity
            // rows are also cleared.
            await using (var command = _dataSource.CreateCommand("DELETE FROM activities WHERE timeline_key = $1"))
            {
                command.Parameters.Add(new NpgsqlParameter { Value = timelineKey });
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timeline != null)
                await _timelines.DeleteAsync(timeline.Id, cancellationToken).ConfigureAwait(false);
            // The log line is written even when no timeline was found.
            ApplicationLog.WriteInfo($"Timeline '{timelineKey}' deleted ({reason}) by '{changedBy}'.");
        }
    }
}
