using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Server.AppInsights
{
    /// <summary>
    /// Bound from configuration; Percentage must be set and within 0 to 100 for any of these to
    /// apply.
    /// </summary>
    public class AppInsightsSamplingSettings
    {
        // Percentage of events that are captured
        public double? Percentage { get; set; }
        
        // Types of events that are excluded from sampling
        public string[] ExcludedTypes { get; set; }

        // Categories that are excluded from sampling (always captured)
        public string[] ExcludedCategories { get; set; }

        // Lowest trace severity level that is excluded from sampling (always captured)
        public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
    }
}
