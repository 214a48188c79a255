/*
 * Data holder describing one timeline for display: user, key, schema and names, last update time
 * in UTC, change counter, version, device and whether it may be deleted.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class TimelineViewModel
    {
        public string? Username { get; set; }
        public string? TimelineKey { get; set; }
        public string? SchemaName { get; set; }
        public string? DisplayName { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public int CurrentChangeId { get; set; }
        public string? Version { get; set; }
        public string? DeviceDisplayName { get; set; }
        public bool CanDelete { get; set; }
    }
}
