namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

public class PrivacyAndNotificationsSettings
{
	public bool ShowTrayIcon { get; set; } = true;
	public bool ComingFromAwayNotification { get; set; }
}

public class DatabaseSettings
{
	public string Password { get; set; }
}

public class GeneralSettings
{
	public bool AllowEdit { get; set; }
}

public class TrackingSettings
{
	public bool AllowOffTheRecord { get; set; }
	public int AwayWhenInactiveFor { get; set; }
	public bool TrackPrivateBrowsing { get; set; }
	public Schedule Schedule { get; set; }
	public TrackingListsDto TrackingLists { get; set; }
}

/// <summary>
/// Days on which tracking is on, each with the intervals when it is.
/// </summary>
public class Schedule
{
	public Day[] Days { get; set; }
}

/// <param name="Weekday">0 = Sunday … 6 = Saturday, as the setup form posts it.</param>
public record Day(int Weekday, TrackingEnabledDto[] Intervals);

/// <param name="From">Start of tracking, "hh:mm".</param>
/// <param name="To">End of tracking, "hh:mm".</param>
public record TrackingEnabledDto(string From, string To);

/// <summary>
/// A whitelist tracks only what it names; a blacklist tracks all but what it names.
/// </summary>
public class TrackingListsDto
{
	public bool IncludeChildProcesses { get; set; }
	public string[] ProcessWhitelist { get; set; }
	public string[] ProcessBlacklist { get; set; }
	public string[] WebsiteWhitelist { get; set; }
	public string[] WebsiteBlacklist { get; set; }
}

public class ScreenshotsSettings
{
	public bool EnableScreenshots { get; set; }
}

public class LicensingSettings
{
	/// <summary>
	/// "trial", "name:key", or the setup page's two-line form "name\nkey".
	/// </summary>
	public string License { get; set; }
}

public class AutomaticVersionCheckSettings
{
	public bool Enabled { get; set; } = true;
}

public class PathsSettings
{
	public string DataDir { get; set; }
}
