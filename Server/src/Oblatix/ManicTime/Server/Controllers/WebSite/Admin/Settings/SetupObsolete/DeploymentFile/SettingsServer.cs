using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

public class SettingsServer
{
	public string Url { get; set; }
	public SettingsServerTimelineDto[] Timelines { get; set; }
	public bool PublishScreenshots { get; set; }
	/// <summary>
	/// How often the tracker sends its data, as posted by the setup form; null leaves the tracker's default.
	/// </summary>
	public int? SyncInterval { get; set; }
	public ApprovedTagsType? ApproveTagsType { get; set; }
	public string Username { get; set; }
	public string Password { get; set; }

	/// <summary>
	/// Maps the setup form's tag option ("suggest" or "enforce", any case) to its type; any
	/// other value gives null, which leaves the tracker's default.
	/// </summary>
	public static ApprovedTagsType? ApprovedTagTypeMapper(string option)
	{
		return option?.Trim().ToLowerInvariant() switch
		{
			"suggest" => ApprovedTagsType.Suggest,
			"enforce" => ApprovedTagsType.Enforce,
			_ => null
		};
	}
}

/// <summary>
/// A timeline the tracker publishes: Home "server" when the timeline lives on the server, null when
/// it is only published there; SchemaName e.g. "ManicTime/Tags".
/// </summary>
public class SettingsServerTimelineDto
{
	public string Home { get; set; }
	public string SchemaName { get; set; }
}
