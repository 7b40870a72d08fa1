/*
 * Marks selected telemetry items so that sampling keeps them, then forwards every item to the next
 * processor. An item is marked when it supports sampling and is either a trace at or above the
 * configured minimum severity, or carries a category starting with one of the excluded prefixes.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.AppInsights;

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    private readonly string[]? _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;

    public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories, SeverityLevel? excludedMinSeverityLevel)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _excludedCategories = excludedCategories;
        _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }

    public void Process(ITelemetry telemetry)
    {
        // Items that do not support sampling pass through unchanged.
        if (telemetry is ISupportSampling sampling)
        {
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
            {
                // Ensure Application Insights never drops/samples this telemetry item.
                sampling.SamplingPercentage = 100;
            }
        }

        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        // Only trace telemetry is checked. With a minimum of Warning, Warning, Error and Critical
        // traces are kept, while Verbose and Information traces stay subject to sampling.
        if (_excludedMinSeverityLevel.HasValue && telemetry is TraceTelemetry trace)
        {
            return trace.SeverityLevel >= _excludedMinSeverityLevel.Value;
        }

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        // Requires a non-empty prefix list and a non-blank "CategoryName" property. An item
        // without that property is never matched.
        if (_excludedCategories?.Any() == true
            &&
            telemetry is ISupportProperties props
            &&
            props.Properties.TryGetValue("CategoryName", out var catName)
            &&
            string.IsNullOrWhiteSpace(catName) == false)
        {
            // Prefix match ignoring case, so "Oblatix" matches "oblatix.ManicTime.Server".
            return _excludedCategories.Any(c => catName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
        }

        return false;
    }
}
