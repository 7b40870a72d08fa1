/*
 * Options for telemetry sampling. A null Percentage leaves sampling off, and each exclusion list
 * is optional.
 */
using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.ManicTime.Server.AppInsights;

public class AppInsightsSamplingSettings
{
    public double? Percentage { get; set; }

    public string[]? ExcludedTypes { get; set; }

    public string[]? ExcludedCategories { get; set; }

    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}
