/*
 * Turns on fixed-rate Application Insights sampling when the configured percentage lies between 0
 * and 100 inclusive, and otherwise leaves telemetry untouched. When any exclusion is set, it adds
 * ExtendedSamplingTelemetryProcessor to the sink's processor chain ahead of the sampling
 * processor, so items can be marked before sampling sees them. It then builds the chain and logs
 * the settings as JSON.
 */
using System.Linq;
using Oblatix.ManicTime.Shared;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public static class AppInsightsConfigurationExtensions
    {
        // After calling app.UseApplicationInsightsRequestTelemetry(), call this method to activate sampling
        public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
        {
            var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;
            // A null percentage or one outside 0–100, such as 150, skips all setup and returns the
            // builder unchanged.
            if (settings.Percentage != null && settings.Percentage >= 0 && settings.Percentage <= 100)
            {
                var telemetryConfiguration = app.ApplicationServices.GetService<TelemetryConfiguration>();

                // An empty but non-null category array still adds the processor. Its category
                // check then always returns false.
                if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel.HasValue)
                {
                    telemetryConfiguration.DefaultTelemetrySink.TelemetryProcessorChainBuilder.Use(next => new ExtendedSamplingTelemetryProcessor(
                        next, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
                }

                // Set fixed sampling percentage
                var excludedTypes = settings.ExcludedTypes == null ? null : string.Join(",", settings.ExcludedTypes);
                // ExcludedTypes ["Request","Exception"] becomes the single string
                // "Request,Exception".
                telemetryConfiguration.DefaultTelemetrySink.TelemetryProcessorChainBuilder.UseSampling(settings.Percentage.Value, excludedTypes: excludedTypes);

                // Must call this after specifying TelemetryProcessorChainBuilder
                telemetryConfiguration.DefaultTelemetrySink.TelemetryProcessorChainBuilder.Build();

                var logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(
                  typeof(AppInsightsConfigurationExtensions).FullName);
                logger.LogInformation("Sampling enabled: " + settings.ToJson());
            }

            return app;
        }
    }
}
