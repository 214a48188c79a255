using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

/// <summary>
/// Brings a stored deployment file into the shape its readers expect.
/// </summary>
internal static class DeploymentFileSanitizer
{
    /// <summary>
    /// Turns a licence in the setup page's two-line form ("name", newline, "key") into the
    /// "name:key" form that LicenseInfo.Parse reads. Other values, and null, stay as they are.
    /// </summary>
    public static void Ensure(LicensingSettings? licensing)
    {
        var lines = licensing?.License?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines is { Length: 2 })
            licensing!.License = $"{lines[0]}:{lines[1]}";
    }

    /// <summary>
    /// Gives each section a value, as the controllers write into them unchecked; with hideSecrets,
    /// blanks the passwords (the tracker database's and the server sign-in's).
    /// </summary>
    public static void Normalize(JsonDeploymentFile file, bool hideSecrets = false)
    {
        if (file is null)
            return;

        file.PrivacyAndNotifications ??= new();
        file.Database ??= new();
        file.General ??= new();
        file.Tracking ??= new();
        file.Screenshots ??= new();
        file.Licensing ??= new();
        file.AutomaticVersionCheck ??= new();
        file.Paths ??= new();
        file.Server ??= new();

        if (hideSecrets)
        {
            file.Database.Password = null;
            file.Server.Password = null;
        }
    }
}
