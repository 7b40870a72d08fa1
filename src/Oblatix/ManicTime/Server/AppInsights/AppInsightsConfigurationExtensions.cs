/*
 * Installs telemetry sampling on the default Application Insights sink from
 * AppInsightsSamplingSettings, but only when a valid percentage is set. If excluded categories or
 * a minimum severity are configured, an ExtendedSamplingTelemetryProcessor is placed in the chain
 * ahead of the sampling processor, so it can mark items before sampling decides on them. The chain
 * is then built once and the settings are logged.
 */
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Oblatix.ManicTime.Shared;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>()!.Value;
        // A null Percentage also fails this pattern, so sampling stays off unless a value from 0
        // to 100 is given. Both 0 and 100 are accepted.
        if (settings.Percentage is >= 0 and <= 100)
        {
            var builder = app.ApplicationServices.GetService<TelemetryConfiguration>()!.DefaultTelemetrySink.TelemetryProcessorChainBuilder;

            if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel.HasValue)
            {
                builder.Use(next => new ExtendedSamplingTelemetryProcessor(
                    next,
                    settings.ExcludedCategories,
                    settings.ExcludedMinSeverityLevel));
            }

            // UseSampling takes excluded types as one semicolon-separated string.
            var excludedTypes = settings.ExcludedTypes == null
                ? null
                : string.Join(";", settings.ExcludedTypes);

            // Processors run in the order they were added, and Build installs the assembled chain
            // on the sink.
            builder
                .UseSampling(settings.Percentage!.Value, excludedTypes: excludedTypes)
                .Build();

            var logger = app.ApplicationServices.GetService<ILoggerFactory>()!.CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);
            logger.LogInformation("Sampling enabled: " + settings.ToJson(Newtonsoft.Json.Formatting.None));
        }

        return app;
    }
}
