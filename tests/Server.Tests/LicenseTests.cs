using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

namespace Server.Tests;

public class LicenseTests
{
    [Fact]
    public async Task Admin_stores_a_trial_while_no_key_verifies()
    {
        using var server = new ServerFactory(FoundationTests.AddAdmin);
        var admin = server.CreateClient("admin", "S3cret-pass");
        Assert.Equal("", await admin.GetStringAsync("/ui-api/license"));

        await admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" });
        var trial = JObject.Parse(await admin.GetStringAsync("/ui-api/license"));
        Assert.Equal("trial", (string?)trial["licenseType"]);
        Assert.True(trial.ContainsKey("quantity"));

        var check = JObject.Parse(await admin.GetStringAsync("/ui-api/license/check?licenseName=Acme&licenseKey=ABCD-1234"));
        Assert.Equal("Invalid", (string?)check["errorMessage"]);

        await admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "bogus" });
        Assert.Equal("trial", (string?)JObject.Parse(await admin.GetStringAsync("/ui-api/license"))["licenseType"]);

        await admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "license", licenseName = "Acme", licenseKey = "ABCD-1234" });
        Assert.Equal("", await admin.GetStringAsync("/ui-api/license"));
        Assert.Equal("Acme:ABCD-1234", server.Resolve<Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings>().GetSnapshot()
            .Get<JsonDeploymentFile>("clientSettings").Licensing.License);
    }

    [Fact]
    public async Task A_user_without_EditSettings_gets_nothing()
    {
        using var server = new ServerFactory(FoundationTests.AddAdmin);
        await FoundationTests.AddUserAsync(server, "u@x.com", "pw");
        var user = server.CreateClient("u@x.com", "pw");
        await server.CreateClient("admin", "S3cret-pass").PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" });

        Assert.Equal("", await user.GetStringAsync("/ui-api/license"));
        var check = JObject.Parse(await user.GetStringAsync("/ui-api/license/check?licenseName=Acme&licenseKey=ABCD-1234"));
        Assert.Equal(JTokenType.Null, check["errorMessage"]!.Type);
    }

    [Theory]
    [InlineData("trial", 0, null, null, "trial")]
    [InlineData(" Acme : K-1 :x", 1, "Acme", "K-1", "Acme:K-1")]
    [InlineData(":K-1", 1, "", "K-1", "")]
    public void Licence_text_parses_and_describes(string text, int kind, string? name, string? key, string described)
    {
        var license = LicenseInfo.Parse(text);
        Assert.Equal(((LicenseKind)kind, name, key), (license.Kind, license.Name, license.Key));
        Assert.Equal(described, license.Describe());
        Assert.Null(LicenseInfo.Parse("  "));
        Assert.Throws<IndexOutOfRangeException>(() => LicenseInfo.Parse("no-colon"));
    }

    [Fact]
    public void Ensure_turns_the_two_line_form_into_name_and_key()
    {
        var licensing = new LicensingSettings { License = " Acme \n ABCD-1234 " };
        DeploymentFileSanitizer.Ensure(licensing);
        Assert.Equal("Acme:ABCD-1234", licensing.License);
        var trial = new LicensingSettings { License = "trial" };
        DeploymentFileSanitizer.Ensure(trial);
        Assert.Equal("trial", trial.License);
        DeploymentFileSanitizer.Ensure(null);
    }
}
