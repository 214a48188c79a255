using System.Net;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class SetupTests
{
    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields)
        => new(fields.Select(a => KeyValuePair.Create(a.Key, a.Value)));

    private static async Task<XElement> PostObsoleteAsync(HttpClient client, params (string, string)[] fields)
    {
        var response = await client.PostAsync("/ui-api/setup-obsolete", Form(fields));
        Assert.Equal("attachment", response.Content.Headers.ContentDisposition?.DispositionType);
        return XElement.Parse(await response.Content.ReadAsStringAsync());
    }

    private static string V(XElement xml, string path)
        => string.Join(" ", ((IEnumerable<object>)xml.XPathEvaluate(path)).Select(a => a is XAttribute t ? t.Value : ((XElement)a).Value));

    private static HttpClient Admin(ServerFactory server) => server.CreateClient("admin", "S3cret-pass");

    [Fact]
    public async Task Setup_answers_the_tracker_file_and_stores_it()
    {
        using var server = new ServerFactory(FoundationTests.AddAdmin);
        var client = Admin(server);
        var admin = (await server.Resolve<IUserDatabase>().GetAllUsersAsync(default)).Single();

        var response = await client.PostAsync("/ui-api/setup", Form(("serverUrl", " https://mt.example/ "), ("dataFolderOption", "custom"),
            ("dataFolder", "D:\\mt"), ("clientUsername", "Admin")));
        Assert.Equal("attachment", response.Content.Headers.ContentDisposition?.DispositionType);
        var expected = JObject.FromObject(new { paths = new { dataDir = "D:\\mt" }, server = new { url = "https://mt.example/", username = "Admin", accessToken = admin.Token }, _override = "forbid" });
        Assert.Equal(expected.ToString(), JObject.Parse(await response.Content.ReadAsStringAsync()).ToString());
        var stored = JObject.Parse(await client.GetStringAsync("/ui-api/setup"));
        Assert.Equal((admin.Token, "D:\\mt"), ((string?)stored["server"]!["accessToken"], (string?)stored["paths"]!["dataDir"]));

        response = await client.PostAsync("/ui-api/setup", Form(("dataFolderOption", "default"), ("dataFolder", "D:\\mt")));
        Assert.Equal("_override", JObject.Parse(await response.Content.ReadAsStringAsync()).Properties().Single().Name);
    }

    [Fact]
    public async Task Check_user_tells_active_locked_and_unknown_users_apart()
    {
        using var server = new ServerFactory(FoundationTests.AddAdmin);
        var client = Admin(server);
        await server.Resolve<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", "inv@x.com", "inv@x.com", "Inv", null, null, null, "lock", 1, null), default);

        foreach (var (name, status) in new[] { ("ADMIN", "Success"), ("inv@x.com", "Invalid2"), ("nobody", "Invalid"), ("", "Invalid") })
            Assert.Equal($"\"{status}\"", await client.GetStringAsync($"/ui-api/setup/checkUser?clientUsername={name}"));
    }

    [Fact]
    public async Task Obsolete_setup_answers_xml_settings_and_keeps_stored_passwords()
    {
        using var server = new ServerFactory(FoundationTests.AddAdmin);
        var client = Admin(server);
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/ui-api/setup-obsolete")).StatusCode);

        var xml = await PostObsoleteAsync(client, ("serverUrl", "h"), ("publishTagTimeline", "true"), ("publishComputerUsageTimeline", "true"),
            ("loadTagsFromServerOption", "enforce"), ("publishInterval", "5"), ("password", " db-pw "), ("logOnAs", "custom"),
            ("clientUsername", " u "), ("clientPassword", "c-pw"), ("updatePassword", "true"), ("updateClientPassword", "true"),
            ("trackingScheduleEnabled", "true"), ("trackingScheduleWeekdays", "1"), ("trackingScheduleWeekdays", "5"), ("trackingScheduleFrom", "8:00"),
            ("trackingScheduleTo", "17:30"), ("applicationTracking", "only"), ("applicationsList", "a.exe\r\n\r\n b.exe \n"), ("webSiteTracking", "except"), ("webSitesList", "x.com"));
        Assert.Equal("h u c-pw 5 Enforce", V(xml, "Server/Url|Server/Username|Server/Password|Server/SyncInterval|Server/ApproveTagsType"));
        Assert.Equal("ManicTime/Tags server ManicTime/ComputerUsage", V(xml, "Server/Timelines/*/@*"));
        Assert.Equal("db-pw 1 08:00 17:30 5 08:00 17:30", V(xml, "General/DatabasePassword|Tracking/Schedule/*/@*"));
        Assert.Equal("a.exe b.exe x.com", V(xml, "Tracking/ProcessWhitelist/*|Tracking/WebsiteBlacklist/*"));

        xml = await PostObsoleteAsync(client, ("serverUrl", "h"), ("logOnAs", "custom"), ("clientUsername", "u"), ("clientPassword", "new"));
        Assert.Equal("db-pw c-pw", V(xml, "Server/Password|General/DatabasePassword"));
        var stored = JObject.Parse(await client.GetStringAsync("/ui-api/setup-obsolete"));
        Assert.Equal(("u", JTokenType.Null, JTokenType.Null), ((string?)stored["server"]!["username"], stored["server"]!["password"]!.Type, stored["general"]!["databasePassword"]!.Type));
    }

    [Fact]
    public async Task Obsolete_check_user_is_false_without_a_domain_and_here_with_one()
    {
        using var server = new ServerFactory(FoundationTests.AddAdmin);
        var client = Admin(server);
        foreach (var name in new[] { "", "user", "DOM%5Cuser" })
            Assert.Equal("false", await client.GetStringAsync($"/ui-api/setup-obsolete/checkUser?clientUsername={name}&clientPassword=pw&updateClientPassword=true"));
    }

    [Fact]
    public async Task A_user_without_CreateSetup_is_refused_and_nothing_is_stored()
    {
        using var server = new ServerFactory(FoundationTests.AddAdmin);
        await FoundationTests.AddUserAsync(server, "u@x.com", "pw");
        var user = server.CreateClient("u@x.com", "pw");
        foreach (var response in new[] { await user.GetAsync("/ui-api/setup"), await user.PostAsync("/ui-api/setup", Form(("serverUrl", "h"))),
                     await user.GetAsync("/ui-api/setup-obsolete"), await user.PostAsync("/ui-api/setup-obsolete", Form(("serverUrl", "h"))) })
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        var snapshot = server.Resolve<GlobalAppSettings>().GetSnapshotForGlobalScope();
        Assert.Equal((null, null), (snapshot.GetDeploymentContent(), snapshot.GetDeploymentFile()));
    }

    [Fact]
    public async Task Passwords_follow_the_flags_and_lists_their_options()
    {
        using var server = new ServerFactory(FoundationTests.AddAdmin);
        var client = Admin(server);
        await PostObsoleteAsync(client, ("serverUrl", "h"), ("password", "db"), ("logOnAs", "custom"), ("clientUsername", "u"), ("clientPassword", "c"),
            ("updatePassword", "true"), ("updateClientPassword", "true"));
        // No username: no client password; updatePassword without one: no database password; schedule only when enabled.
        var xml = await PostObsoleteAsync(client, ("serverUrl", "h"), ("updatePassword", "true"), ("trackingScheduleWeekdays", "1"), ("trackingScheduleFrom", "8:00"),
            ("trackingScheduleTo", "9:00"), ("applicationTracking", "all"), ("applicationsList", "a.exe"), ("webSiteTracking", "only"), ("webSitesList", " a.com\rb.com"));
        Assert.Equal("", V(xml, "Server/Password|General/DatabasePassword"));
        Assert.Equal("AllowOffTheRecord AwayWhenInactiveFor TrackPrivateBrowsing WebsiteWhitelist", string.Join(" ", xml.Element("Tracking")!.Elements().Select(a => a.Name)));
        Assert.Equal("a.com b.com", V(xml, "Tracking/WebsiteWhitelist/*"));
    }

    [Fact]
    public async Task Under_Windows_auth_the_client_password_is_kept_and_the_domain_answers_Invalid()
    {
        using var server = new ServerFactory(FoundationTests.AddAdmin);
        var client = Admin(server);
        using (var updater = await server.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default))
        {
            updater.Set("authentication.type", "Windows");
            await updater.CommitAsync(default);
        }
        await client.PostAsync("/ui-api/setup", Form(("serverUrl", "h"), ("clientUsername", "DOM\\u"), ("clientPassword", "p"), ("updateClientPassword", "true")));
        var response = await client.PostAsync("/ui-api/setup", Form(("serverUrl", "h"), ("clientUsername", "DOM\\u"), ("clientPassword", "other")));
        var file = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal(("p", null), ((string?)file["server"]!["password"], file["server"]!["accessToken"]));
        Assert.Equal("\"Invalid\"", await client.GetStringAsync("/ui-api/setup/checkUser?clientUsername=DOM%5Cu"));
    }

    [Theory]
    [InlineData(" Suggest ", ApprovedTagsType.Suggest)]
    [InlineData("ENFORCE", ApprovedTagsType.Enforce)]
    [InlineData("1", null)]
    [InlineData("Suggest,Enforce", null)]
    [InlineData(null, null)]
    public void Tag_option_maps_to_its_type(string? option, ApprovedTagsType? type) => Assert.Equal(type, SettingsServer.ApprovedTagTypeMapper(option!));

    [Fact]
    public void Normalize_fills_the_sections_and_blanks_passwords_when_asked()
    {
        var file = new JsonDeploymentFile { Tracking = null!, Database = new() { Password = "d" }, Server = new() { Url = "u", Password = "c" } };
        DeploymentFileSanitizer.Normalize(file);
        Assert.Equal(("d", "c"), (file.Database.Password, file.Server.Password));
        Assert.All(new object[] { file.Tracking, file.Paths, file.General }, Assert.NotNull);
        DeploymentFileSanitizer.Normalize(file, true);
        Assert.Equal((null, null, "u"), (file.Database.Password, file.Server.Password, file.Server.Url));
        DeploymentFileSanitizer.Normalize(null!);
    }
}
