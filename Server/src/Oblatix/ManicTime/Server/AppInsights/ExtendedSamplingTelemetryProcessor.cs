/*
 * Marks chosen telemetry items for full capture by setting their sampling percentage to 100 before
 * they reach later processors in the chain. An item is chosen when it is a trace at or above a
 * severity threshold, or when its CategoryName property starts with a listed prefix. Every item,
 * marked or not, is passed on to the next processor.
 */
using System;
using System.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;
        private readonly string[] _excludedCategories;
        private readonly SeverityLevel? _excludedMinSeverityLevel;

        public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[] excludedCategories, SeverityLevel? excludedMinSeverityLevel)
        {
            // A null next processor throws here, because Process forwards every item to it
            // unconditionally.
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _excludedCategories = excludedCategories;
            _excludedMinSeverityLevel = excludedMinSeverityLevel;
        }
        
        public void Process(ITelemetry telemetry)
        {
            // Telemetry that does not support sampling carries no percentage to set, so it is only
            // forwarded.
            if (telemetry is ISupportSampling samplingTelemetry)
            {
                // Disable sampling for certain telemetries events; always send them
                if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
                {
                    samplingTelemetry.SamplingPercentage = 100;
                }
            }

            // Chain the rest of the processors
            _next.Process(telemetry);
        }

        /// <summary>
        /// Only TraceTelemetry can match here. With a Warning threshold, an Error trace matches and
        /// an Information trace does not.
        /// </summary>
        private bool IsExcludedSeverityLevel(ITelemetry telemetry)
        {
            return _excludedMinSeverityLevel.HasValue 
                   && telemetry is TraceTelemetry traceTelemetry
                   && traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel;
        }

        /// <summary>
        /// Returns false when no categories are configured, when the item has no properties, or
        /// when CategoryName is missing or blank.
        /// </summary>
        private bool IsExcludedCategory(ITelemetry telemetry)
        {
            if (_excludedCategories?.Any() == true
                && telemetry is ISupportProperties propertyTelemetry 
                && propertyTelemetry.Properties.TryGetValue("CategoryName", out var categoryName)
                && !string.IsNullOrWhiteSpace(categoryName))
            {
                // Prefix match ignoring case: "Oblatix.ManicTime" covers
                // "oblatix.manictime.Server.Host" too.
                return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
            }

            return false;
        }
    }
}
