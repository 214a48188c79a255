/*
 * Drives leave of absence through LeaveService as different signed-in users and through the
 * leaveType and leaveRequests HTTP endpoints. It checks approval states, approver rules, overlap
 * refusal, optimistic concurrency and the notifications each step sends. Each test gets a new
 * class instance with its own server and the first administrator added. StartAsync adds an
 * approver with the Administrator role, a user without a role, global approval and work-free
 * settings, and one leave type. Helpers read results straight from LeaveDatabase and
 * NotificationService, so asserts see stored state rather than what a user may view.
 */
using System.Security;
using Newtonsoft.Json.Linq;
using Npgsql;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using static Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveApprovalStatus;

namespace Server.Tests;

public class LeaveTests : IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Created with the instance and stopped in Dispose, so no state carries over between tests.
    /// </summary>
    private ServerFactory server = new(FoundationTests.AddAdmin);
    /// <summary>
    /// Set by StartAsync; the leave type test never calls it and adds its own plain user.
    /// </summary>
    private ServerUser ap = null!, u = null!;

    public void Dispose() => server.Dispose();

    /// <summary>
    /// The month is always March; only the day and the year vary.
    /// </summary>
    private static DateOnly D(int day, int year = 2026) => new(year, 3, day); // 2026-03-09 is a Monday

    // An approver (Administrator), a user without a role, and the leave type 1.
    private async Task StartAsync(bool approvalRequired, string workFreeDays = "[]")
    {
        // Administrator membership gives ap the EditLeave right that approving needs, while u has
        // no role.
        ap = await FoundationTests.AddUserAsync(server, "ap@x.com", "pw", ServerRole.Administrator);
        u = await FoundationTests.AddUserAsync(server, "u@x.com", "pw");
        await SetAsync("leave.approvalRequired", approvalRequired);
        await SetAsync("workTime.workFreeDays", JArray.Parse(workFreeDays));
        // Create always passes leave type 1, the id this first saved type gets, as the Vacation
        // name in the approver's list shows.
        await server.Resolve<LeaveTypeDatabase>().SaveAsync(LeaveType.CreateNew("Vacation", "red"), None);
    }

    private async Task SetAsync(string key, object value)
    {
        // The value goes to the global scope and takes effect on commit.
        using var updater = await server.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(None);
        updater.Set(key, value);
        await updater.CommitAsync(None);
    }

    /// <summary>
    /// Signs the user in and resolves LeaveService from that signed-in scope, so each call runs
    /// with that user's authorization; it blocks on the sign-in so the helper stays synchronous.
    /// </summary>
    private LeaveService As(ServerUser user) => server.SignInAsync(user).GetAwaiter().GetResult().Resolve<LeaveService>();

    /// <summary>
    /// The leave belongs to owner when given, else to the user acting; from and to are day numbers
    /// passed to D.
    /// </summary>
    private Task<Leave?> Create(ServerUser by, int from, int to, int? approver, ServerUser? owner = null)
        => As(by).CreateAsync((owner ?? by).UserId, D(from), D(to), 1, approver, None);

    /// <summary>
    /// Both readers go straight to LeaveDatabase, so they see every stored leave whoever may view
    /// it.
    /// </summary>
    private Task<Leave[]> AllAsync() => server.Resolve<LeaveDatabase>().GetAllAsync(None);

    private Task<Leave?> GetAsync(int id) => server.Resolve<LeaveDatabase>().GetAsync(id, None);

    /// <summary>
    /// Joins each notification's type with its approver notes, so a decline with notes No reads
    /// LeaveDeclinedNo and one without notes reads just its type.
    /// </summary>
    private async Task<string[]> NotesAsync(ServerUser to)
        => (await server.Resolve<NotificationService>().GetAllForUserAsync(to.UserId, None)).Select(a => a.Type + a.ApproverNotes).ToArray();

    private static async Task<JObject> Json(HttpClient client, string url) => JObject.Parse(await client.GetStringAsync("/ui-api/" + url));

    /// <summary>
    /// Form values are sent through ToString, so a bool goes as True or False;
    /// EnsureSuccessStatusCode makes any non-success status throw, and the body comes back as text.
    /// </summary>
    private static async Task<string> PostAsync(HttpClient client, string url, params (string, object)[] form)
        => await (await client.PostAsync("/ui-api/" + url, new FormUrlEncodedContent(form.Select(a => KeyValuePair.Create(a.Item1, a.Item2.ToString())))))
            .EnsureSuccessStatusCode().Content.ReadAsStringAsync();

    [Fact]
    public async Task Admin_edits_counts_and_deletes_types_and_turns_approval_on()
    {
        var admin = server.CreateClient("admin", "S3cret-pass");
        // An edit without an id creates a type; the same action with an id renames and recolours
        // it.
        await PostAsync(admin, "leaveType/edit", ("name", "Vacation"), ("color", "red"));
        var id = (int)(await Json(admin, "leaveType/allAdmin"))["types"]![0]!["id"]!;
        await PostAsync(admin, "leaveType/edit", ("id", id), ("name", "Holiday"), ("color", "blue"));
        Assert.Equal($"{{\"id\":{id},\"name\":\"Holiday\",\"color\":\"blue\"}}", await admin.GetStringAsync($"/ui-api/leaveType?id={id}"));

        // With one leave saved directly on this type, confirmDelete answers 1.
        await server.Resolve<LeaveDatabase>().SaveAsync(Leave.CreateNew(1, id, D(9), D(9), NotRequired, null), None);
        Assert.Equal("1", await PostAsync(admin, $"leaveType/confirmDelete?id={id}"));
        await PostAsync(admin, "leaveType/saveApprovalRequired?approvalRequired=true");
        var all = await Json(admin, "leaveType/allAdmin");
        // One type remains, approval is now required, and contentEditorExists is true for the
        // admin.
        Assert.Equal((1, true, true), (all["types"]!.Count(), (bool)all["isApprovalRequired"]!, (bool)all["contentEditorExists"]!));

        // A user without the right to edit settings changes nothing.
        var plain = server.CreateClient((await FoundationTests.AddUserAsync(server, "u@x.com", "pw")).Username, "pw");
        // Each of these POSTs gets 403 for the plain user, and the next read shows nothing
        // changed.
        foreach (var url in new[] { "saveApprovalRequired?approvalRequired=false", "edit?name=X", $"delete?id={id}" })
            Assert.Equal(403, (int)(await plain.PostAsync("/ui-api/leaveType/" + url, null)).StatusCode);
        Assert.Equal((1, true), ((all = await Json(admin, "leaveType/allAdmin"))["types"]!.Count(), (bool)all["isApprovalRequired"]!));

        // Deleting the type also removed the leave that used it, as the empty AllAsync shows.
        await PostAsync(admin, $"leaveType/delete?id={id}");
        Assert.Empty((await Json(admin, "leaveType/allAdmin"))["types"]!);
        Assert.Empty(await AllAsync());
    }

    [Fact]
    public async Task Leave_is_requested_approved_asked_to_delete_and_removed()
    {
        // Approval is required, so a leave naming an approver starts Pending.
        await StartAsync(true);
        var leave = (await Create(u, 9, 13, ap.UserId))!;
        Assert.Equal(Pending, leave.ApprovalStatus);
        // The pending leave reaches D(13), yet this query does not return it; after approval the
        // query for u's id does.
        Assert.Empty(await As(u).GetAsync(new LeaveQuery(null, D(13), D(20), true), None));

        await As(ap).ApproveAsync(leave.Id, leave.Timestamp, None);
        leave = Assert.Single(await As(u).GetAsync(new LeaveQuery(new[] { u.UserId }, D(13), D(20), true), None));
        // A range starting the day after the leave ends finds nothing.
        Assert.Empty(await As(u).GetAsync(new LeaveQuery(null, D(14), D(20), false), None));
        // Each state change returns the leave with a new Timestamp, which is reassigned so the
        // next call passes the current one.
        Assert.Equal(DeleteRequested, (leave = await As(u).RequestDelete(leave.Id, leave.Timestamp, None)).ApprovalStatus);
        Assert.Equal(Approved, (leave = await As(u).CancelDeleteRequest(leave.Id, leave.Timestamp, None)).ApprovalStatus);
        // The approver was told only of the creation and the delete request; approving and
        // cancelling sent ap nothing.
        Assert.Equal(new[] { "LeaveCreated", "LeaveDeleteRequested" }, await NotesAsync(ap));

        // The owner can delete an approved leave outright, and the approver can delete all of u's
        // leave in one call.
        await As(u).DeleteAsync(leave.Id, None);
        Assert.Empty(await AllAsync());
        await Create(u, 9, 9, ap.UserId);
        await As(ap).DeleteAllForUserAsync(u.UserId, None);
        Assert.Empty(await AllAsync());
    }

    [Fact]
    public async Task Approver_lists_the_years_leave_with_work_days()
    {
        // Two work-free days fall inside u's leave from D(9) to D(15).
        await StartAsync(true, "[{\"Date\":\"2026-03-11\",\"Name\":\"X\"},{\"Date\":\"2026-03-14\",\"Name\":\"Y\"}]");
        var pending = (await Create(u, 9, 15, ap.UserId))!;
        // ap's own leave with no approver, created while approval is required.
        var own = (await Create(ap, 20, 20, null))!;
        var old = (await As(u).CreateAsync(u.UserId, D(2, 2025), D(2, 2025), 1, ap.UserId, None))!;
        var client = server.CreateClient("ap@x.com", "pw");

        var list = (await Json(client, "leaveRequests?year=2026"))["leaves"]!;
        // The year's list holds u's pending leave and ap's own, in id order; the leave from the
        // year before is left out.
        Assert.Equal(new[] { pending.Id, own.Id }, list.Select(a => (int)a["id"]!));
        var first = list[0]!;
        Assert.Equal((u.UserId, "Vacation", new DateTime(2026, 3, 15), "Pending", pending.Timestamp.ToString()),
            ((int)first["user"]!["userId"]!, (string?)first["leaveType"]!["name"], (DateTime)first["to"]!, (string?)first["approved"], (string?)first["timestamp"]));
        // Of the seven days from D(9) to D(15) four count as working days, with the listed
        // work-free day D(11) among those left out; ap's single day counts as one.
        Assert.Equal(new[] { 4, 1 }, list.Select(a => (int)a["noOfWorkingDays"]!));

        var unapproved = (await Json(client, "leaveRequests/getAllUnapproved"))["leaves"]!;
        // Unapproved leave is listed across years, so the older pending leave is included, while
        // ap's own leave is not.
        Assert.Equal(new[] { pending.Id, old.Id }, unapproved.Select(a => (int)a["id"]!));
        // u has no right to this list and gets 403.
        Assert.Equal(403, (int)(await server.CreateClient("u@x.com", "pw").GetAsync("/ui-api/leaveRequests/getAllUnapproved")).StatusCode);
    }

    [Fact]
    public async Task Approver_approves_declines_and_answers_delete_requests()
    {
        await StartAsync(true);
        var a = (await Create(u, 2, 3, ap.UserId))!;
        var b = (await Create(u, 9, 10, ap.UserId))!;
        var client = server.CreateClient("ap@x.com", "pw");
        // Posts setApproved with the given decision, notes No and a timestamp; the body is true or
        // false as text.
        Task<string> Set(Leave x, bool approve, object stamp)
            => PostAsync(client, "leaveRequests/setApproved", ("id", x.Id), ("isApproved", approve), ("approverNotes", "No"), ("timestamp", stamp));

        // A timestamp that does not match the stored one is refused with false and leaves the
        // status Pending.
        Assert.Equal("false", await Set(a, true, "1"));
        Assert.Equal(Pending, (await GetAsync(a.Id))!.ApprovalStatus);
        Assert.Equal("true", await Set(a, true, a.Timestamp));
        Assert.Equal(Approved, (await GetAsync(a.Id))!.ApprovalStatus);
        // Declining removes the leave rather than storing a declined status.
        await Set(b, false, b.Timestamp);
        Assert.Null(await GetAsync(b.Id));

        foreach (var approve in new[] { false, true })
        {
            // The current Timestamp is read from the database on each pass, since approving or
            // denying changed it.
            a = await As(u).RequestDelete(a.Id, (await GetAsync(a.Id))!.Timestamp, None);
            await PostAsync(client, "leaveRequests/setDeleteApproved", ("id", a.Id), ("isDeleteApproved", approve), ("approverNotes", "!"), ("timestamp", a.Timestamp));
            // A denied delete request leaves the leave Approved; an approved one deletes it.
            Assert.Equal(approve ? null : Approved, (await GetAsync(a.Id))?.ApprovalStatus);
        }
        // u got one notification per decision, and only the decline and the delete denial carry
        // the approver's notes.
        Assert.Equal(new[] { "LeaveApproved", "LeaveDeclinedNo", "LeaveDeleteDenied!", "LeaveDeleteApproved" }, await NotesAsync(u));
    }

    [Fact]
    public async Task Status_follows_the_setting_and_approvers_need_EditLeave()
    {
        await StartAsync(true);
        // An archived Administrator member, used below as an approver that must be refused.
        var archived = await FoundationTests.AddUserAsync(server, "old@x.com", "pw", ServerRole.Administrator, archived: true);
        var own = (await Create(ap, 2, 2, null, owner: u))!;
        // An approver creating leave for u without naming an approver gets it Approved at once,
        // with ap recorded as approver.
        Assert.Equal((Approved, ap.UserId), (own.ApprovalStatus, own.ApproverId));

        foreach (var approver in new int?[] { null, u.UserId })
            await Assert.ThrowsAsync<SecurityException>(() => Create(u, 3, 3, approver));
        foreach (var approver in new[] { archived.UserId, 9999 })
            await Assert.ThrowsAsync<InvalidOperationException>(() => Create(u, 3, 3, approver));
        // u may not create leave for ap.
        await Assert.ThrowsAsync<SecurityException>(() => Create(u, 3, 3, ap.UserId, owner: ap));
        // u may not approve, and ap cannot approve a leave that is already Approved.
        await Assert.ThrowsAsync<SecurityException>(() => As(u).ApproveAsync(own.Id, own.Timestamp, None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => As(ap).ApproveAsync(own.Id, own.Timestamp, None));

        // With approval off, leave is NotRequired with no approver, and naming an approver or
        // approving is refused.
        await SetAsync("leave.approvalRequired", false);
        var free = (await Create(u, 3, 3, null))!;
        Assert.Equal((NotRequired, null), (free.ApprovalStatus, free.ApproverId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Create(u, 4, 4, ap.UserId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => As(ap).ApproveAsync(free.Id, free.Timestamp, None));
        // None of these steps sent a notification to either user.
        Assert.Empty((await NotesAsync(u)).Concat(await NotesAsync(ap)));
    }

    [Fact]
    public async Task Overlapping_or_reversed_days_are_refused()
    {
        // Approval is off, so every created leave is stored at once.
        await StartAsync(false);
        var a = (await Create(u, 10, 12, null))!;
        // A clash with u's own leave returns null rather than throwing; the shared day D(12) is
        // enough.
        Assert.Null(await Create(u, 12, 14, null));
        var b = (await Create(u, 13, 13, null))!;
        // Overlap is checked per user, so ap may take the same days.
        Assert.NotNull(await Create(ap, 10, 12, null));
        // Updates are checked the same way: moving b onto D(12) clashes with a, while moving a to
        // D(9) to D(11) clears b at D(13).
        Assert.Null(await As(u).UpdateAsync(b.Id, D(12), D(13), 1, null, b.Timestamp, None));
        Assert.NotNull(await As(u).UpdateAsync(a.Id, D(9), D(11), 1, null, a.Timestamp, None));
        // Stored leaves come back in creation order, a with its new days.
        Assert.Equal(new[] { (D(9), D(11)), (D(13), D(13)), (D(10), D(12)) }, (await AllAsync()).Select(x => (x.From, x.To)));

        // A reversed range throws ArgumentException instead of returning null.
        await Assert.ThrowsAsync<ArgumentException>(() => Create(u, 20, 19, null));
    }

    [Fact]
    public async Task Stale_or_concurrent_changes_are_refused()
    {
        await StartAsync(true);
        var stale = (await Create(u, 2, 2, ap.UserId))!;
        // The update gives the leave a new Timestamp, so the old one is now stale for both an
        // update and a delete request.
        await As(u).UpdateAsync(stale.Id, D(3), D(3), 1, ap.UserId, stale.Timestamp, None);
        await Assert.ThrowsAsync<ConcurrencyException>(() => As(u).UpdateAsync(stale.Id, D(4), D(4), 1, ap.UserId, stale.Timestamp, None));
        await Assert.ThrowsAsync<ConcurrencyException>(() => As(u).RequestDelete(stale.Id, stale.Timestamp, None));
        // The refused update left the first change in place.
        Assert.Equal(D(3), (await GetAsync(stale.Id))!.From);

        // A table lock holds saves, so both requests check for overlap before either saves.
        await using var db = new NpgsqlConnection(server.ConnectionString);
        await db.OpenAsync();
        await using var transaction = await db.BeginTransactionAsync();
        // EXCLUSIVE mode lets other connections read leaves but holds their writes until this
        // transaction ends.
        await new NpgsqlCommand("LOCK TABLE leaves IN EXCLUSIVE MODE", db, transaction).ExecuteNonQueryAsync();
        // Two creates of the same days for u run on pool threads, so both are under way while the
        // lock is held.
        var creates = new[] { 0, 1 }.Select(_ => Task.Run(() => Create(u, 20, 21, ap.UserId))).ToArray();
        // The pause gives both time to reach the held save before the lock is released.
        await Task.Delay(1000);
        await transaction.CommitAsync();
        // Exactly one create returns a leave; the other returns null, as a refused overlap does.
        Assert.Single(await Task.WhenAll(creates), x => x != null);
    }
}
