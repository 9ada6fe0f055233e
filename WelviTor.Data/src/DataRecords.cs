/*
 * Immutable records describe an imported dataset: hashes and sizes of the source file and its
 * payload, a summary of the event stream, and a manifest tying these to metadata, format and
 * layout. A verified dataset pairs that manifest with its stream file.
 */
using WelviTor.Engine;
using WelviTor.StrategyHost;
using System.Text.Json.Serialization;

namespace WelviTor.Data;

public sealed record SourceEvidence(
    string FileName,
    string Sha256,
    long Bytes,
    string PayloadSha256,
    long PayloadBytes)
{
    /// <summary>
    /// Each optional evidence block is left out of JSON when null, so a record without it
    /// serializes with no such key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BinaryConversionEvidence? Conversion { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DatasetRevisionEvidence? Revision { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImportQualityEvidence? Quality { get; init; }
}
public sealed record EventEvidence(
    string Sha256,
    long Bytes,
    long Rows,
    long Count,
    DateTimeOffset FirstUtc,
    DateTimeOffset LastUtc);
public sealed record DatasetManifest(
    int SchemaVersion,
    string ConverterVersion,
    string DatasetId,
    DatasetMetadata Metadata,
    DataFormat Format,
    CsvLayout Layout,
    string ArchiveEntry,
    SourceEvidence Source,
    EventEvidence Events,
    DateTimeOffset ImportedUtc)
{
    /// <summary>Accepts a manifest carried in a stored record only when it still matches its identity.</summary>
    public static DatasetManifest FromProtocol(DatasetManifest manifest) => DataProtocol.ValidateManifest(manifest);
}
public sealed record VerifiedDataset(
    DatasetManifest Manifest,
    StreamFile Stream)
{
    /// <summary>
    /// Stays null unless an initializer sets it.
    /// </summary>
    public long? StoredEventBytes { get; init; }
}
