/*
 * Finds, recognizes and creates each user's server tag timeline, a Tag change-log timeline that
 * the timeline service looks up by a per-user single-instance key. Lookups first confirm the user
 * exists in the user database and return null otherwise.
 * EnsureServerTagTimelineCreatedForUserAsync looks the timeline up by that key and creates one,
 * with a fresh GUID as its timeline key, only when none is found. Recognition compares the
 * timeline's environment id with the device's environment id from the global app settings, and its
 * schema type name with the Tag schema's.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.ServerTagging
{
  public class ServerTagTimelineService
  {
    private readonly IUserDatabase _userDatabase;
    private readonly ITimelineService _timelineService;
    private readonly GlobalAppSettings _globalAppSettings;


    public ServerTagTimelineService(IUserDatabase userDatabase, ITimelineService timelineService, GlobalAppSettings globalAppSettings)
    {
      _userDatabase = userDatabase;
      _timelineService = timelineService;
      _globalAppSettings = globalAppSettings;
    }


    public async Task<Timeline> GetServerTagTimelineAsync(int userId, CancellationToken cancellationToken)
    {
      cancellationToken.ThrowIfCancellationRequested();
      var users = await _userDatabase.GetUsersAsync(cancellationToken, userId).ConfigureAwait(false);
      // Only an existing user gets a lookup; an unknown id returns null without touching the
      // timeline service.
      if (users.Any())
        return await _timelineService.GetTimelineBySingleInstanceKeyAsync(GenerateServerTagSingleInstanceKey(userId), cancellationToken).ConfigureAwait(false);

      return null;
    }

    public bool IsServerTagTimeline(Timeline timeline)
    {
      return IsServerTagTimeline(timeline, _globalAppSettings.GetSnapshot().GetEnvironmentEnvironmentId());
    }


    public bool IsServerTagTimeline(Timeline timeline, string deviceEnvironmentId)
    {
      return IsServerTagTimeline(timeline.EnvironmentId, timeline.Schema.Type.Name, deviceEnvironmentId);
    }


    public bool IsServerTagTimeline(string timelineEnvironmentId, string timelineSchemaName, string deviceEnvironmentId)
    {
      // Both parts must match: a Tag-schema timeline from another environment, or a
      // same-environment timeline of another schema, is not a server tag timeline.
      return timelineEnvironmentId == deviceEnvironmentId && timelineSchemaName == ChangeLogSchemas.Tag.Type.Name;
    }


    public async Task<Timeline> EnsureServerTagTimelineCreatedForUserAsync(ServerUser user, CancellationToken cancellationToken)
    {
      cancellationToken.ThrowIfCancellationRequested();
      var users = await _userDatabase.GetUsersAsync(cancellationToken, user.UserId).ConfigureAwait(false);
      if (!users.Any())
        return null;

      var environment = _globalAppSettings.GetSnapshot().GetEnvironment();
      // The current environment description built here is passed as createdFromEnvironment for the
      // new timeline.
      var environmentSystemInformation = SystemEnvironment.CreateCurrent(SystemInfo.Current, environment);
      var singleInstanceKey = GenerateServerTagSingleInstanceKey(user.UserId);
      // The ?? runs the create only when the lookup returns null.
      return await _timelineService.GetTimelineBySingleInstanceKeyAsync(singleInstanceKey, cancellationToken).ConfigureAwait(false) ??
        await CreateServerTagTimelineAsync(user, environmentSystemInformation, null, cancellationToken).ConfigureAwait(false);
    }


    public Task<Timeline> CreateServerTagTimelineAsync(ServerUser user, SystemEnvironment createdFromEnvironment, TimelineProperty[] timelineProperties, CancellationToken cancellationToken)
    {
      return CreateServerTagTimelineAsync(Guid.NewGuid().ToString(), user, createdFromEnvironment, timelineProperties, cancellationToken);
    }


    public async Task<Timeline> CreateServerTagTimelineAsync(string timelineKey, ServerUser user, SystemEnvironment createdFromEnvironment, TimelineProperty[] timelineProperties,
      CancellationToken cancellationToken)
    {
      var environment = _globalAppSettings.GetSnapshot().GetEnvironment();
      var singleInstanceKey = GenerateServerTagSingleInstanceKey(user.UserId);

      // The request is a server master timeline carrying the user's id, the single-instance key
      // and the Tag schema; the current environment is described again here, separately from
      // createdFromEnvironment.
      var create = CreateTimeline.ServerMaster(timelineKey, singleInstanceKey, SystemEnvironment.CreateCurrent(SystemInfo.Current, environment), user.UserId, null,
        ChangeLogSchemas.Tag, timelineProperties, createdFromEnvironment);

      var tag = await _timelineService.CreateTimelineAsync(create, cancellationToken).ConfigureAwait(false);
      ApplicationLog.WriteInfo($"Server tag timeline '{create.TimelineKey}' created for user '{user.UserId}, {user.Username}'.");

      return tag;
    }


    private string GenerateServerTagSingleInstanceKey(int userId)
    {
      // For user 42 the key is "tag-42", so each user id maps to exactly one key.
      return $"tag-{userId}";
    }
  }
}
