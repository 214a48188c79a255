using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    /// <summary>
    /// The tracker settings file that the setup page hands out: where the tracker keeps its data
    /// and which server it reports to. "_override": "forbid" keeps the user from changing them.
    /// </summary>
    public class DeploymentFileDto
    {
        public ClientSettingsPathsDto Paths { get; set; }
        public ClientSettingsServerDto Server { get; set; }
        public string _override { get; set; }
    }
}
