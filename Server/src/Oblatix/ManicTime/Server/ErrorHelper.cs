/*
 * Builds the text of an error that happened on a timeline, adding the owner's display name, device
 * name and schema type name to the timeline key when they can be looked up. The public method
 * awaits a private lookup that fetches the timeline, then its owner from the user database. Any
 * failure in that lookup is logged and returns null, so the message falls back to the bare key
 * plus the exception text.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server
{
    public class ErrorHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;

        public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
        {
            _timelineService = timelineService;
            _userDatabase = userDatabase;
        }

        public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
        {
            var timelineDescription = await GetTimelineDescriptionAsync(timelineKey, cancellationToken)
                .ConfigureAwait(false);
            // Null means the timeline was not found or the lookup threw; the exception text is
            // appended in both branches.
            if (timelineDescription == null)
            {
                return $"Error on timeline {timelineKey}. {ex}";
            }

            return $"Error on timeline {timelineDescription.Item1}, " +
                   $"{timelineDescription.Item2}, {timelineDescription.Item3}, {timelineDescription.Item4}. {ex}";
        }

        private async Task<Tuple<string, string, string, string>> GetTimelineDescriptionAsync(string timelineKey,
            CancellationToken cancellationToken)
        {
            try
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken)
                    .ConfigureAwait(false);
                if (timeline == null)
                {
                    return null;
                }

                var users = await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false);
                // SingleOrDefault throws if more than one user matches, which is caught below and
                // leads to the key-only message; no match leaves the user name empty.
                var user = users.SingleOrDefault();
                return Tuple.Create(timelineKey, user == null ? string.Empty : user.DisplayName,
                    timeline.GetDeviceDisplayName(), timeline.Schema.Type.Name);
            }
            catch (Exception ex)
            {
                // Lookup errors are logged, not rethrown, so the caller always gets a message
                // back.
                ApplicationLog.WriteError(ex);
                return null;
            }
        }
    }
}
