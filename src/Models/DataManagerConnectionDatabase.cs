namespace PriveRex.Models;

/// <summary>
/// Where a database's or container's throughput comes from. Inherited: the container shares its
/// database's throughput. None: no throughput is set (a database without shared throughput, or a
/// serverless account).
/// </summary>
public enum ThroughputMode
{
    None,
    Manual,
    Autoscale,
    Inherited
}

public class DataManagerConnectionDatabase
{
    public string Name { get; set; } = string.Empty;
    public List<DataManagerConnectionContainer> Containers { get; set; } = [];
    public ThroughputMode ThroughputMode { get; set; }
    /// <summary>
    /// Manual RU/s, or the autoscale maximum.
    /// </summary>
    public int? ConfiguredThroughputRus { get; set; }
    public string ConfiguredThroughputDisplay => ThroughputDisplay(ThroughputMode, ConfiguredThroughputRus);

    internal static string ThroughputDisplay(ThroughputMode mode, int? rus) => mode switch
    {
        ThroughputMode.Manual => $"{rus:N0}",
        ThroughputMode.Autoscale => $"Max {rus:N0}",
        ThroughputMode.Inherited => rus.HasValue ? $"Shared {rus:N0}" : "Shared",
        _ => "None"
    };
}

public class DataManagerConnectionContainer
{
    public string Name { get; set; } = string.Empty;
    public DataManagerConnectionDatabase Database { get; set; } = null!;
    /// <summary>
    /// Partition key property names without the leading slash, nested ones joined by dots.
    /// </summary>
    public List<string> PartitionKeys { get; set; } = [];
    public ThroughputMode ThroughputMode { get; set; }
    public int? ConfiguredThroughputRus { get; set; }
    public string ConfiguredThroughputDisplay => DataManagerConnectionDatabase.ThroughputDisplay(ThroughputMode, ConfiguredThroughputRus);
    /// <summary>
    /// Null: documents never expire; -1: on, with no default; otherwise seconds.
    /// </summary>
    public int? DefaultTimeToLive { get; set; }
    public string DefaultTimeToLiveDisplay => DefaultTimeToLive switch
    {
        null => "Off",
        -1 => "On (no default)",
        var seconds => $"{seconds:N0} seconds"
    };
    /// <summary>
    /// The index policy as JSON.
    /// </summary>
    public string IndexPolicy { get; set; } = string.Empty;
}
