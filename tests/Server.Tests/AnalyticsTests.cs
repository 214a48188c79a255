using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class AnalyticsTests : IAsyncLifetime
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    private readonly ServerFactory _server = new(FoundationTests.AddAdmin);
    private ServerUser[] u = [];
    private int _teamId;
    private HttpClient _admin;

    /// <summary>
    /// Dates in March 2026, where the 1st is a Sunday, so 7, 8, 14 and 15 are weekend days.
    /// </summary>
    private static DateTime D(int day, double hours = 0) => new DateTime(2026, 3, day).AddHours(hours);

    private static DateOnly O(int day) => new(2026, 3, day);

    /// <summary>
    /// Weekdays of 2-13 March without the work-free 4 March.
    /// </summary>
    private static readonly int[] WorkDays = [2, 3, 5, 6, 9, 10, 11, 12, 13];

    /// <summary>
    /// The defaults cover 2-15 March with today on the 16th, so every day of the range is in the
    /// past.
    /// </summary>
    private static string Q(int from = 2, int to = 15, int today = 16, params ServerUser[] users)
        => $"from=2026-03-{from:00}&to=2026-03-{to:00}&today=2026-03-{today:00}" + (users.Length > 0 ? "&userIds=" + string.Join(",", users.Select(a => a.UserId)) : "");

    private static string F(JToken row, params string[] keys) => string.Join(" ", keys.Select(a => row[a]));

    private static string Names(IEnumerable<JToken> rows, string key = "displayName") => string.Join(" ", rows.Select(a => (string)a[key]).Distinct());

    /// <summary>
    /// "Active" rows in `activities`, 2-15 March 2026: work days 8-12 and 12:30-16:30; ann only 8-12 on 3 March
    /// and 22-02 on Saturday night, bob to 17:30 on 2 March; cid (6 hours expected) absent on 5 March, bob on leave 4-5
    /// (sick) and 7-10 (vacation); 4 March work-free.
    /// </summary>
    public async Task InitializeAsync()
    {
        _admin = _server.CreateClient("admin", "S3cret-pass");
        foreach (var name in new[] { "ann", "bob", "cid" })
            u = [.. u, await FoundationTests.AddUserAsync(_server, name, "pw")];
        using (var updater = await _server.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(Ct))
        {
            updater.Set("workTime.workFreeDays", new[] { new WorkFreeDay(O(4), "Holiday") });
            updater.Set("workTime.customWorkTime", new[] { new CustomWorkTime(u[2].UserId, 6) });
            await updater.CommitAsync(Ct);
        }

        var env = new SystemEnvironment("e", "m", "os");
        // One ComputerUsage timeline per user, keyed "cu" plus the user id, and a Tag timeline
        // owned by ann whose activity must not count as work.
        foreach (var (key, owner, schema) in u.Select(a => ("cu" + a.UserId, a.UserId, ChangeLogSchemas.ComputerUsage)).Append(("tag", u[0].UserId, ChangeLogSchemas.Tag)))
            await _server.Resolve<ITimelineService>().CreateTimelineAsync(CreateTimeline.ServerMaster(key, null, env, owner, null, schema, null, env), Ct);

        // Ann's Saturday night crosses midnight: 2 hours on the 7th and 2 on the 8th unless the
        // day start is shifted.
        var rows = new List<(string Key, string Name, DateTime Start, DateTime End)> { ("cu" + u[0].UserId, "Active", D(7, 22), D(8, 2)), ("tag", "Active", D(2, 17), D(2, 18)) };
        foreach (var day in WorkDays)
            foreach (var user in u.Where(a => !(a == u[2] && day == 5) && !(a == u[1] && day is 5 or 9 or 10)))
            {
                var key = "cu" + user.UserId;
                // A full day is 8-12 and 12:30-16:30, 8 hours or 28800 s; the half hour between is
                // Away.
                rows.AddRange([(key, "Active", D(day, 8), D(day, 12)), (key, "Away", D(day, 12), D(day, 12.5))]);
                if (user != u[0] || day != 3)
                    rows.Add((key, "Active", D(day, 12.5), D(day, user == u[1] && day == 2 ? 17.5 : 16.5)));
            }
        // One statement inserts all rows by unnesting four parallel arrays.
        _server.Sql("INSERT INTO activities (timeline_key, name, start_time, end_time) SELECT * FROM unnest($1::text[], $2::text[], $3::timestamp[], $4::timestamp[])",
            rows.Select(a => a.Key).ToArray(), rows.Select(a => a.Name).ToArray(), rows.Select(a => a.Start).ToArray(), rows.Select(a => a.End).ToArray());

        var types = _server.Resolve<LeaveTypeDatabase>();
        var (sick, vacation) = (await types.SaveAsync(LeaveType.CreateNew("Sick", "#0f0"), Ct), await types.SaveAsync(LeaveType.CreateNew("Vacation", "#f00"), Ct));
        // Bob's leave is approved or needs no approval; cid's is pending and so does not excuse
        // his absence on the 5th.
        foreach (var (user, type, from, to, status) in new[] { (1, sick.Id, 4, 5, LeaveApprovalStatus.Approved), (1, vacation.Id, 7, 10, LeaveApprovalStatus.NotRequired), (2, vacation.Id, 5, 5, LeaveApprovalStatus.Pending) })
            await _server.Resolve<LeaveDatabase>().SaveAsync(Leave.CreateNew(u[user].UserId, type, O(from), O(to), status, null), Ct);
        _teamId = (await _server.Resolve<TeamDatabase>().SaveAsync(new Team { Name = "Devs", Members = [new(u[0].UserId), new(u[1].UserId)] }, Ct)).Id;
        // A second team that also holds ann, so the team filter must pick Devs by id.
        await _server.Resolve<TeamDatabase>().SaveAsync(new Team { Name = "Ann", Members = [new(u[0].UserId)] }, Ct);
    }

    public Task DisposeAsync() => _server.DisposeAsync().AsTask();

    private static async Task<JToken> Get(HttpClient client, string url)
    {
        var response = await client.GetAsync("/ui-api/analytics/" + url);
        response.EnsureSuccessStatusCode();
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    private static JToken Row(JToken rows, int day, string? user = null)
        => rows.Single(a => (DateTime)a["date"] == D(day) && (user == null || (string)a["displayName"] == user));

    /// <summary>
    /// "+" marks more than the expected time, "-" less.
    /// </summary>
    private static string Status(JToken user) => $"{user["attendanceStatus"]}{((bool)user["isOverLimit"] ? "+" : (bool)user["isUnderLimit"] ? "-" : "")}";

    [Fact]
    public async Task Attendance_gives_each_users_status_per_work_day()
    {
        // With today on the 11th, the 11th still counts and the 12th shows None.
        var items = (await Get(_admin, $"attendance?{Q(today: 11)}&groupBy=1"))["items"];
        string At(string user, int day) => Status(items.Single(a => (string)a["name"] == user && (DateTime)a["date"] == D(day))["users"].Single());
        Assert.Equal("admin ann bob cid", Names(items, "name"));
        Assert.Equal(WorkDays.Select(a => D(a)), items.Where(a => (string)a["name"] == "ann").Select(a => (DateTime)a["date"]));
        // Ann works 8 h, and 4 h on the 3rd; bob 9 h on the 2nd; cid's 8 h exceed his 6 h
        // expected.
        Assert.Equal(new[] { "Active", "Active-", "Active+", "OnLeave", "OnLeave", "Absent", "Active+", "Active+", "None" },
            new[] { At("ann", 2), At("ann", 3), At("bob", 2), At("bob", 5), At("bob", 9), At("cid", 5), At("cid", 2), At("cid", 11), At("cid", 12) });

        var team = (await Get(_admin, $"attendance?{Q()}&groupBy=2&teamId={_teamId}"))["items"];
        Assert.Equal("Devs", Names(team, "name"));
        Assert.Equal("ann bob", Names(team[0]["users"]));
        // One row per day of 2-15 March for the team, not one per member.
        Assert.Equal(14, (await Get(_admin, $"overtime/details?{Q()}&groupBy=2&teamId={_teamId}")).Count());
    }

    [Fact]
    public async Task Attendance_details_give_header_rows_and_legend()
    {
        // Only bob's rows come back although cid is listed too.
        var bob = await Get(_admin, $"attendance/getDetails?{Q(users: [u[1], u[2]])}&groupBy=1&singleUserDetails=true");
        var rows = bob["items"];
        Assert.Equal(Enumerable.Repeat("bob", 14), rows.Select(a => (string)a["displayName"]));
        Assert.Equal(32400, (int)Row(rows, 2)["workTime"]);
        Assert.Equal("Holiday True", $"{Row(rows, 4)["workFreeDay"]["name"]} {Row(rows, 7)["isWeekend"]}");
        Assert.Equal("Vacation OnLeave", $"{Row(rows, 9)["leaveType"]["name"]} {Row(rows, 9)["attendanceStatus"]}");
        // Six days of 8 h plus one extra hour make 49 h = 176400 s, against 9 × 8 h = 259200 s;
        // leave does not lower the expectation.
        Assert.Equal("bob 176400 259200", F(bob["header"], "displayName", "totalWorkTime", "totalExpectedWorkTime"));
        // Active on 2, 3, 6, 11, 12 and 13; weekends 7, 8, 14, 15; the holiday 4; leave days are
        // not absent.
        Assert.Equal("6 0 4 1", F(bob["legend"], "activeDaysCount", "absentDaysCount", "weekendsCount", "workFreeDaysCount"));
        // Sick leave 4-5 has one work day because the 4th is work-free; vacation 7-10 has two, the
        // 9th and 10th.
        Assert.Equal(new[] { "Sick 1", "Vacation 2" }, bob["legend"]["types"].Select(a => $"{a["type"]["name"]} {a["totalWorkDays"]}"));

        // Bob's leave days are on leave, cid's pending leave is not.
        var absent = (await Get(_admin, $"attendance/getDetails?{Q(users: u)}&groupBy=0&attendanceFilter=2"))["items"];
        Assert.Equal($"cid {D(5)}", $"{absent.Single()["displayName"]} {(DateTime)absent.Single()["date"]}");
    }

    [Fact]
    public async Task Overtime_gives_totals_and_daily_rows()
    {
        // Ann: 68 h on work days plus 4 h on Saturday night = 259200 s. Cid: 8 days × 8 h = 230400
        // s against 9 × 6 h = 194400 s, 10 h over.
        Assert.Equal(new[] { "admin 0 259200 -259200", "ann 259200 259200 0", "bob 176400 259200 -82800", "cid 230400 194400 36000" },
            (await Get(_admin, $"overtime?{Q()}&groupBy=1&userIds=")).Select(a => F(a, "name", "workTime", "expectedWorkTime", "overtime")));

        var rows = await Get(_admin, $"overtime/details?{Q(users: [u[0], u[1]])}&groupBy=0");
        string Figures(int day) => F(Row(rows, day), "workTime", "expectedWorkTime", "overtime", "startTime", "isWeekend", "isWorkFreeDay");
        Assert.Equal(14, rows.Count());
        // On the 2nd ann's 8 h and bob's 9 h make 61200 s against 16 h expected, starting at 28800
        // s, which is 08:00. The 7th holds ann's 22:00-24:00 with nothing expected. Days without
        // work show empty figures.
        Assert.Equal(new[] { "61200 57600 3600 28800 False False", "    False True", "7200 0 7200 79200 True False", "    True False" }, new[] { 2, 4, 7, 14 }.Select(Figures));
        Assert.Equal(61200, (int)Row(rows, 2)["endTime"]);

        // With today on the 2nd, overtime counts only days before it, so no day has a work time.
        rows = await Get(_admin, $"overtime/details?{Q(today: 2, users: [u[0], u[1]])}&groupBy=0");
        Assert.Equal(new[] { "    False True", "    True False" }, new[] { 4, 7 }.Select(Figures));
        Assert.All(rows, a => Assert.Null((int?)a["workTime"]));
        Assert.All(await Get(_admin, $"overtime?{Q(today: 2)}&groupBy=1"), a => Assert.Null((int?)a["workTime"]));
    }

    [Fact]
    public async Task A_user_without_the_right_sees_own_figures()
    {
        // Ann asks for bob's figures but gets only her own.
        var (ann, other) = (_server.CreateClient("ann", "pw"), Q(users: u[1]));

        Assert.Equal("ann", Names(await Get(ann, $"overtime?{other}&groupBy=1"), "name"));
        Assert.Equal("ann", Names((await Get(ann, $"attendance?{other}&groupBy=2"))["items"].SelectMany(a => a["users"])));
        var details = await Get(ann, $"attendance/getDetails?{other}&groupBy=0");
        Assert.Equal("ann", Names(details["items"]));
        Assert.Empty(details["legend"]["types"]);
        // 8 h, so the Tag timeline's hour on the 2nd is not counted as work.
        Assert.Equal(28800, (int)Row(await Get(ann, $"overtime/details?{other}&groupBy=0"), 2)["workTime"]);
    }

    [Fact]
    public async Task Leave_chart_and_by_group_give_the_leave_of_a_period()
    {
        using var me = await _server.SignInAsync(u[1]);
        var leaves = await me.Resolve<LeaveControllerService>().GetForUsersAsync(null, null, u[1].UserId, GroupByUnit.All, Ct);
        var (range, from, to) = (me.Resolve<RangeServiceProvider>().Create(), new Date(O(2)), new Date(O(9)));

        var chart = LeaveChartViewModel.CreateFromResult(leaves, range, from, to, me.Resolve<GlobalAppSettings>().GetSnapshot().GetWorkFreeDays());
        // Bob's leave days within 2-9 March; the vacation is cut at the 9th.
        Assert.Equal(new[] { 4, 5, 7, 8, 9 }.Select(a => D(a)), chart.Items.Select(a => a.Date));
        Assert.Equal(("Holiday", true), (chart.Items[0].WorkFreeDay?.Name, chart.Items[2].IsWeekend));
        Assert.All(chart.Items, a => Assert.Equal(new[] { "bob" }, a.LeaveTypes.Single().Usernames));
        // Sick: the 4th is work-free, the 5th a work day. Vacation: the 7th and 8th are weekend,
        // the 9th a work day.
        Assert.Equal(new[] { "Sick 2 1 0 1", "Vacation 3 1 2 0" },
            chart.HeaderItems.Select(a => $"{a.Type.Name} {a.TotalDays} {a.TotalWorkdays} {a.TotalWeekendsDays} {a.TotalWorkFreeDays}"));
        Assert.Equal(new[] { D(5), D(9) }, LeaveByGroup.CreateFromResult(leaves, "all", "All", "All", range, from, to).LeaveWorkDays);
    }

    [Fact]
    public async Task Day_start_shift_moves_night_work_to_the_day_it_began()
    {
        var url = $"overtime/details?{Q(7, 8, users: u[0])}&groupBy=0";
        // Without a shift the night splits at midnight into 2 h on each day.
        Assert.Equal(new int?[] { 7200, 7200 }, (await Get(_admin, url)).Select(a => (int?)a["workTime"]));

        using (var updater = await _server.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(Ct))
        {
            updater.Set("workTime.dayStartShift", "04:00:00");
            await updater.CommitAsync(Ct);
        }
        // Days now start at 04:00, so 00:00-02:00 on the 8th belongs to the 7th: 4 h there and
        // nothing on the 8th.
        Assert.Equal(new int?[] { 14400, null }, (await Get(_admin, url)).Select(a => (int?)a["workTime"]));
        var row = (await Get(_admin, $"attendance/getDetails?{Q(7, 7, users: u[0])}&groupBy=0"))["items"].Single();
        Assert.Equal((D(7, 4), D(7, 22), D(8, 2)), ((DateTime)row["dayStart"], (DateTime)row["activeStart"], (DateTime)row["activeEnd"]));
    }

    [Fact]
    public async Task Hours_of_day_count_only_work_in_them()
    {
        // "9" is the hour 9-10 and "15 - 24" runs to midnight; spaces are allowed.
        var rows = (await Get(_admin, $"attendance/getDetails?{Q(2, 8, users: u[0])}&groupBy=0&hoursOfDay=9, 15 - 24,0-1"))["items"];
        // Day 2: 9-10 and 15-16:30 give 2.5 h; day 3 only 9-10; day 7 is 22-24 within 15-24; day 8
        // is 00-01 of the 00-02 activity.
        Assert.Equal(new int?[] { 9000, 3600, 0, 9000, 9000, 7200, 3600 }, rows.Select(a => (int?)a["workTime"]));
        Assert.Equal((D(2, 9), D(2, 16.5)), ((DateTime)Row(rows, 2)["activeStart"], (DateTime)Row(rows, 2)["activeEnd"]));
    }

    [Fact]
    public async Task Today_clamps_attendance_to_today_and_overtime_to_the_day_before()
    {
        var items = (await Get(_admin, $"attendance?{Q(today: 3, users: u[0])}&groupBy=0"))["items"];
        Assert.Equal(new[] { "Active", "Active-", "None" }, items.Take(3).Select(a => Status(a["users"].Single())));

        // Overtime stops the day before today: up to the 2nd gives 8 h, up to the 12th 64 h, and a
        // today past the range gives all 72 h.
        foreach (var (today, work) in new[] { (3, 28800L), (13, 230400L), (20, 259200L) })
            Assert.Equal(work, (long)(await Get(_admin, $"overtime?{Q(2, 13, today, u[0])}&groupBy=0")).Single()["workTime"]);
    }

    [Fact]
    public async Task Expected_time_is_zero_on_days_off_and_custom_where_set()
    {
        var rows = (await Get(_admin, $"attendance/getDetails?{Q(4, 7, users: [u[0], u[2]])}&groupBy=0"))["items"];
        string Day(int day, string user) => $"{Row(rows, day, user)["expectedWorkTime"]} {Status(Row(rows, day, user))}";
        // Cid's custom 6 h replace the 8 h on work days only; weekends and holidays expect 0, so
        // all of ann's Saturday hours are over.
        Assert.Equal(new[] { "0 None", "28800 Active", "21600 Absent", "21600 Active+", "0 Active+", "0 None" },
            new[] { Day(4, "ann"), Day(5, "ann"), Day(5, "cid"), Day(6, "cid"), Day(7, "ann"), Day(7, "cid") });
    }

    [Fact]
    public async Task Days_of_week_limit_overtime_rows_and_totals()
    {
        // Day 1 is Monday, and day names are accepted too: Mondays 2 and 9, Saturdays 7 and 14.
        var rows = await Get(_admin, $"overtime/details?{Q(users: u[0])}&groupBy=0&daysOfWeek=1,saturday");
        Assert.Equal(new[] { "2 28800", "7 7200", "9 28800", "14 " }, rows.Select(a => $"{((DateTime)a["date"]).Day} {a["workTime"]}"));
        // Two Mondays of 8 h each: 57600 s worked and expected.
        Assert.Equal("57600 57600", F((await Get(_admin, $"overtime?{Q(users: u[0])}&groupBy=0&daysOfWeek=1")).Single(), "workTime", "expectedWorkTime"));
    }
}
