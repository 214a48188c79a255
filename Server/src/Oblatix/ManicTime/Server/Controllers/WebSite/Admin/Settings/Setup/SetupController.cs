using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using JsonSerializerSettings = Newtonsoft.Json.JsonSerializerSettings;
using NullValueHandling = Newtonsoft.Json.NullValueHandling;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    /// <summary>
    /// All actions sit under ui-api/setup, and Get and Post share the empty route, so only the HTTP
    /// verb tells them apart.
    /// </summary>
    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;

        public SetupController(IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings, IUserDatabase userDatabase)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public DeploymentFileDto Get()
        {
            // Requires the CreateSetup operation before any settings are read.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
            var result = _globalAppSettings.GetSnapshot().GetDeploymentContent();
            result.LogAllPropertiesOfObject(true);
            return result;
        }

        [Authorize]
        [HttpGet]
        [Route("checkUser")]
        public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword,
            CancellationToken cancellationToken)
        {
            // A token authorized for ModifyNotAllowed gets Success without any check, which
            // matches Post skipping the save for such tokens.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
                return ClientValidStatus.Success;

            try
            {
                // A null or empty username is rejected before the settings are read.
                if (string.IsNullOrEmpty(clientUsername)) return ClientValidStatus.Invalid;

                var settings = _globalAppSettings.GetSnapshot();
                if (settings.AuthenticationType() != "ManicTime")
                {
                    // For example, "CORP\jane" splits into domain "CORP" and user "jane", while
                    // "jane" or "a\b\c" returns Invalid.
                    var parts = clientUsername.Split('\\');
                    if (parts.Length != 2) return ClientValidStatus.Invalid;
                    // Without a password update, the submitted password is ignored and the stored
                    // one is validated instead, so a re-check confirms the saved credentials; a
                    // missing deployment or Server section yields null.
                    if (!updateClientPassword)
                    {
                        var deployment = settings.GetDeploymentContent();
                        deployment.LogAllPropertiesOfObject(false);
                        clientPassword = deployment?.Server?.Password;
                    }

                    using PrincipalContext pc = new(ContextType.Domain, parts[0]);
                    // Validates against the domain named before the backslash; any exception from
                    // contacting it falls to the catch and reports Invalid.
                    return pc.ValidateCredentials(parts[1], clientPassword)
                        ? ClientValidStatus.Success
                        : ClientValidStatus.Invalid;
                }

                // The key is lowercased, so "Jane" and "jane" send the same query.
                var users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()),
                    cancellationToken);
                if (users.Length == 0) return ClientValidStatus.Invalid;

                // Invalid2 separates a user that exists but has every match locked from an unknown
                // user (Invalid); more than one unlocked match makes SingleOrDefault throw, which
                // the catch turns into Invalid.
                var user = users.SingleOrDefault(a => a.LockSecret == null);
                return user != null ? ClientValidStatus.Success : ClientValidStatus.Invalid2;
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as a status, never thrown to the caller.
                ApplicationLog.WriteError(ex);
                return ClientValidStatus.Invalid;
            }
        }

        [Authorize]
        [HttpPost]
        [Route("")]
        public async Task<object> Post([FromForm] SetupPostViewModel model, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            // Starts from an empty DTO, so sections the form does not fill stay null and are left
            // out of the JSON below.
            var result = new DeploymentFileDto();
            // A data path is written only when the option is "custom" and a folder is given.
            if (model.DataFolderOption == "custom")
                if (!string.IsNullOrEmpty(model.DataFolder))
                    result.Paths = new Server.ClientSettings.Dto.ClientSettingsPathsDto
                    {
                        DataDir = model.DataFolder
                    };

            // A whitespace-only URL counts as absent, so no Server section is written.
            if (!string.IsNullOrEmpty(model.ServerUrl?.Trim()))
            {
                Server.ClientSettings.Dto.ClientSettingsServerDto server = new()
                {
                    Url = model.ServerUrl.Trim()
                };
                // Under ManicTime authentication the file carries the user's token as AccessToken
                // instead of a password; it is null when no unlocked user matches.
                if (_globalAppSettings.GetSnapshot().AuthenticationType() == "ManicTime")
                {
                    if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                    {
                        server.Username = model.ClientUsername.Trim();

                        var users = await _userDatabase.GetAsync(
                            UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", server.Username.ToLower()),
                            CancellationToken.None);

                        var user = users.SingleOrDefault(a => a.LockSecret == null);
                        server.AccessToken = user != null ? user.Token : null;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                    {
                        server.Username = model.ClientUsername.Trim();
                        if (!string.IsNullOrEmpty(server.Username))
                        {
                            // With UpdateClientPassword the form password is taken as is;
                            // otherwise the stored password is carried over, so saving again
                            // without retyping keeps it.
                            if (model.UpdateClientPassword)
                            {
                                server.Password = model.ClientPassword;
                            }
                            else
                            {
                                var serverDeploymentPropsInAppSettings =
                                    _globalAppSettings
                                        .GetSnapshot()
                                        .GetDeploymentContent();

                                serverDeploymentPropsInAppSettings.LogAllPropertiesOfObject(false);

                                server.Password = serverDeploymentPropsInAppSettings?.Server?.Password;
                            }
                        }
                        else
                            server.Password = null;
                    }
                }

                result.Server = server;
            }

            result.LogAllPropertiesOfObject();
            // Set after logging, so it appears in both the stored and the downloaded file.
            result._override = "forbid";

            // Tokens authorized for ModifyNotAllowed still get the file but leave the stored
            // settings unchanged.
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            {
                var updater = await _globalAppSettings
                    .GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                // The commit must run inside the using block, before the updater is disposed.
                using (updater)
                {
                    updater.SetDeploymentContent(result);
                    await updater.CommitAsync(CancellationToken.None);
                }
            }

            Response.ContentType = MediaTypes.ApplicationJson;
            // Makes the browser download the body as ManicTimeTrackerSettings.json, serialized
            // indented, in camelCase and without null properties.
            Response.Headers.Add("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
            return Json(result, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            });
        }
    }

    /// <summary>
    /// Bound from form fields by Post; UpdateClientPassword decides whether ClientPassword replaces
    /// the stored password.
    /// </summary>
    public class SetupPostViewModel
    {
        public string ServerUrl { get; set; }
        public string DataFolderOption { get; set; }
        public string DataFolder { get; set; }
        public string LogOnAs { get; set; }
        public string ClientUsername { get; set; }
        public string ClientPassword { get; set; }
        public bool UpdateClientPassword { get; set; }
        public bool UpdatePassword { get; set; }
        public bool LogOnAsFollowingMtAuth { get; set; }
        public string ClientUsernameMtAuth { get; set; }
    }
}
