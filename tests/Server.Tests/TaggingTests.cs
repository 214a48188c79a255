using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.ServerTagging.Validation;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Tags.Validation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Server.Tests;

/// <summary>
/// Covers server folders, the tag picker, server tag timelines, approved tag lists and timeline
/// error messages, each test on a fresh ServerFactory.
/// </summary>
public class TaggingTests
{
    private const string Folders = "/ui-api/analytics/serverFolders/";
    private const string Picker = "/ui-api/analytics/tagPicker/get";
    private static readonly CancellationToken None = default;
    private static readonly TimelineSchema Tag = ChangeLogSchemas.Tag;

    /// <summary>
    /// Every tag string becomes one activity running from midnight today for one hour. The machine
    /// name "pc-1" is what the error message test expects.
    /// </summary>
    private static async Task<Timeline> AddTimelineAsync(ServerFactory server, int ownerId, string environment, TimelineSchema schema, params string[] tags)
    {
        var env = new SystemEnvironment(environment, "pc-1", "linux");
        var timeline = await server.Resolve<ITimelineService>().CreateTimelineAsync(CreateTimeline.ServerMaster(Guid.NewGuid().ToString(), null, env, ownerId, null, schema, null, env), None);
        foreach (var tag in tags)
            server.Sql("INSERT INTO activities (timeline_key, name, start_time, end_time) VALUES ($1, $2, $3, $4)", timeline.TimelineKey, tag, DateTime.Today, DateTime.Today.AddHours(1));
        return timeline;
    }

    private static HttpClient Admin(ServerFactory server) => server.CreateClient("admin", "S3cret-pass");

    private static Task<HttpResponseMessage> PostAsync(HttpClient client, string actionAndQuery) => client.PostAsync(Folders + actionAndQuery, null);

    /// <summary>
    /// clearServerFolder below is called with the same type; type 9 is expected to fail.
    /// </summary>
    private static Task<HttpResponseMessage> FileAsync(HttpClient client, string folder, string tag, int type = 3)
        => PostAsync(client, $"setServerFolder?folderName={folder}&type={type}&displayKey={tag}&name={tag}");

    private static async Task<JToken> GetAsync(HttpClient client, string url) => JToken.Parse(await client.GetStringAsync(url));

    /// <summary>
    /// Level is the depth inside a combination: 0 for the first tag, 1 for the tag after it.
    /// </summary>
    private static async Task<(string?, int)[]> PickAsync(HttpClient client, string query)
        => (await GetAsync(client, Picker + query))["tags"]!.Select(a => ((string?)a["name"], (int)a["level"]!)).ToArray();

    private static Task<Category[]> Stored(ServerFactory server) => server.Resolve<ICategoryDatabase>().GetAllCategoriesAsync(None);

    private static async Task SetAsync(ServerFactory server, string key, object value, params SettingsScope[] scopes)
    {
        // With no scopes given the value goes to the global scopes; explicit scopes write a value
        // for one user.
        using var updater = await server.Resolve<GlobalAppSettings>().GetUpdaterAsync(scopes.Length == 0 ? SettingsScope.GlobalScopes : scopes, null, None);
        updater.Set(key, value);
        await updater.CommitAsync(None);
    }

    [Fact]
    public async Task Admin_files_a_tag_in_a_server_folder_a_plain_user_is_refused()
    {
        using var server = new ServerFactory(FoundationTests.AddAdmin);
        var admin = Admin(server);
        Assert.Equal("Clients", (string?)JObject.Parse(await (await FileAsync(admin, "Clients", "Project A")).Content.ReadAsStringAsync())["name"]);
        Assert.Equal("Clients", (string?)Assert.Single(await GetAsync(admin, Folders + "getAll"))["name"]);
        Assert.Equal("ManicTime/Tags", Assert.Single(Assert.Single(await Stored(server)).Groups).Key.SchemaName);

        // Clearing removes the group but keeps the folder.
        await PostAsync(admin, "clearServerFolder?type=3&displayKey=Project%20A");
        Assert.Empty(Assert.Single(await Stored(server)).Groups);
        // Display keys match trimmed and case-insensitively, so " clients " finds "Clients" and
        // "CUSTOMERS " finds "Customers".
        await PostAsync(admin, "updateServerFolder?displayKey=%20clients%20&newName=Customers");
        Assert.Equal("Customers", Assert.Single(await Stored(server)).Name);
        await PostAsync(admin, "deleteServerFolder?displayKey=CUSTOMERS%20");
        Assert.Empty(await Stored(server));

        await FoundationTests.AddUserAsync(server, "u@x.com", "pw");
        // A non-admin gets 403, and nothing is stored.
        Assert.Equal(403, (int)(await FileAsync(server.CreateClient("u@x.com", "pw"), "Mine", "X")).StatusCode);
        Assert.Empty(await Stored(server));
    }

    [Fact]
    public async Task Defaults_are_ordered_around_Neutral_and_a_group_lives_in_one_folder()
    {
        using var server = new ServerFactory(FoundationTests.AddAdmin);
        var admin = Admin(server);
        await FileAsync(admin, "unproductive", "X");
        await FileAsync(admin, "PRODUCTIVE", "Y");
        await FileAsync(admin, "My Folder", "Z");
        // Stored names keep the casing they were filed with.
        var ids = (await Stored(server)).ToDictionary(a => a.Name, a => a.CategoryId);

        var defaults = (await GetAsync(admin, Folders + "getDefaults")).Select(a => ((string?)a["name"], (int)a["order"]!, (int)a["categoryId"]!));
        // Defaults match folders case-insensitively. Neutral has no folder, so its categoryId is
        // 0.
        Assert.Equal(new[] { ("Productive", 0, ids["PRODUCTIVE"]), ("Neutral", 5, 0), ("Unproductive", 10, ids["unproductive"]) }, defaults);
        // Decoded twice: %2520 -> %20 -> space.
        Assert.Equal(ids["My Folder"], (int)(await GetAsync(admin, Folders + "getSingle?displayKey=MY%2520FOLDER"))["categoryId"]!);

        // Set again, a key moves (folder name trimmed).
        await FileAsync(admin, "  my folder ", "X");
        // X leaves "unproductive" and is appended after Z. The trimmed name matches "My Folder"
        // case-insensitively, so no new folder is made.
        var stored = (await Stored(server)).ToDictionary(a => a.Name, a => a.Groups.Select(g => g.DisplayKey));
        Assert.Equal(new[] { "Z", "X" }, stored["My Folder"]);
        Assert.Empty(stored["unproductive"]);

        // No match: no change; unknown type: failure.
        await PostAsync(admin, "updateServerFolder?displayKey=nope&newName=Renamed");
        await PostAsync(admin, "deleteServerFolder?displayKey=nope");
        Assert.False((await FileAsync(admin, "Other", "W", type: 9)).IsSuccessStatusCode);
        // Only the set of folder names is compared, so their order does not matter.
        Assert.Equal(ids.Keys.Order(), (await Stored(server)).Select(a => a.Name).Order());
    }

    [Fact]
    public async Task Tag_picker_answers_the_tags_of_a_level()
    {
        using var server = new ServerFactory(FoundationTests.AddAdmin);
        var admin = Admin(server);
        // An activity name is a combination whose tags are separated by ", ".
        await AddTimelineAsync(server, 1, "server", Tag, "Project A, Design", "Project A, Review", "Project B, Design");
        Assert.Equal(new[] { ("Project A", 0), ("Project B", 0) }, await PickAsync(admin, "?sortAscending=true"));
        Assert.Equal(new[] { ("Design", 1), ("Review", 1) }, await PickAsync(admin, "?startTags=Project%20A&sortAscending=true"));
    }

    [Fact]
    public async Task Picker_skips_labels_and_other_schemas_filters_sorts_colours()
    {
        using var server = new ServerFactory(FoundationTests.AddAdmin);
        var admin = Admin(server);
        // "#billable" is a label, and "project a" is the same tag as "Project A".
        await AddTimelineAsync(server, 1, "server", Tag, "Project A, #billable, Design", "project a, Review", "#billable", "Project B, Design, Sub");
        // Activities on a non-Tag schema never reach the picker.
        await AddTimelineAsync(server, 1, "server", ChangeLogSchemas.ComputerUsage, "Project C");

        // Without sortAscending the order is descending.
        Assert.Equal(new[] { ("Project B", 0), ("Project A", 0) }, await PickAsync(admin, ""));
        // startTags matches case-insensitively. The label between "Project A" and "Design" is
        // skipped, so Design is still level 1.
        Assert.Equal(new[] { ("Review", 1), ("Design", 1) }, await PickAsync(admin, "?startTags=PROJECT%20A"));
        // The filter matches case-insensitively: "r" keeps "Review" and drops "Design".
        Assert.Equal(new[] { ("Review", 1) }, await PickAsync(admin, "?startTags=Project%20A&filter=r"));
        // startTags is a comma-separated path, so two tags lead to level 2.
        Assert.Equal(new[] { ("Sub", 2) }, await PickAsync(admin, "?startTags=Project%20B,%20Design"));

        async Task<string> Colour(string query, string name)
            => (string)(await GetAsync(admin, Picker + query))["tags"]!.Single(a => (string?)a["name"] == name)["color"]!;
        Assert.Matches("^#[0-9A-F]{6}$", await Colour("", "Project A"));
        // A colour depends on the tag name only, not on its parent.
        Assert.Equal(await Colour("?startTags=Project%20A", "Design"), await Colour("?startTags=Project%20B", "Design"));
    }

    [Fact]
    public async Task A_user_gets_one_server_tag_timeline_of_this_environment()
    {
        using var server = new ServerFactory();
        var user = await FoundationTests.AddUserAsync(server, "u@x.com", "pw");
        using var me = await server.SignInAsync(user);
        var service = me.Resolve<ServerTagTimelineService>();
        var timeline = await service.EnsureServerTagTimelineCreatedForUserAsync(user, None);
        Assert.Equal(user.UserId, timeline.OwnerId);
        // Ensuring twice returns the same timeline rather than a second one.
        Assert.Equal(timeline.Id, (await service.EnsureServerTagTimelineCreatedForUserAsync(user, None)).Id);
        Assert.Equal(timeline.Id, (await service.GetServerTagTimelineAsync(user.UserId, None))!.Id);
        // An unknown user id gives null.
        Assert.Null(await service.EnsureServerTagTimelineCreatedForUserAsync(user with { UserId = user.UserId + 100 }, None));
        Assert.Null(await service.GetServerTagTimelineAsync(user.UserId + 100, None));

        var others = new[] { timeline, await AddTimelineAsync(server, 1, "laptop", Tag), await AddTimelineAsync(server, 1, "server", ChangeLogSchemas.ComputerUsage) };
        // The first two timelines differ only in environment. Changing the setting swaps the
        // answers, so the check reads the setting each time.
        Assert.Equal(new[] { true, false, false }, others.Select(service.IsServerTagTimeline));
        await SetAsync(server, "environment.environmentId", "laptop");
        Assert.Equal(new[] { false, true, false }, others.Select(service.IsServerTagTimeline));
    }

    [Fact]
    public async Task Approved_tags_come_from_the_list_cached_by_its_hash()
    {
        using var server = new ServerFactory();
        var user = await FoundationTests.AddUserAsync(server, "u@x.com", "pw");
        // Lines starting with "//" are dropped. Duplicates are compared case-insensitively and
        // ignoring spacing, and the first spelling is kept.
        await SetAsync(server, "tagging.tagCombinationList", new[] { "Project A, Design", "// x", "project a,design", "Project B" });
        using var me = await server.SignInAsync(user);
        var service = me.Resolve<ApprovedTagsService>();
        var first = await service.GetApprovedTagsContainerForCurrentUserAsync(None);
        Assert.Equal(new[] { "Project A, Design", "Project B" }, first.Tags.Select(a => a.TagCombination));
        // An unchanged list returns the very same container.
        Assert.Same(first, await service.GetApprovedTagsContainerForCurrentUserAsync(None));

        await SetAsync(server, "tagging.tagCombinationList", new[] { "Project C" });
        Assert.Equal(new[] { "Project C" }, (await service.GetApprovedTagsContainerForCurrentUserAsync(None)).Tags.Select(a => a.TagCombination));
    }

    [Fact]
    public async Task Own_list_wins_and_an_expired_container_reuses_parsed_tags()
    {
        using var server = new ServerFactory();
        var user = await FoundationTests.AddUserAsync(server, "u@x.com", "pw");
        // The 1200 ms delay below outlasts this max age.
        await SetAsync(server, "tagging.approvedTagsContainerCache.maxAge", 1);
        await SetAsync(server, "tagging.tagCombinationList", new[] { "Everyone" });
        // The user scope overrides the global list.
        await SetAsync(server, "tagging.tagCombinationList", new[] { "Mine, Only" }, SettingsScope.Global, new SettingsScope("User", user.UserId.ToString()));
        using var me = await server.SignInAsync(user);
        var service = me.Resolve<ApprovedTagsService>();
        var first = await service.GetApprovedTagsContainerForCurrentUserAsync(None);
        Assert.Equal("Mine, Only", Assert.Single(first.Tags).TagCombination);

        await Task.Delay(1200);
        var second = await service.GetApprovedTagsContainerForCurrentUserAsync(None);
        Assert.NotSame(first, second);
        // The container is rebuilt, but the list hash is unchanged, so the parsed tags are reused.
        Assert.Same(first.Tags[0], second.Tags[0]);
    }

    /// <summary>
    /// Tags are trimmed and empties dropped. Duplicates are case-insensitive with the first kept: "
    /// Project A ,, design, DESIGN " gives "Project A, design".
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData(" , ,", null)]
    [InlineData(" // Project A", null)]
    [InlineData(" Project A ,, design, DESIGN ", "Project A, design")]
    public void Parse_rejects_lines_without_tags(string? line, string? combination)
        => Assert.Equal(combination, ApprovedTag.Parse(line!)?.TagCombination);

    [Fact]
    public async Task Error_message_names_timeline_owner_device_and_schema()
    {
        using var server = new ServerFactory();
        var user = await FoundationTests.AddUserAsync(server, "Ann@x.com", "pw");
        var timeline = await AddTimelineAsync(server, user.UserId, "server", Tag);
        var error = new InvalidOperationException("boom");
        Task<string> Message(string key) => server.Resolve<ErrorHelper>().CreateTimelineErrorMessageAsync(error, key, None);
        // The format is key, owner username, device, schema, then the exception. An unknown key
        // gives the key alone.
        Assert.StartsWith($"Error on timeline {timeline.TimelineKey}, Ann@x.com, pc-1, ManicTime/Tags. {error}", await Message(timeline.TimelineKey));
        Assert.Equal($"Error on timeline nope. {error}", await Message("nope"));
    }
}
