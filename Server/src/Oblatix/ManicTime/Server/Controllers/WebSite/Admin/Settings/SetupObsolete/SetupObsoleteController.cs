/*
 * Serves the admin setup page for client deployment settings. It reads the stored deployment file,
 * checks domain credentials, and builds a new deployment file from submitted form fields. Post
 * fills a fresh JsonDeploymentFile, using helpers for the tracking schedule and tracking lists.
 * SaveSetupSettingsJsonAsync then carries over stored passwords the caller chose not to change,
 * normalizes the file and commits it to global settings. The saved file is converted to
 * ManicTimeSettings and returned as an XML download, and every endpoint needs an authorized token.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Oblatix.ManicTime.Shared.Xml;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;

[Route("ui-api/setup-obsolete")]
public class SetupObsoleteController : Controller
{
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly GlobalAppSettings _globalAppSettings;

	public SetupObsoleteController(IAuthorizationTokenAccessor authorizationTokenAccessor,
		GlobalAppSettings globalAppSettings)
	{
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_globalAppSettings = globalAppSettings;
	}

	[Authorize]
	[HttpGet]
	[Route("")]
	public object Get(CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

		// Returns null when no deployment file is stored. Otherwise a normalized copy is converted
		// to the ManicTimeSettings shape the page edits.
		var file = GlobalAppSettingsExtensions.GetDeploymentFile(_globalAppSettings.GetSnapshot());
		if (file is null)
			return null;
		DeploymentFileSanitizer.Normalize(file, true);
		return JsonDeploymentFile.CreateManicTimeSettingsFromJson(file);
	}

	[Authorize]
	[HttpGet]
	[Route("checkUser")]
	public bool CheckUser(string clientUsername, string clientPassword, bool updateClientPassword)
	{
		// A token holding ModifyNotAllowed gets true without any domain lookup.
		var modifyNotAllowed = _authorizationTokenAccessor.Token
			.IsAuthorized(Operation.ModifyNotAllowed);
		if (modifyNotAllowed)
			return true;

		try
		{
			if (string.IsNullOrEmpty(clientUsername))
				return false;

			// Only the "DOMAIN\name" form is accepted: "DOMAIN\name" gives two parts, while "name"
			// or "A\B\C" give one or three and return false.
			var parts = clientUsername.Split('\\');
			if (parts.Length != 2)
				return false;

			// When the password is not being changed, the submitted one is ignored and the stored
			// server password is checked instead; it is null if no file or server section is
			// stored.
			if (!updateClientPassword)
			{
				var globalSettings = _globalAppSettings.GetSnapshot();
				var dataFile = GlobalAppSettingsExtensions.GetDeploymentFile(globalSettings);
				if (dataFile is not null)
					DeploymentFileSanitizer.Normalize(dataFile, false);
				clientPassword = dataFile?.Server?.Password;
			}

			// Credentials are validated against the named domain. Any failure, such as an
			// unreachable domain, is logged and falls through to false.
			using var principalContext = new PrincipalContext(ContextType.Domain, parts[0]);
			return principalContext.ValidateCredentials(parts[1], clientPassword);
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
		}

		return false;
	}

	[Authorize]
	[HttpPost]
	[Route("")]
	public async Task<object> Post(
		string licenseType, 
		string licenseName, 
		string licenseKey, 
		string serverUrl, 
		bool publishTagTimeline, 
		bool publishTagTimelineLegacy,
		bool publishComputerUsageTimeline, 
		bool publishApplicationsTimeline, 
		bool publishDocumentsTimeline, 
		bool publishScreenshots, 
		string loadTagsFromServerOption, 
		string publishInterval,
		bool hideIcon, 
		string password, 
		bool allowUserSettingsEdit, 
		bool allowUserOffTheRecord, 
		string dataFolderOption,
		string dataFolder, 
		bool checkForNewVersion, 
		int awayWhenInactiveFor, 
		bool showAwayView, 
		bool enableScreenshots,
		bool trackPrivateBrowsing, 
		bool trackingScheduleEnabled, 
		string[] trackingScheduleWeekdays, 
		string trackingScheduleFrom, 
		string trackingScheduleTo, 
		string applicationTracking, 
		string applicationsList, 
		string webSiteTracking,
		string webSitesList,
		string logOnAs,
		string clientUsername, 
		string clientPassword, 
		bool updateClientPassword, 
		bool updatePassword)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);


		// Starts from a new file, so every section not set below keeps the defaults of
		// JsonDeploymentFile.
		var file = new JsonDeploymentFile();
		//General:
		if (dataFolderOption == "custom")
		{
			if (!string.IsNullOrEmpty(dataFolder))
				file.Paths = new PathsSettings{DataDir = dataFolder};
		}

		//Client
		var settings = new ManicTimeSettings();
		if (hideIcon) 
			file.PrivacyAndNotifications.ShowTrayIcon = false;
		
		// A blank or whitespace password sets no Database section here. Unless updatePassword is
		// set, the save step still copies the stored password in.
		if (!string.IsNullOrEmpty(password?.Trim())) 
			file.Database = new DatabaseSettings{Password = password.Trim()};
		file.General.AllowEdit = allowUserSettingsEdit;
		file.Tracking.AllowOffTheRecord = allowUserOffTheRecord;

		ParseJsonTrackingSchedule(file,
			trackingScheduleEnabled, trackingScheduleWeekdays, trackingScheduleFrom, trackingScheduleTo);

		// The away notification is only enabled while the tray icon is shown.
		file.PrivacyAndNotifications.ComingFromAwayNotification = showAwayView && !hideIcon;
		ParseJsonTrackingLists(file,
			applicationTracking, applicationsList, webSiteTracking, webSitesList);

		file.Tracking.AwayWhenInactiveFor = awayWhenInactiveFor;
		file.Tracking.TrackPrivateBrowsing = trackPrivateBrowsing;

		file.Screenshots.EnableScreenshots = enableScreenshots;

		// With "license", the name and key must both be non-blank and are joined by a newline.
		// "trial" stores the literal, and any other value leaves licensing untouched.
		if (licenseType == "license")
		{
			if (!string.IsNullOrEmpty(licenseKey?.Trim()) &&
			    !string.IsNullOrEmpty(licenseName?.Trim()))
				file.Licensing.License = $"{licenseName.Trim()}\n{licenseKey.Trim()}";
		}
		else
		{
			if (licenseType == "trial") 
				file.Licensing.License = "trial";
		}

		settings.Upgrade = new ManicTimeSettingsUpgrade { Check = checkForNewVersion };
		file.AutomaticVersionCheck.Enabled = checkForNewVersion;
		
		//Server:
		if (!string.IsNullOrEmpty(serverUrl?.Trim()))
		{
			var server = new SettingsServer { Url = serverUrl.Trim() };

			var timelines = new List<SettingsServerTimelineDto>();
			if (publishTagTimeline)
			{
				// The tags timeline gets Home "server" unless the legacy option is chosen, in
				// which case Home is null.
				timelines.Add(new SettingsServerTimelineDto
				{
					Home = publishTagTimelineLegacy ? null : "server",
					SchemaName = "ManicTime/Tags"
				});
			}

			if (publishComputerUsageTimeline)
			{
				timelines.Add(new SettingsServerTimelineDto
				{
					Home = null,
					SchemaName = "ManicTime/ComputerUsage"
				});
			}

			if (publishApplicationsTimeline)
			{
				timelines.Add(new SettingsServerTimelineDto
				{
					Home = null,
					SchemaName = "ManicTime/Applications"
				});
			}

			if (publishDocumentsTimeline)
			{
				timelines.Add(new SettingsServerTimelineDto
				{
					Home = null,
					SchemaName = "ManicTime/Documents"
				});
			}

			server.Timelines = timelines.ToArray();

			server.PublishScreenshots = publishScreenshots;

			// A missing or non-numeric interval leaves SyncInterval at its default.
			if (int.TryParse(publishInterval, out var syncInterval))
				server.SyncInterval = syncInterval;

			if (loadTagsFromServerOption != "skip")
				server.ApproveTagsType = SettingsServer.ApprovedTagTypeMapper(loadTagsFromServerOption);

			// Credentials are written only for a "custom" log-on with a non-blank username. The
			// password is kept untrimmed.
			if (logOnAs == "custom")
			{
				if (!string.IsNullOrEmpty(clientUsername?.Trim()))
				{
					server.Username = clientUsername.Trim();
					server.Password = clientPassword;
				}
			}

			file.Server = server;
		}

		// CancellationToken.None is passed, so an aborted request does not cancel the commit.
		var newDeploymentFile = await SaveSetupSettingsJsonAsync(file, updatePassword, updateClientPassword,
				CancellationToken.None);
		// The download is built from the file as saved, including any passwords carried over from
		// the stored file.
		var manicTimeSettings = JsonDeploymentFile.CreateManicTimeSettingsFromJson(newDeploymentFile);

		var serializer = new MemoryXmlSerializer<ManicTimeSettings>();
		var serialize = serializer.Serialize(manicTimeSettings, false, true, true);
		var stream = new MemoryStream(new UTF8Encoding(true).GetBytes(serialize));
		Response.ContentType = MediaTypes.ApplicationXml;
		Response.Headers.Add("Content-Disposition", @"attachment; filename=ManicTimeSettings.xml");
		return stream;
	}

	private async Task<JsonDeploymentFile> SaveSetupSettingsJsonAsync(
		JsonDeploymentFile newDeploymentFile,
		bool updatePassword,
		bool updateClientPassword,
		CancellationToken cancellationToken)
	{
		// The stored file is loaded and normalized first so its passwords can be reused below.
		var previous = GlobalAppSettingsExtensions.GetDeploymentFile(_globalAppSettings.GetSnapshot());
		if (previous is not null) 
			DeploymentFileSanitizer.Normalize(previous, false);

		// When the client password is kept, it is taken from the stored file only if a username is
		// set. With no username it is cleared to null.
		if (!updateClientPassword)
		{
			if (newDeploymentFile.Server is not null)
			{
				newDeploymentFile.Server.Password = string.IsNullOrEmpty(newDeploymentFile.Server.Username)
					? null
					: previous?.Server?.Password;
			}
		}

		// The database password is replaced by the stored one, or by null if none is stored. A
		// Database section is created first when the form gave no password.
		if (!updatePassword)
		{
			newDeploymentFile.Database ??= new DatabaseSettings();
			newDeploymentFile.Database.Password = previous?.Database?.Password;
		}
		DeploymentFileSanitizer.Normalize(newDeploymentFile);
		// Tokens with ModifyNotAllowed skip storing, but the normalized file is still returned, so
		// the XML download works either way.
		if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
		{
			var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken)
				.ConfigureAwait(false);
			
			// The updater is disposed after the commit finishes or throws.
			using (updater)
			{
				updater.SetDeploymentFile(newDeploymentFile);
				await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
			}
		}

		return newDeploymentFile;
	}

	private string[] SplitTrackingList(string listText)
	{
		// A null list gives null. Otherwise the text is split into lines, empty entries are
		// dropped and each entry is trimmed.
		return listText?.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries)
			.Select(a => a.Trim()).ToArray();
	}

	private void ParseJsonTrackingSchedule(JsonDeploymentFile file, bool trackingScheduleEnabled, string[] trackingScheduleWeekdays, string trackingScheduleFrom, string trackingScheduleTo)
	{
		// A disabled schedule or no weekdays leaves Schedule unset.
		if (!trackingScheduleEnabled || trackingScheduleWeekdays is null)
			return;
		//Tracking schedule in v4 has only one interval per day, so just add the first one
		var trackFrom = TimeSpan.Parse(trackingScheduleFrom);
		var trackTo = TimeSpan.Parse(trackingScheduleTo);
		file.Tracking.Schedule = new();


		// Each weekday string is parsed as an int and gets the same single interval. For example,
		// ["1","2"] with "08:00" and "16:30" gives two Day entries, each holding 08:00–16:30.
		file.Tracking.Schedule.Days = trackingScheduleWeekdays
			.Select(a => new Day(int.Parse(a), new[] { new TrackingEnabledDto($"{trackFrom:hh\\:mm}",
				$"{trackTo:hh\\:mm}") }))
			.ToArray();
	}

	private void ParseJsonTrackingLists(JsonDeploymentFile file, string applicationTracking, string applicationsList, string webSiteTracking, string webSitesList)
	{
		// TrackingLists is only created when at least one option is not "all". Options other than
		// "only" and "except" leave their lists null.
		if (applicationTracking == "all" && webSiteTracking == "all")
			return;

		file.Tracking.TrackingLists = new TrackingListsDto{IncludeChildProcesses = false};
		if (applicationTracking == "only")
			file.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(applicationsList);
		else if (applicationTracking == "except")
			file.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(applicationsList);

		if (webSiteTracking == "only")
			file.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(webSitesList);
		else if (webSiteTracking == "except")
			file.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(webSitesList);
	}
}
