using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Reporting.ReportQueries;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

/// <summary>
/// Which users' timelines the caller may see: when the token allows the operation on the server,
/// every user who is not archived, narrowed to the team's members and to the user ids given; else
/// only the caller.
/// </summary>
public class ControllerTimelineFilterFactory
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly RequestStore _requestStore;
    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;

    public ControllerTimelineFilterFactory(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        RequestStore requestStore,
        IUserDatabase userDatabase,
        TeamDatabase teamDatabase)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _requestStore = requestStore;
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
    }

    public async Task<TimelineFilter> CreateTimelineFilterAsync(Operation operation, int? teamId, string[]? userIds, CancellationToken cancellationToken)
    {
        var currentUser = _requestStore.User ?? throw new InvalidOperationException("Request user not set");

        return new TimelineFilter(await GetUserIdsAsync(operation, teamId, userIds, currentUser.UserId, cancellationToken).ConfigureAwait(false), teamId);
    }

    /// <summary>
    /// User ids arrive as strings, one per value or comma separated; values that are not numbers
    /// match no user. No user ids (null, empty or only blank values) means no narrowing by ids.
    /// </summary>
    public async Task<int[]> GetUserIdsAsync(Operation operation, int? teamId, string[]? userIds, int currentUserId, CancellationToken cancellationToken)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(operation))
            return new[] { currentUserId };

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
        IEnumerable<int> result = users.Select(a => a.UserId);

        if (teamId != null)
        {
            var team = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(a => a.Id == teamId);
            var members = team?.Members.Select(a => a.UserId).ToHashSet() ?? new HashSet<int>();
            result = result.Where(members.Contains);
        }

        var givenUserIds = userIds?.Where(a => !string.IsNullOrWhiteSpace(a)).ToArray();
        if (givenUserIds is { Length: > 0 })
        {
            var ids = givenUserIds
                .SelectMany(a => a.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Select(a => int.TryParse(a, out var id) ? id : (int?)null)
                .Where(a => a != null)
                .Select(a => a!.Value)
                .ToHashSet();
            result = result.Where(ids.Contains);
        }

        return result.ToArray();
    }
}
