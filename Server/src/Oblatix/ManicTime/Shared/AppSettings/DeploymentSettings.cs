using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// The desktop trackers' settings: the setup page's file and the obsolete setup page's file,
    /// which also holds the licence.
    /// </summary>
    public static partial class GlobalAppSettingsExtensions
    {
        private const string DeploymentContentKey = "setup.deploymentContent";
        private const string ClientSettingsKey = "clientSettings";

        public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot)
            => snapshot.Get<DeploymentFileDto>(DeploymentContentKey);

        public static void SetDeploymentContent(this IGlobalAppSettingsUpdater updater, DeploymentFileDto value)
            => updater.Set(DeploymentContentKey, value);

        /// <summary>
        /// Null when none is stored.
        /// </summary>
        public static JsonDeploymentFile GetDeploymentFile(this IGlobalAppSettingsSnapshot snapshot)
            => snapshot.Get<JsonDeploymentFile>(ClientSettingsKey);

        public static void SetDeploymentFile(this IGlobalAppSettingsUpdater updater, JsonDeploymentFile value)
            => updater.Set(ClientSettingsKey, value);

        /// <summary>
        /// The stored deployment file, read as JSON; DeserializeGlobal turns it into the file.
        /// </summary>
        public static ClientSettingsJson GetClientSettings(this IGlobalAppSettingsSnapshot snapshot)
            => new(snapshot.Get<JToken>(ClientSettingsKey));

        /// <summary>
        /// Stores the licence in the deployment file, where the obsolete setup page stores it too.
        /// </summary>
        public static void SetClientSettingsLicense(this IGlobalAppSettingsUpdater updater, string license)
        {
            var file = updater.GetDeploymentFile() ?? new JsonDeploymentFile();
            file.Licensing ??= new LicensingSettings();
            file.Licensing.License = license;
            updater.SetDeploymentFile(file);
        }
    }

    public record ClientSettingsJson(JToken? Json)
    {
        /// <summary>
        /// The stored deployment file, or a new, empty one when none is stored.
        /// </summary>
        public JsonDeploymentFile DeserializeGlobal()
            => Json?.ToObject<JsonDeploymentFile>(JsonSerializer.Create(JsonSettings.Default)) ?? new JsonDeploymentFile();
    }
}
