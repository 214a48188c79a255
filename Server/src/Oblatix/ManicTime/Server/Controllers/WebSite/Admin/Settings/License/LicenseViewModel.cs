/*
 * Response shape for the current license; name, key and date are filled only when LicenseType is
 * "license".
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicenseViewModel
    {
        public string? LicenseType { get; set; }
        public string? LicenseName { get; set; }
        public string? LicenseKey { get; set; }
        public DateTime? FreeUpgradeExpirationDate { get; set; }
        public int? Quantity { get; set; }
    }
}
