using System.Net;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Shared.Json;
using JsonSerializer = Oblatix.ManicTime.Server.Serialization.Json.JsonSerializer;

namespace Server.Tests;

public class HostTests
{
    [Fact]
    public async Task Started_server_refuses_requests_without_credentials()
    {
        using var server = new ServerFactory();
        var response = await server.CreateClient().GetAsync("/ui-api/license");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Theory]
    [InlineData("50", true)]
    [InlineData("150", false)]
    [InlineData(null, false)]
    public async Task Sampling_is_logged_only_for_a_percentage_from_0_to_100(string? percentage, bool logged)
    {
        using var server = new ServerFactory(new() { ["AppInsightsSampling:Percentage"] = percentage, ["AppInsightsSampling:ExcludedCategories:0"] = "Server" });
        await server.CreateClient().GetAsync("/ui-api/license");
        var line = server.Log.SingleOrDefault(a => a.StartsWith("Sampling enabled: "));
        Assert.Equal(logged, line != null);
        if (logged)
            Assert.Equal("Sampling enabled: {\"Percentage\":50.0,\"ExcludedTypes\":null,\"ExcludedCategories\":[\"Server\"],\"ExcludedMinSeverityLevel\":null}", line);
    }

    [Fact]
    public void Sampling_processor_keeps_excluded_items_and_passes_every_item_on()
    {
        var passed = new List<ITelemetry>();
        var processor = new ExtendedSamplingTelemetryProcessor(new Collector(passed), new[] { "Oblatix.ManicTime" }, SeverityLevel.Warning);
        var error = new TraceTelemetry("e", SeverityLevel.Error);
        var info = new TraceTelemetry("i", SeverityLevel.Information);
        var category = new EventTelemetry("c") { Properties = { ["CategoryName"] = "oblatix.manictime.Server.Host" } };
        var other = new EventTelemetry("o") { Properties = { ["CategoryName"] = "Microsoft" } };
        var items = new ITelemetry[] { error, info, category, other };

        foreach (var item in items)
        {
            ((ISupportSampling)item).SamplingPercentage = 10;
            processor.Process(item);
        }

        Assert.Equal(new double?[] { 100, 10, 100, 10 }, items.Select(a => ((ISupportSampling)a).SamplingPercentage));
        Assert.Equal(4, passed.Count);
    }

    [Fact]
    public void Json_serializer_round_trips_with_the_default_settings()
    {
        var value = new AppInsightsSamplingSettings { Percentage = 12.5, ExcludedCategories = new[] { "A" }, ExcludedMinSeverityLevel = SeverityLevel.Error };
        var json = JsonSerializer.Serialize(value);
        var back = JsonSerializer.Deserialize<AppInsightsSamplingSettings>(json);
        Assert.Equal(json, JsonSerializer.Serialize(back));
        Assert.Equal(SeverityLevel.Error, ((AppInsightsSamplingSettings)JsonSerializer.Deserialize(json, typeof(AppInsightsSamplingSettings))).ExcludedMinSeverityLevel);
    }

    private sealed class Collector(List<ITelemetry> items) : ITelemetryProcessor
    {
        public void Process(ITelemetry item) => items.Add(item);
    }
}
