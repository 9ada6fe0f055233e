/*
 * Records that describe a data import: the CSV column layout, the dataset's metadata, size limits,
 * and the request that bundles them with a source path and format. Each optional init property is
 * left out of JSON output when it is null or, for the boolean, false.
 */
using System.Text.Json.Serialization;
using WelviTor.StrategyHost;

namespace WelviTor.Data;

public sealed record CsvLayout(
    Dictionary<string, string> Columns,
    char Delimiter = ',',
    TimestampRule? Time = null,
    BarStamp? BarStamp = null,
    long? BarIntervalTicks = null)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? SourceIdentifiers { get; init; }
    /// <summary>
    /// WhenWritingDefault drops this from JSON while it is false, so only true is written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SkipInvalidRows { get; init; }
}

public sealed record DatasetMetadata(
    string DisplayName,
    string StreamId,
    string Vendor,
    DataKind Kind,
    InstrumentConfig Instrument,
    PriceBasis PriceBasis = PriceBasis.Unspecified,
    string? FxBaseCurrency = null)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceSchema { get; init; }
}

/// <summary>
/// The defaults are 64 GiB (64L * 1024^3 = 68,719,476,736 bytes) for source and payload, 128 GiB
/// for events, 1,048,576 characters per record and 128 fields. Rows are capped only at
/// long.MaxValue. The L suffix keeps the byte products in long arithmetic.
/// </summary>
public sealed record ImportLimits(
    long MaximumSourceBytes = 64L * 1024 * 1024 * 1024,
    long MaximumPayloadBytes = 64L * 1024 * 1024 * 1024,
    long MaximumEventBytes = 128L * 1024 * 1024 * 1024,
    long MaximumRows = long.MaxValue,
    int MaximumRecordCharacters = 1024 * 1024,
    int MaximumFields = 128);

public sealed record ImportRequest(
    string SourcePath,
    DataFormat Format,
    DatasetMetadata Metadata,
    CsvLayout Layout,
    string? ArchiveEntry = null,
    ImportLimits? Limits = null)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BinaryImportOptions? Binary { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExpectedSourceSha256 { get; init; }
}
