using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Server.AppInsights;
using Xunit;

namespace Oblatix.ManicTime.Server.Tests;

public class AppInsightsTests
{
    private sealed class Collector : ITelemetryProcessor
    {
        public readonly List<ITelemetry> Items = [];

        public void Process(ITelemetry item) => Items.Add(item);
    }

    private static EventTelemetry Event(string category) => new("e") { Properties = { ["CategoryName"] = category } };

    [Fact]
    public void Processor_KeepsSevereTracesAndExcludedCategories()
    {
        var next = new Collector();
        var processor = new ExtendedSamplingTelemetryProcessor(next, ["Oblatix.ManicTime"], SeverityLevel.Warning);
        var error = new TraceTelemetry("e", SeverityLevel.Error);
        var warning = new TraceTelemetry("w", SeverityLevel.Warning);
        var information = new TraceTelemetry("i", SeverityLevel.Information);
        var excluded = Event("oblatix.manictime.Server.Users");
        var other = Event("Microsoft.AspNetCore");

        foreach (var item in new ITelemetry[] { error, warning, information, excluded, other })
        {
            processor.Process(item);
        }

        Assert.Equal([100, 100, null, 100, null], new ISupportSampling[] { error, warning, information, excluded, other }.Select(i => i.SamplingPercentage));
        Assert.Equal(5, next.Items.Count);
    }
}
