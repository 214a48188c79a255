using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

/// <summary>
/// The desktop trackers' settings as the obsolete setup page stores them (settings key
/// "clientSettings"). Database, Paths and Server stay null until set; DeploymentFileSanitizer.Normalize
/// fills them.
/// </summary>
public class JsonDeploymentFile
{
	public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; } = new();
	public DatabaseSettings Database { get; set; }
	public GeneralSettings General { get; set; } = new();
	public TrackingSettings Tracking { get; set; } = new();
	public ScreenshotsSettings Screenshots { get; set; } = new();
	public LicensingSettings Licensing { get; set; } = new();
	public AutomaticVersionCheckSettings AutomaticVersionCheck { get; set; } = new();
	public PathsSettings Paths { get; set; }
	public SettingsServer Server { get; set; }

	/// <summary>
	/// The XML settings of the older trackers carrying the same options. Fills the file's missing
	/// sections first. Only the first interval of each scheduled day is kept, as those trackers
	/// have one per day; a server without a URL gives no Server element.
	/// </summary>
	public static ManicTimeSettings CreateManicTimeSettingsFromJson(JsonDeploymentFile file)
	{
		DeploymentFileSanitizer.Normalize(file);
		var lists = file.Tracking.TrackingLists;
		return new ManicTimeSettings
		{
			Upgrade = new ManicTimeSettingsUpgrade { Check = file.AutomaticVersionCheck.Enabled },
			General = new ManicTimeSettingsGeneral
			{
				License = file.Licensing.License,
				DataDir = file.Paths.DataDir,
				DatabasePassword = file.Database.Password,
				ShowTrayIcon = file.PrivacyAndNotifications.ShowTrayIcon,
				ShowAwayView = file.PrivacyAndNotifications.ComingFromAwayNotification,
				AllowUserSettingsEdit = file.General.AllowEdit
			},
			Tracking = new ManicTimeSettingsTracking
			{
				AllowOffTheRecord = file.Tracking.AllowOffTheRecord,
				AwayWhenInactiveFor = file.Tracking.AwayWhenInactiveFor,
				TrackPrivateBrowsing = file.Tracking.TrackPrivateBrowsing,
				Schedule = file.Tracking.Schedule?.Days?
					.Where(a => a.Intervals is { Length: > 0 })
					.Select(a => new ScheduleDay { Day = a.Weekday, From = a.Intervals[0].From, To = a.Intervals[0].To })
					.ToArray(),
				ProcessWhitelist = lists?.ProcessWhitelist,
				ProcessBlacklist = lists?.ProcessBlacklist,
				WebsiteWhitelist = lists?.WebsiteWhitelist,
				WebsiteBlacklist = lists?.WebsiteBlacklist
			},
			Screenshots = new ManicTimeSettingsScreenshots { Enabled = file.Screenshots.EnableScreenshots },
			Server = string.IsNullOrEmpty(file.Server.Url)
				? null
				: new ManicTimeSettingsServer
				{
					Url = file.Server.Url,
					Username = file.Server.Username,
					Password = file.Server.Password,
					PublishScreenshots = file.Server.PublishScreenshots,
					SyncInterval = file.Server.SyncInterval,
					ApproveTagsType = file.Server.ApproveTagsType,
					Timelines = file.Server.Timelines?
						.Select(a => new TimelineSetting { SchemaName = a.SchemaName, Home = a.Home })
						.ToArray()
				}
		};
	}
}
