/*
 * Tests the telemetry sampling processor and how the started server wires sampling into its
 * telemetry pipeline. The nested Collector can sit either after ExtendedSamplingTelemetryProcessor
 * or as the configuration's channel, so each test can see which items got through. The first test
 * drives the processor directly. The second starts the real program with a zero sampling
 * percentage and two excluded types, swaps in the collector as channel and pushes items through
 * the configured processors.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Server.AppInsights;
using Xunit;

namespace Oblatix.ManicTime.Server.Tests;

public class AppInsightsTests
{
    /// <summary>
    /// Collects what reaches it, as the next processor or as the channel.
    /// </summary>
    private sealed class Collector : ITelemetryProcessor, ITelemetryChannel
    {
        /// <summary>
        /// Items are kept in arrival order, so assertions can compare against an ordered list.
        /// </summary>
        public readonly List<ITelemetry> Items = [];

        public void Process(ITelemetry item) => Items.Add(item);

        public bool? DeveloperMode { get; set; }
        public string EndpointAddress { get; set; }
        public void Send(ITelemetry item) => Items.Add(item);
        public void Flush() { }
        public void Dispose() { }
    }

    /// <summary>
    /// An event whose only property is CategoryName, since the category is what the exclusion list
    /// is matched on.
    /// </summary>
    private static EventTelemetry Event(string category) => new("e") { Properties = { ["CategoryName"] = category } };

    [Fact]
    public void Processor_KeepsSevereTracesAndExcludedCategories()
    {
        var next = new Collector();
        // The category list and severity floor: traces at Warning or above, and items in the
        // listed category, are expected to get SamplingPercentage 100. The lowercase category
        // below shows the match ignores case.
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

        // Information and the unlisted category keep a null percentage. All five items still reach
        // the next processor, so here the processor marks items and drops none.
        Assert.Equal([100, 100, null, 100, null], new ISupportSampling[] { error, warning, information, excluded, other }.Select(i => i.SamplingPercentage));
        Assert.Equal(5, next.Items.Count);
    }

    [Fact]
    public async Task Start_SamplingKeepsEveryExcludedType()
    {
        // At percentage 0 every sampled item is dropped, so only the excluded Request and Trace
        // types should reach the channel.
        await using var server = await TestServer.StartAsync(null, TestServer.Key, "--AppInsights:Sampling:Percentage", "0",
            "--AppInsights:Sampling:ExcludedTypes:0", "Request", "--AppInsights:Sampling:ExcludedTypes:1", "Trace");
        var configuration = server.Get<TelemetryConfiguration>();
        var channel = new Collector();
        // The channel is replaced after start, so the pipeline's output lands in the collector.
        configuration.TelemetryChannel = channel;

        var request = new RequestTelemetry();
        var trace = new TraceTelemetry("t");
        foreach (var item in new ITelemetry[] { request, trace, Event("other") })
        {
            // Entering at index 0 sends each item through the configured processors to the
            // channel.
            configuration.TelemetryProcessors[0].Process(item);
        }

        // The plain event is neither excluded type, so at zero percent it is sampled out.
        Assert.Equal([request, trace], channel.Items);
    }
}
