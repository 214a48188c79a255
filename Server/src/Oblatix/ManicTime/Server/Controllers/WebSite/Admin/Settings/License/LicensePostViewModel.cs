/*
 * Request body for saving a license, where LicenseType selects "license" or "trial" in the
 * controller.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicensePostViewModel
    {
        public string? LicenseType { get; set; }
        public string? LicenseName { get; set; }
        public string? LicenseKey { get; set; }
    }
}
