/*
 * Checks UserService as a signed-in administrator: inviting, unlocking and locking own users,
 * password resets and their expiry, and email changes. It also covers get-or-create for own and
 * Windows users, deactivating, closing and deleting with every reference to a user, seats under
 * the licence with the allowed operations per user, and renaming duplicate usernames. StartAsync
 * must run first in every test: it starts a server whose DataFolder is the instance's temporary
 * directory, adds and signs in the administrator, and resolves the UserService the helpers use.
 * Dispose releases the sign-in, then the server, then deletes the directory.
 */
using System.Net;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.PasswordPolicy;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Ldap;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using static Oblatix.ManicTime.Shared.Users.ServerUserStatus;

namespace Server.Tests;

public class UserServiceTests : IDisposable
{
    /// <summary>
    /// An endpoint any signed-in user may GET, used to probe whether credentials sign in: 200 or
    /// 401.
    /// </summary>
    private const string Page = "/ui-api/migrateBlurToClientSettings";
    private static readonly CancellationToken Ct = default;
    /// <summary>
    /// Null until StartAsync runs; Dispose checks for that.
    /// </summary>
    private ServerFactory Sv = null!;
    private ServerFactory.SignedIn? _me;
    private UserService Us = null!;
    private ServerUser Admin = null!;
    /// <summary>
    /// The server's data folder for this instance; the delete test puts a user's screenshot folder
    /// under it, and Dispose removes it with its contents.
    /// </summary>
    private readonly string Data = Directory.CreateTempSubdirectory().FullName;

    // A signed-in administrator; no licence is stored: one seat. Not async, so that the token is
    // set in the test's own flow.
    private Task StartAsync(bool archived = false)
    {
        Sv = new ServerFactory(new() { ["DataFolder"] = Data });
        Sv.CreateClient();
        Admin = FoundationTests.AddUserAsync(Sv, "admin@x.com", "pw", ServerRole.Administrator, archived).GetAwaiter().GetResult();
        _me = Sv.SignInAsync(Admin).GetAwaiter().GetResult();
        // Us comes from Admin's signed-in scope, so every call made through it acts as Admin.
        Us = _me.Resolve<UserService>();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // The sign-in scope is disposed before the server it came from.
        _me?.Dispose();
        Sv?.Dispose();
        Directory.Delete(Data, true);
    }

    /// <summary>
    /// An own user carrying only a name and an optional lock secret, enough to invite, look up or
    /// lock.
    /// </summary>
    private static ManicTimeUser U(string name, string? lockSecret = null) => new(name, lockSecret: lockSecret);

    /// <summary>
    /// Adds a password, token t, cookie secret c and optional lock and reset secrets, as unlocking
    /// and resets need.
    /// </summary>
    private static ManicTimeUser Pw(string name, string password, string? lockSecret = null, string? resetSecret = null)
        => new(name, password: password, token: "t", cookieSecret: "c", lockSecret: lockSecret, passwordResetSecret: resetSecret);

    /// <summary>
    /// Invites with lock secret L1 and unlocks with the same secret, giving an Active user.
    /// </summary>
    private async Task<ServerUser> ActiveAsync(string name)
    {
        await Us.CreateUserAsync(U(name, "L1"), Ct);
        return (await Us.UnlockUserAsync(Pw(name, "Pw-1", "L1"), Ct))!;
    }

    private async Task SetAsync(Action<IGlobalAppSettingsUpdater> set, SettingsScope[]? scopes = null)
    {
        // Without scopes the change goes to SettingsScope.GlobalScopes.
        using var updater = await Sv.Resolve<GlobalAppSettings>().GetUpdaterAsync(scopes ?? SettingsScope.GlobalScopes, null, Ct);
        set(updater);
        await updater.CommitAsync(Ct);
    }

    /// <summary>
    /// Sorts by the enum's values before joining, so strings compare whatever order the service
    /// returned.
    /// </summary>
    private static string Ops(IEnumerable<ServerUserOperation> ops) => string.Join(",", ops.Order());

    [Fact]
    public async Task Invited_user_is_locked_until_unlocked_then_signs_in()
    {
        await StartAsync();
        // The lock secret is stored encrypted and decrypts back to what was given.
        var invited = await Us.CreateUserAsync(Us.CreateUserSource("new@x.com", "New", lockSecret: "L1"), Ct);
        Assert.Equal((Locked, "new@x.com", "L1"), (invited!.Status, invited.UserKey, TripleDesCipher.Decrypt(invited.LockSecret!)));
        // No lock secret, an empty name, or a name that is not an email address throws
        // ArgumentException.
        foreach (var bad in new[] { U("a@x.com"), U("", "L"), U("no mail", "L") })
            await Assert.ThrowsAsync<ArgumentException>(() => Us.CreateUserAsync(bad, Ct));

        foreach (var wrong in new[] { "L", "l1", "L1 ", "L2" })
            Assert.Null(await Us.UnlockUserAsync(Pw("new@x.com", "p", wrong), Ct));
        var active = await Us.UnlockUserAsync(Pw("new@x.com", "Pw-2", "L1"), Ct);
        // Unlocking activates the user, clears the lock secret and stores the given cookie secret
        // encrypted.
        Assert.Equal((Active, null, "c"), (active!.Status, active.LockSecret, TripleDesCipher.Decrypt(active.CookieSecret!)));
        Assert.Equal(200, (int)(await Sv.CreateClient("new@x.com", "Pw-2").GetAsync(Page)).StatusCode);
        // Locking with a new secret makes the user Locked again, and its sign-in then gets 401.
        Assert.Equal(Locked, (await Us.LockUserAsync(U("new@x.com", "L3"), Ct)).Status);
        Assert.Equal(401, (int)(await Sv.CreateClient("new@x.com", "Pw-2").GetAsync(Page)).StatusCode);

        // No seat left: the next user is archived and stays so.
        Assert.Equal(Archived, (await Us.CreateUserAsync(U("third@x.com", "L"), Ct))!.Status);
        // Neither unlocking nor locking takes an archived user out of Archived.
        Assert.Equal(Archived, (await Us.UnlockUserAsync(Pw("third@x.com", "p", "L"), Ct))!.Status);
        Assert.Equal(Archived, (await Us.LockUserAsync(U("third@x.com", "L"), Ct)).Status);
    }

    [Fact]
    public async Task Passwords_reset_with_the_secret_or_hard_and_resets_expire_after_a_day()
    {
        await StartAsync();
        var hasher = Sv.Resolve<PasswordHasher>();
        await Us.CreateUserAsync(U("locked@x.com", "L"), Ct);
        await ActiveAsync("p@x.com");
        // A reset request with secret R1, dated the given number of hours back.
        ManicTimeUser Forget(string name, double hoursAgo) => new(name, passwordResetSecret: "R1") { PasswordResetDate = DateTime.Now.AddHours(-hoursAgo) };

        // A locked user cannot request a reset; the call returns null.
        Assert.Null(await Us.ForgetPasswordAsync(Forget("locked@x.com", 0), Ct));
        Assert.Null(await Us.ResetPasswordAsync(Pw("p@x.com", "p", resetSecret: "R1"), Ct)); // none requested
        // The request stores the reset secret encrypted.
        Assert.Equal("R1", TripleDesCipher.Decrypt((await Us.ForgetPasswordAsync(Forget("p@x.com", 0), Ct))!.PasswordResetSecret!));
        // The reset secret must match exactly, as the lock secret does.
        foreach (var wrong in new[] { "R", "r1", "R1 ", "R2" })
            Assert.Null(await Us.ResetPasswordAsync(Pw("p@x.com", "p", resetSecret: wrong), Ct));
        var reset = await Us.ResetPasswordAsync(Pw("p@x.com", "Pw-2", resetSecret: "R1"), Ct);
        // A reset stores the new hashed password and clears the secret and its date.
        Assert.Equal((true, null, null), (hasher.VerifyPassword(reset!.Password, "Pw-2"), reset.PasswordResetSecret, reset.PasswordResetDate));
        // The hard reset sets a new password without any secret.
        Assert.True(hasher.VerifyPassword((await Us.ResetPasswordHardAsync(Pw("p@x.com", "Pw-3"), Ct)).Password, "Pw-3"));

        // p's new request is 25 hours old and q's is 23, so only q's survives the removal of
        // expired resets, which last a day.
        await Us.ForgetPasswordAsync(Forget("p@x.com", 25), Ct);
        await ActiveAsync("q@x.com");
        await Us.ForgetPasswordAsync(Forget("q@x.com", 23), Ct);
        await Us.RemoveAllExpiredPasswordResetsAsync(Ct);
        Assert.Equal(["q@x.com"], (await Sv.Resolve<IUserDatabase>().GetAllUsersAsync(Ct)).Where(a => a.PasswordResetSecret != null).Select(a => a.Username));
    }

    [Fact]
    public async Task Email_change_renews_secrets_and_mail_errors_go_on_locked_users()
    {
        await StartAsync();
        var invited = await Us.CreateUserAsync(U("m@x.com", "L1"), Ct);
        // A mail error can be set on a user still Locked after its invitation.
        await Us.SetMailErrorAsync(invited!.UserId, "bad", Ct);
        Assert.Equal("bad", (await Us.GetAsync(U("m@x.com"), Ct))!.MailError);
        var active = await Us.UnlockUserAsync(Pw("m@x.com", "Pw-1", "L1"), Ct);
        // Unlocking clears the mail error; an Active user refuses a new one, and an unknown id
        // throws ArgumentException.
        Assert.Null(active!.MailError);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Us.SetMailErrorAsync(active.UserId, "x", Ct));
        await Assert.ThrowsAsync<ArgumentException>(() => Us.SetMailErrorAsync(999, "x", Ct));

        // The new address is given with a capital letter; the id stays and Username takes the
        // address as given.
        await Us.ChangeUserEmailAsync(active.UserId, "N@x.com", Ct);
        var changed = await Us.GetAsync(U("N@x.com"), Ct);
        Assert.Equal((active.UserId, "N@x.com"), (changed!.UserId, changed.Username));
        // Token and cookie secret are renewed on the change.
        Assert.NotEqual((active.Token, active.CookieSecret), (changed.Token, changed.CookieSecret));
        // The unchanged password signs in under the new address written in lower case.
        Assert.Equal(200, (int)(await Sv.CreateClient("n@x.com", "Pw-1").GetAsync(Page)).StatusCode);

        // An unknown id throws NotFoundException, while a Windows user throws
        // UserNotFoundException and takes no mail error.
        await Assert.ThrowsAsync<NotFoundException>(() => Us.ChangeUserEmailAsync(999, "z@x.com", Ct));
        var windows = (await Us.GetOrCreateUserAsync(new WindowsUser("S-1", "bob"), Ct)).ServerUser;
        await Assert.ThrowsAsync<UserNotFoundException>(() => Us.ChangeUserEmailAsync(windows.UserId, "z@x.com", Ct));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Us.SetMailErrorAsync(windows.UserId, "x", Ct));
    }

    [Fact]
    public async Task Get_or_create_finds_own_users_and_makes_windows_users()
    {
        await StartAsync();
        var invited = await Us.CreateUserAsync(U("g@x.com", "L"), Ct);
        // The lookup matches whatever the case, reports Existed, and stores the spelling it was
        // given as Username.
        var found = await Us.GetOrCreateUserAsync(U("G@x.com"), Ct);
        Assert.Equal((true, invited!.UserId, "G@x.com"), (found.Existed, found.ServerUser.UserId, (await Us.GetAsync(U("g@x.com"), Ct))!.Username));
        // Own users are only looked up here, never created, so an unknown one throws.
        await Assert.ThrowsAsync<UserNotFoundException>(() => Us.GetOrCreateUserAsync(U("nobody@x.com"), Ct));

        // No domain: no display name. No seat left: archived.
        var made = await Us.GetOrCreateUsersAsync([new WindowsUser("S-1-7", "bob"), U("g@x.com")], Ct);
        // The Windows user is keyed by its first constructor value, gets an empty display name and
        // is archived for lack of a seat.
        Assert.Equal(("Windows", "S-1-7", "bob", "", Archived), (made[0].UserType, made[0].UserKey, made[0].Username, made[0].DisplayName, made[0].Status));
        // The own user in the same batch is the invited one found again.
        Assert.Equal(invited.UserId, made[1].UserId);

        // Each request has its own UserService; the lock is shared.
        var requests = await Task.WhenAll(Enumerable.Range(0, 6).Select(_ => Sv.SignInAsync(Admin)));
        // Six concurrent get-or-create calls for the same new Windows user, each through its own
        // service, still store one record.
        await Task.WhenAll(requests.Select(a => a.Resolve<UserService>().GetOrCreateUserAsync(new WindowsUser("S-1-8", "eve"), Ct)));
        Assert.Single(await Sv.Resolve<IUserDatabase>().GetAllUsersAsync(Ct), a => a.UserKey == "S-1-8");
    }

    [Fact]
    public async Task Closing_deactivates_and_deleting_removes_all_references()
    {
        await StartAsync();
        var (db, teams, leaves, notes) = (Sv.Resolve<IUserDatabase>(), Sv.Resolve<TeamDatabase>(), Sv.Resolve<LeaveDatabase>(), Sv.Resolve<NotificationService>());
        // Deactivating blocks sign-in at once.
        var closed = await Us.DeactivateAsync(await ActiveAsync("c@x.com"), Ct);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Sv.CreateClient("c@x.com", "Pw-1").GetAsync(Page)).StatusCode);
        // Deactivation clears token and cookie secret and sets HiddenSinceDate, which closing then
        // keeps unchanged.
        Assert.Equal((null, null, closed.HiddenSinceDate), (closed.Token, closed.CookieSecret, (await Us.CloseUserAsync(closed, Ct))!.HiddenSinceDate));
        Assert.NotNull(closed.HiddenSinceDate);

        // gone gets references in every store DeleteAsync must clear: a role, a timeline, a leave
        // with a notification, team membership, a custom work time, a User-scope setting and a
        // screenshot folder; Admin gets matching ones that must stay.
        var gone = await FoundationTests.AddUserAsync(Sv, "gone@x.com", "pw", ServerRole.Administrator);
        var (timelines, env) = (Sv.Resolve<ITimelineService>(), new SystemEnvironment("e", "m", "os"));
        foreach (var (key, owner) in new[] { ("tl-gone", gone.UserId), ("tl-admin", Admin.UserId) })
            await timelines.CreateTimelineAsync(CreateTimeline.ServerMaster(key, null, env, owner, null, TimelineSchema.Create("t"), null, env), Ct);
        var leave = await leaves.SaveAsync(Leave.CreateNew(gone.UserId, 1, default, default, LeaveApprovalStatus.NotRequired, null), Ct);
        await notes.AddAsync(gone.UserId, "x", leave.Id, null, Ct);
        await teams.SaveAsync(new Team { Name = "t", Members = [new(gone.UserId), new(Admin.UserId)] }, Ct);
        await SetAsync(u => u.SetWorkTimeCustomWorkTime([new(gone.UserId, 4), new(Admin.UserId, 6)]));
        SettingsScope[] scopes = [SettingsScope.Global, new("User", gone.UserId.ToString())];
        await SetAsync(u => u.Set("screenshots.blur", true), scopes);
        var folder = Directory.CreateDirectory(Path.Combine(Data, "Screenshots", gone.UserId.ToString())).FullName;
        File.WriteAllText(Path.Combine(folder, "1.jpg"), "x");

        await Us.DeleteAsync(gone.UserId, Ct);

        // Every reference to gone is removed, while Admin's timeline, membership, team place and
        // work time stay.
        Assert.Equal(["tl-admin"], (await timelines.GetTimelinesAsync(Ct)).Select(a => a.TimelineKey));
        Assert.Equal([Admin.UserId], (await Sv.Resolve<ServerRoleDatabase>().GetMembersAsync(Ct)).Select(a => a.UserId));
        Assert.Empty(await leaves.GetAllAsync(Ct));
        Assert.Empty(await notes.GetAllForUserAsync(gone.UserId, Ct));
        Assert.Equal([new TeamMember(Admin.UserId)], Assert.Single(await teams.GetAllAsync(Ct)).Members);
        Assert.Equal([new CustomWorkTime(Admin.UserId, 6)], Sv.Resolve<GlobalAppSettings>().GetSnapshotForGlobalScope().GetWorkTimeCustomWorkTime());
        Assert.False(Directory.Exists(folder));
        // The user's settings scope no longer holds the value.
        Assert.Null(Sv.Resolve<GlobalAppSettings>().GetSnapshot(scopes).Get<bool?>("screenshots.blur"));
        Assert.DoesNotContain(await db.GetAllUsersAsync(Ct), a => a.UserId == gone.UserId);

        var marked = await FoundationTests.AddUserAsync(Sv, "marked@x.com", "pw", ServerRole.Administrator);
        // Saving the result of Delete() only marks the user; the removal below drops it entirely.
        await db.SaveAsync(marked.Delete(), Ct);
        await Us.RemoveAllDeletedUserReferencesAsync(Ct);
        // Only Admin and the closed user remain, in id order, so closing does not remove a user.
        Assert.Equal([Admin.UserId, closed.UserId], (await db.GetAllUsersAsync(Ct)).Select(a => a.UserId));
    }

    [Fact]
    public async Task Seats_follow_the_licence_and_operation_queries_agree()
    {
        // Admin is archived here, so the one seat is still free.
        await StartAsync(true);
        // One seat: archived users count towards the limit, not towards adding.
        Assert.Equal((true, true), (await Us.CanAddUserAsync(Ct), await Us.IsUserCountBelowLicenseLimitAsync(Ct)));
        // With the seat free, Admin may unarchive itself besides Edit and ChangeEmail.
        Assert.Equal("Edit,ChangeEmail,Unarchive", Ops(await Us.GetAllowedOperationsAsync(Admin, Admin.UserId, Ct)));
        var invited = (await Us.CreateUserAsync(U("i@x.com", "L"), Ct))!;
        // The invitation takes the seat, so nothing more can be added.
        Assert.Equal((false, false), (await Us.CanAddUserAsync(Ct), await Us.IsUserCountBelowLicenseLimitAsync(Ct)));

        var all = await Us.GetOperationsAsync(Admin.UserId, [Admin, invited], Ct);
        // Admin's own list loses Unarchive now that no seat is free; the invited user may also be
        // re-invited, archived or deleted.
        Assert.Equal(("Edit,ChangeEmail", "Edit,ChangeEmail,ResendInvitation,Archive,Delete"), (Ops(all[Admin.UserId]), Ops(all[invited.UserId])));
        // The batch query returns the same sets as the per-user map.
        Assert.Equal(all.Select(a => (a.Key, Ops(a.Value))), (await Us.GetAllowedOperationsAsync([Admin, invited], Admin.UserId, Ct)).Select(a => (a.Key, Ops(a.Value))));
        // Each single-operation check agrees with those sets for every ServerUserOperation.
        foreach (var operation in Enum.GetValues<ServerUserOperation>())
            Assert.Equal((all[invited.UserId].Contains(operation), all[Admin.UserId].Contains(operation)),
                (await Us.CheckAllowedOperationsAsync(invited, Admin.UserId, operation, Ct), await Us.GetUserAllowedOperationAsync(Admin, operation, Admin.UserId, Ct)));
        await SetAsync(u => u.Set("authentication.type", "Windows"));
        // Under Windows authentication ResendInvitation and ChangeEmail drop out for the invited
        // user.
        Assert.Equal("Edit,Archive,Delete", Ops(await Us.GetAllowedOperationsAsync(invited, Admin.UserId, Ct)));

        // A trial: the stand-in's 0 seats.
        await Sv.Resolve<LicenseWriter>().Set(LicenseInfo.Parse("trial")!, Ct);
        await Sv.Resolve<IUserDatabase>().SaveAsync(invited.Archive(), Ct);
        Assert.False(await Us.CanAddUserAsync(Ct));
    }

    [Fact]
    public async Task Duplicates_are_renamed_and_directory_changes_nothing_here()
    {
        await StartAsync();
        var db = Sv.Resolve<IUserDatabase>();
        // Four users whose names are equal when case is ignored, the third of them hidden, saved
        // straight to the database.
        foreach (var (key, name, hidden) in new[] { ("k1", "Dup", (DateTime?)null), ("k2", "dup", null), ("k3", "dup", DateTime.UtcNow), ("k4", "DUP", null) })
            await db.SaveAsync(new ServerUser { UserKey = key, Username = name, HiddenSinceDate = hidden }, Ct);

        await Us.RenameDuplicateUsernamesAsync(Ct);
        var all = await db.GetAllUsersAsync(Ct);
        // By id, k1 keeps Dup, k2 becomes dup_old, the hidden k3 keeps dup, and k4 becomes
        // DUP_old1.
        Assert.Equal(["admin@x.com", "Dup", "dup_old", "dup", "DUP_old1"], all.Select(a => a.Username));

        // Reading names from the directory changes no user here, under the default authentication
        // type or under Windows.
        await Us.UpdateNamesFromActiveDirectoryAsync(all, Ct);
        await SetAsync(u => u.Set("authentication.type", "Windows"));
        await Us.UpdateNamesFromActiveDirectoryAsync(all, Ct); // no domain
        Assert.Equal(all, await db.GetAllUsersAsync(Ct));
    }
}
