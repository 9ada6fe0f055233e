using System.Text.Json.Serialization;
using WelviTor.StrategyHost;

namespace WelviTor.Research;

/// <summary>
/// One contiguous time window of streamed market data, with its event count and a SHA-256
/// identifying the slice.
/// </summary>
public sealed record SliceDescriptor(
    TimeWindow Window,
    StreamFile[] Streams,
    long Events,
    string SliceSha256)
{
    // Warmup events counted for the slice; omitted from JSON when zero.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long WarmupEvents { get; init; }
}
