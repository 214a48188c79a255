/*
 * Exercises the server's foundations end to end through a ServerFactory host: starting with or
 * without the add-administrator settings, HTTP sign-in against stored users, authorization tokens
 * built from role membership, layered settings and the cipher. AddUserAsync writes users and role
 * memberships straight to the databases, so tests can set up state without the HTTP API. Requests
 * made through CreateClient go through sign-in and authorization as a browser's would. Tests then
 * resolve services from the running host to read back what a request changed.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.PasswordPolicy;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>
/// Storage, settings, sign-in, authorization and the first administrator, through the started server.
/// </summary>
public class FoundationTests
{
    /// <summary>
    /// Configuration values that make the server add an administrator at start-up; LeaveTests
    /// passes the same dictionary and signs in with this username and password.
    /// </summary>
    public static readonly Dictionary<string, string?> AddAdmin = new() { ["AddAdmin"] = "true", ["Username"] = "admin", ["Password"] = "S3cret-pass" };

    /// <summary>
    /// Saves a user of the server's own user type with a hashed password, optionally archived and
    /// optionally a member of a role; the returned user carries the id that SaveAsync assigned.
    /// </summary>
    public static async Task<ServerUser> AddUserAsync(ServerFactory server, string username, string password, ServerRole? role = null, bool archived = false)
    {
        // The key is the lower-cased username, while Username and the display name keep the given
        // spelling; the status is 0 unless archived is set.
        var user = ServerUser.CreateNew("ManicTime", username.ToLowerInvariant(), username, username, server.Resolve<PasswordHasher>().HashPassword(password),
            null, null, null, archived ? (int)ServerUserStatus.Archived : 0, null);
        // The saved copy is kept because the membership below needs its UserId.
        user = await server.Resolve<IUserDatabase>().SaveAsync(user, CancellationToken.None);
        // With no role the user gets no membership, which leaves its token allowing nothing.
        if (role != null)
            await server.Resolve<ServerRoleDatabase>().AddMemberAsync(role, user.UserId, CancellationToken.None);
        return user;
    }

    [Fact]
    public async Task First_administrator_is_added_once_and_only_when_asked()
    {
        // The server is started three times: with the setting, with it again, and without it; the
        // repeat must not add a second administrator and the plain start must add none.
        using var server = new ServerFactory(AddAdmin);
        // CreateClient is called only for its side effect of starting the host.
        server.CreateClient();
        using (var again = server.Restart(AddAdmin))
            again.CreateClient();
        using (var plain = server.Restart())
            plain.CreateClient();

        var users = await server.Resolve<IUserDatabase>().GetAllUsersAsync(CancellationToken.None);
        // Exactly one user exists after all three starts.
        var admin = Assert.Single(users);
        Assert.Equal(("ManicTime", "admin"), (admin.UserType, admin.UserKey));
        var member = Assert.Single(await server.Resolve<ServerRoleDatabase>().GetMembersAsync(CancellationToken.None));
        // Its only role membership is in Administrator.
        Assert.Equal((ServerRole.Administrator.ServerRoleId, admin.UserId), (member.ServerRoleId, member.UserId));
    }

    [Fact]
    public async Task Sign_in_takes_the_own_users_password_and_refuses_everything_else()
    {
        using var server = new ServerFactory(AddAdmin);
        // Admin with a capital letter signs in as the stored lower-case user, so the username
        // match ignores case.
        Assert.Equal(HttpStatusCode.OK, (await server.CreateClient("Admin", "S3cret-pass").GetAsync("/ui-api/migrateBlurToClientSettings")).StatusCode);
        // A wrong password, an unknown username with a valid password, and a client sending no
        // credentials all get 401.
        foreach (var client in new[] { server.CreateClient("admin", "wrong"), server.CreateClient("nobody", "S3cret-pass"), server.CreateClient() })
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/ui-api/migrateBlurToClientSettings")).StatusCode);
        await AddUserAsync(server, "arc", "pw", archived: true);
        // An archived user with the right password still signs in; what it may then do is left to
        // authorization, so only 401 is ruled out.
        Assert.NotEqual(HttpStatusCode.Unauthorized, (await server.CreateClient("arc", "pw").GetAsync("/ui-api/migrateBlurToClientSettings")).StatusCode);
    }

    [Fact]
    public async Task Tokens_follow_roles_archived_membership_and_the_cache_age()
    {
        // Started without the administrator setting, so only the three users added below exist.
        using var server = new ServerFactory();
        server.CreateClient();
        var reader = server.Resolve<AuthorizationReader>();
        var admin = await AddUserAsync(server, "a@x.com", "pw", ServerRole.Administrator);
        var archived = await AddUserAsync(server, "b@x.com", "pw", ServerRole.Administrator, archived: true);
        var plain = await AddUserAsync(server, "c@x.com", "pw");

        var adminToken = await reader.CreateAuthorizationTokenAsync(new AuthorizationUser(admin.UserId, admin.Status, null, 0));
        // An administrator's token allows every Operation except ModifyNotAllowed.
        Assert.Equal(Enum.GetValues<Operation>().Where(a => a != Operation.ModifyNotAllowed), Enum.GetValues<Operation>().Where(adminToken!.IsAuthorized));
        var archivedToken = await reader.CreateAuthorizationTokenAsync(new AuthorizationUser(archived.UserId, archived.Status, null, 0));
        // A member whose user is archived gets only the role's PermissionsWhenMemberArchived set.
        Assert.Equal(ServerRole.Administrator.PermissionsWhenMemberArchived, Enum.GetValues<Operation>().Where(archivedToken!.IsAuthorized));
        var plainToken = await reader.CreateAuthorizationTokenAsync(new AuthorizationUser(plain.UserId, plain.Status, null, 0));
        Assert.DoesNotContain(Enum.GetValues<Operation>(), plainToken!.IsAuthorized);
        // A null user yields a null token rather than an exception.
        Assert.Null(await reader.CreateAuthorizationTokenAsync(null!));
        // Outside a request's scope the token is NotSet, which allows nothing.
        Assert.DoesNotContain(Enum.GetValues<Operation>(), server.Resolve<IAuthorizationTokenAccessor>().Token.IsAuthorized);

        // A role given now shows once the cache is older than its age (one minute), not before.
        await server.Resolve<ServerRoleDatabase>().AddMemberAsync(ServerRole.Administrator, plain.UserId, CancellationToken.None);
        // The cache still holds the memberships read before AddMemberAsync, so EditLeave is not
        // yet granted.
        Assert.False((await reader.CreateAuthorizationTokenAsync(new AuthorizationUser(plain.UserId, plain.Status, null, 0)))!.IsAuthorized(Operation.EditLeave));
        // A maximum age of zero makes any cache stale, forcing the reload that the next token
        // reflects.
        await server.Resolve<AuthorizerCache>().RefreshIfStaleAsync(TimeSpan.Zero, CancellationToken.None);
        Assert.True((await reader.CreateAuthorizationTokenAsync(new AuthorizationUser(plain.UserId, plain.Status, null, 0)))!.IsAuthorized(Operation.EditLeave));
    }

    [Fact]
    public async Task A_users_settings_scope_is_seen_by_that_users_requests_only()
    {
        using var server = new ServerFactory(AddAdmin);
        await AddUserAsync(server, "o@x.com", "pw");
        var admin = server.CreateClient("admin", "S3cret-pass");
        // The endpoint answers true while no blur value is set for the requesting user.
        Assert.True(await admin.GetFromJsonAsync<bool>("/ui-api/migrateBlurToClientSettings"));

        var settings = server.Resolve<GlobalAppSettings>();
        var adminId = (await server.Resolve<IUserDatabase>().GetAllUsersAsync(CancellationToken.None)).Single(a => a.Username == "admin").UserId;
        // Global is listed with the admin's User scope; the value lands in the User scope only, as
        // the final assert on the global snapshot shows.
        using (var updater = await settings.GetUpdaterAsync(new[] { SettingsScope.Global, new SettingsScope("User", adminId.ToString()) }, null, CancellationToken.None))
        {
            updater.Set("screenshots.blur", true);
            await updater.CommitAsync(CancellationToken.None);
        }

        // The admin's request now reads the value through its own User scope and answers false,
        // while the other user still sees nothing set.
        Assert.False(await admin.GetFromJsonAsync<bool>("/ui-api/migrateBlurToClientSettings"));
        Assert.True(await server.CreateClient("o@x.com", "pw").GetFromJsonAsync<bool>("/ui-api/migrateBlurToClientSettings"));
        Assert.True(settings.GetSnapshotForGlobalScope().Get<bool?>("screenshots.blur") == null);
    }

    [Fact]
    public async Task Migrate_blur_answers_whether_the_global_value_is_unset_and_deletes_it()
    {
        using var server = new ServerFactory(AddAdmin);
        var admin = server.CreateClient("admin", "S3cret-pass");
        using (var updater = await server.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(CancellationToken.None))
        {
            updater.Set("screenshots.blur", false);
            // The read at the end shows that this global value does not replace the lower layer's
            // one.
            updater.Set("application.releaseDate", "2030-01-01");
            await updater.CommitAsync(CancellationToken.None);
        }

        // The global value is set, so the answer is false.
        Assert.False(await admin.GetFromJsonAsync<bool>("/ui-api/migrateBlurToClientSettings"));
        // Only a POST by a user allowed to edit settings deletes it.
        await AddUserAsync(server, "o@x.com", "pw");
        // The delete action takes POST only; a GET gets 405.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await admin.GetAsync("/ui-api/migrateBlurToClientSettings/delete")).StatusCode);
        // A user without any role is refused with 403, and the next read shows the value still
        // set.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.CreateClient("o@x.com", "pw").PostAsync("/ui-api/migrateBlurToClientSettings/delete", null)).StatusCode);
        Assert.False(await admin.GetFromJsonAsync<bool>("/ui-api/migrateBlurToClientSettings"));
        // The admin's POST removes the global value, after which the answer turns to true.
        await admin.PostAsync("/ui-api/migrateBlurToClientSettings/delete", null);
        Assert.True(await admin.GetFromJsonAsync<bool>("/ui-api/migrateBlurToClientSettings"));
        // The release date is fixed by a lower layer that forbids overriding it.
        Assert.Equal("2022-10-01", server.Resolve<GlobalAppSettings>().GetSnapshot().Get<string>("application.releaseDate"));
    }

    [Fact]
    public void Later_layers_override_earlier_ones_unless_forbidden()
    {
        var target = JObject.Parse("{\"a\":{\"_bAllowOverride\":\"forbid\",\"b\":1,\"c\":1},\"d\":1}");
        // In the target, _bAllowOverride set to forbid guards key b only: b keeps 1 although the
        // layer sends its own allow marker, c is overridden to 2, and the scalar d is replaced by
        // the layer's object.
        GlobalAppSettings.MergeLayer(target, JObject.Parse("{\"a\":{\"_bAllowOverride\":\"allow\",\"b\":2,\"c\":2},\"d\":{\"e\":2}}"));
        Assert.Equal("{\"a\":{\"_bAllowOverride\":\"forbid\",\"b\":1,\"c\":2},\"d\":{\"e\":2}}", target.ToString(Newtonsoft.Json.Formatting.None));
    }

    [Fact]
    public void Cipher_round_trips_with_the_configured_key()
    {
        using var server = new ServerFactory();
        // The host is started before the static cipher is used.
        server.CreateClient();
        var encrypted = TripleDesCipher.Encrypt("secret");
        Assert.NotEqual("secret", encrypted);
        Assert.Equal("secret", TripleDesCipher.Decrypt(encrypted));
        // Hex digits are read in pairs, upper and lower case alike.
        Assert.Equal(new byte[] { 0x3E, 0x5A, 0xff }, HexDecoder.ToBytes("3E5aff"));
    }
}
