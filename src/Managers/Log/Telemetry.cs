using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using PriveRex.Stubs.ApplicationInsights;
using PriveRex.Utilities;

namespace PriveRex.Managers.Log;

public static class Telemetry
{
    /// <summary>
    /// The program's one telemetry client: every item passes LoggerTelemetryProcessor, which drops
    /// metrics, scrubs confidential data and adds the installation's ids, before the channel.
    /// </summary>
    public static TelemetryClient CreateClient()
    {
        var configuration = new TelemetryConfiguration { TelemetryChannel = new LocalTelemetryChannel() };
        configuration.TelemetryProcessorChainBuilder.Use(next => new LoggerTelemetryProcessor(next)).Build();
        return new TelemetryClient(configuration);
    }
}
