// Stand-in for the Application Insights ingestion service: the telemetry channel keeps what reaches
// the end of the processor chain on this machine, the latest items in memory, and sends nothing.
using System.Collections.Concurrent;
using Microsoft.ApplicationInsights.Channel;

namespace PriveRex.Stubs.ApplicationInsights;

public sealed class LocalTelemetryChannel : ITelemetryChannel
{
    private const int MaxItems = 1000;

    public ConcurrentQueue<ITelemetry> Items { get; } = new();

    public bool? DeveloperMode { get; set; }

    public string EndpointAddress { get; set; } = "";

    public void Send(ITelemetry item)
    {
        Items.Enqueue(item);
        while (Items.Count > MaxItems && Items.TryDequeue(out _))
        {
        }
    }

    public void Flush()
    {
    }

    public void Dispose()
    {
    }
}
