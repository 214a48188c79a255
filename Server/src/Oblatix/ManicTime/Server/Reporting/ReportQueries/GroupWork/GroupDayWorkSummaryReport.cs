/*
 * Builds a report of worked time per group, per day and per user from the stored Active activities
 * of computer-usage timelines. GetAsync reads the day start shift, expected hours and per-user
 * custom hours from one settings snapshot, then loads the users and the list of days. It asks
 * GetActiveDaysAsync for active time per user and day and GetGroupsAsync for the groups, then
 * crosses them. Active time is clipped to the query window and merged per user, so overlapping
 * timelines count once. It is then cut to the hours of day and split into days by the day start
 * shift.
 */
using Npgsql;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

/// <summary>
/// Work per group, day and user from the "Active" activity of the users' computer-usage timelines.
/// Every day of the query (that its days of week allow) gets a summary for every user of the group,
/// with zero work when the user was not active.
/// </summary>
public class GroupDayWorkSummaryReport
{
    /// <summary>
    /// Only activities whose name is exactly this are read.
    /// </summary>
    private const string ActiveActivityName = "Active";

    private readonly NpgsqlDataSource _dataSource;
    private readonly ITimelineService _timelineService;
    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly RangeServiceProvider _rangeServiceProvider;

    public GroupDayWorkSummaryReport(
        NpgsqlDataSource dataSource,
        ITimelineService timelineService,
        IUserDatabase userDatabase,
        TeamDatabase teamDatabase,
        GlobalAppSettings globalAppSettings,
        RangeServiceProvider rangeServiceProvider)
    {
        _dataSource = dataSource;
        _timelineService = timelineService;
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
        _globalAppSettings = globalAppSettings;
        _rangeServiceProvider = rangeServiceProvider;
    }

    public async Task<Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>> GetAsync(GroupDayWorkSummaryQuery query, CancellationToken cancellationToken)
    {
        // One snapshot serves all settings reads, so they stay consistent for the whole report.
        var snapshot = _globalAppSettings.GetSnapshot();
        var dayStartShift = snapshot.GetDayStartShift();
        var expectedWorkHours = snapshot.GetWorkTimeExpectedWorkHours().Hours;
        var customWorkTimes = snapshot.GetWorkTimeCustomWorkTime();
        // One range service answers for the whole report which days are work days.
        var rangeService = _rangeServiceProvider.Create();

        // Sorted by display name; this order carries into each group's summary array.
        var users = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(query.TimelineFilter.UserIds), cancellationToken).ConfigureAwait(false))
            .OrderBy(a => a.DisplayName)
            .ToArray();

        // The days Through yields between the query's from and to dates, keeping only the listed
        // days of week; a null DaysOfWeek keeps every day.
        var days = query.FromDateOnly.ToDate()
            .Through(query.ToDateOnly.ToDate())
            .Select(a => a.ToDateOnly())
            .Where(a => query.DaysOfWeek == null || query.DaysOfWeek.Contains(a.DayOfWeek))
            .ToArray();

        var activeDays = await GetActiveDaysAsync(query, dayStartShift, cancellationToken).ConfigureAwait(false);
        var groups = await GetGroupsAsync(query.GroupByUnit, query.TimelineFilter.TeamId, users, cancellationToken).ConfigureAwait(false);

        GroupDayWorkSummary CreateSummary(ServerUser user, DateOnly day)
        {
            // Expected time is the user's custom hours where set, else the settings' hours, and only
            // on work days.
            var hours = customWorkTimes.FirstOrDefault(a => a.UserId == user.UserId)?.Hours ?? expectedWorkHours;
            // Non-work days expect zero; the value is converted to TimeSpanSeconds like the work
            // time.
            var expected = rangeService.IsWorkDay(day) ? TimeSpan.FromHours(hours).ToTimeSpanSeconds() : TimeSpanSeconds.Zero;

            // A user with no active time that day still gets a summary, with zero work and null
            // start and end.
            return activeDays.TryGetValue((user.UserId, day), out var active)
                ? new GroupDayWorkSummary(user, day, active.Work.ToTimeSpanSeconds(), expected, active.Start, active.End)
                : new GroupDayWorkSummary(user, day, TimeSpanSeconds.Zero, expected, null, null);
        }

        // Every group gets every day, and every day gets one summary per user of the group, so the
        // result is full even where nobody worked. Example: 2 groups, 5 days and 3 users each give
        // 30 summaries.
        return groups.ToDictionary(
            a => a.Group,
            a => days.ToDictionary(day => day, day => a.Users.Select(user => CreateSummary(user, day)).ToArray()));
    }

    private async Task<(DayWorkSummaryGroup Group, ServerUser[] Users)[]> GetGroupsAsync(GroupByUnit groupByUnit, int? teamId, ServerUser[] users, CancellationToken cancellationToken)
    {
        switch (groupByUnit)
        {
            case GroupByUnit.User:
                // One group per user, built from the user's id, username and display name, in
                // display-name order.
                return users.Select(a => (new DayWorkSummaryGroup(a.UserId.ToString(), a.Username, a.DisplayName), new[] { a })).ToArray();
            case GroupByUnit.Team:
                var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                // A user is in the group of each team they are a member of; teams without any of the
                // users give no group, and with a team asked for, only that team gives one.
                return teams
                    .Where(a => teamId == null || a.Id == teamId)
                    .OrderBy(a => a.Name)
                    .Select(team => (new DayWorkSummaryGroup(team.Id.ToString(), team.Name, team.Name), users.Where(user => team.Members.Any(m => m.UserId == user.UserId)).ToArray()))
                    .Where(a => a.Item2.Length > 0)
                    .ToArray();
            default:
                // Any other unit gives one "all" group holding every user.
                return new[] { (new DayWorkSummaryGroup("all", "All", "All"), users) };
        }
    }

    /// <summary>
    /// Active time per user and day: activity of one user's timelines merged where it overlaps, cut
    /// to the hours of day, then split at the day starts that the day start shift gives.
    /// </summary>
    private async Task<Dictionary<(int UserId, DateOnly Day), (TimeSpan Work, DateTime Start, DateTime End)>> GetActiveDaysAsync(
        GroupDayWorkSummaryQuery query, DayStartShift dayStartShift, CancellationToken cancellationToken)
    {
        var result = new Dictionary<(int UserId, DateOnly Day), (TimeSpan Work, DateTime Start, DateTime End)>();

        // Maps the key of each computer-usage timeline that passes the filter to its owner, so
        // activities from a user's several computers land on the same user.
        var owners = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => a.Schema.Type.Name == ChangeLogSchemas.ComputerUsage.Type.Name && query.TimelineFilter.Matches(a))
            .ToDictionary(a => a.TimelineKey, a => a.OwnerId);

        // With no timelines there is nothing to query; the empty result gives every summary zero
        // work.
        if (owners.Count == 0)
            return result;

        // The window runs from the start of the first day to the start of the day after the last,
        // so the last day is covered whole under the day start shift.
        var windowStart = dayStartShift.GetDayStart(query.FromDateOnly);
        var windowEnd = dayStartShift.GetDayStart(query.ToDateOnly.AddDays(1));

        var activities = new List<(int UserId, DateTime Start, DateTime End)>();
        // $1 to $4 are positional, so the parameters are added in that order: timeline keys, name,
        // window start, window end. The WHERE keeps activities that overlap the window at all, not
        // only those inside it.
        await using (var command = _dataSource.CreateCommand(
                         "SELECT timeline_key, start_time, end_time FROM activities " +
                         "WHERE timeline_key = ANY($1) AND name = $2 AND start_time < $4 AND end_time > $3"))
        {
            command.Parameters.Add(new NpgsqlParameter { Value = owners.Keys.ToArray() });
            command.Parameters.Add(new NpgsqlParameter { Value = ActiveActivityName });
            command.Parameters.Add(new NpgsqlParameter { Value = windowStart });
            command.Parameters.Add(new NpgsqlParameter { Value = windowEnd });

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Clipped to the window; the check below drops activities of zero length.
                var start = Max(reader.GetDateTime(1), windowStart);
                var end = Min(reader.GetDateTime(2), windowEnd);
                if (start < end)
                    activities.Add((owners[reader.GetString(0)], start, end));
            }
        }

        foreach (var userActivities in activities.GroupBy(a => a.UserId))
        {
            // Merged first so two timelines of one user active at the same time are counted once:
            // 9:00–10:00 and 9:30–10:30 give one hour and a half, not two hours.
            var merged = Merge(userActivities.Select(a => (a.Start, a.End)));
            // Merged again because hour ranges that overlap or touch give pieces that overlap or
            // touch.
            var counted = Merge(merged.SelectMany(a => WithinHours(a.Start, a.End, query.HoursOfDay)));

            foreach (var piece in counted.SelectMany(a => SplitByDay(a.Start, a.End, dayStartShift)))
            {
                var key = (userActivities.Key, piece.Day);
                // Work adds up the pieces, while Start and End keep the earliest start and latest
                // end, so End minus Start can exceed Work. Pieces 9:00–11:00 and 13:00–14:00 give
                // 3 hours of work with start 9:00 and end 14:00.
                result[key] = result.TryGetValue(key, out var day)
                    ? (day.Work + (piece.End - piece.Start), Min(day.Start, piece.Start), Max(day.End, piece.End))
                    : (piece.End - piece.Start, piece.Start, piece.End);
            }
        }

        return result;
    }

    /// <summary>
    /// Sorts by start and extends the last kept interval while the next one starts no later than
    /// its end. Example: 9:00–10:00, 9:30–11:00 and 11:00–12:00 become 9:00–12:00.
    /// </summary>
    private static List<(DateTime Start, DateTime End)> Merge(IEnumerable<(DateTime Start, DateTime End)> intervals)
    {
        var result = new List<(DateTime Start, DateTime End)>();
        foreach (var one in intervals.OrderBy(a => a.Start))
        {
            // The <= also joins intervals that only touch.
            if (result.Count > 0 && one.Start <= result[^1].End)
                result[^1] = (result[^1].Start, Max(result[^1].End, one.End));
            else
                result.Add(one);
        }

        return result;
    }

    /// <summary>
    /// The parts of start..end inside the hours of day on each calendar day it touches; all of it
    /// when no hours are given.
    /// </summary>
    private static IEnumerable<(DateTime Start, DateTime End)> WithinHours(DateTime start, DateTime end, HourRange[]? hoursOfDay)
    {
        if (hoursOfDay == null)
        {
            yield return (start, end);
            yield break;
        }

        // Steps over calendar days from midnight, not over days shifted by the day start shift.
        // Example with hours 8 to 17: activity from 16:00 to 09:00 the next morning gives
        // 16:00–17:00 and 08:00–09:00.
        for (var day = start.Date; day < end; day = day.AddDays(1))
        {
            foreach (var range in hoursOfDay)
            {
                // Each range is intersected with the activity on that day; ranges that overlap can
                // yield overlapping parts, which the caller merges.
                var partStart = Max(start, day.AddHours(range.FromHour));
                var partEnd = Min(end, day.AddHours(range.ToHour));
                if (partStart < partEnd)
                    yield return (partStart, partEnd);
            }
        }
    }

    /// <summary>
    /// Cuts start..end at each day start from the day start shift, tagging each piece with the day
    /// GetDay gives for its start. If days started at 04:00, activity from 02:00 to 06:00 would
    /// give a piece up to 04:00 on the earlier day and one from 04:00 on the next.
    /// </summary>
    private static IEnumerable<(DateOnly Day, DateTime Start, DateTime End)> SplitByDay(DateTime start, DateTime end, DayStartShift dayStartShift)
    {
        while (start < end)
        {
            var day = dayStartShift.GetDay(start);
            // Ends at the start of the next day or at end, whichever is earlier, and the next
            // piece starts there.
            var partEnd = Min(end, dayStartShift.GetDayStart(day.AddDays(1)));
            yield return (day, start, partEnd);
            start = partEnd;
        }
    }

    /// <summary>
    /// Defined here because Math.Max and Math.Min have no DateTime overload.
    /// </summary>
    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}
