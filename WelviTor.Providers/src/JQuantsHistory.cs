/*
 * Immutable records that hold a history request, per-file capture details with optional size
 * evidence, and progress reports; they carry data and have no behavior of their own.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using WelviTor.Data;

namespace WelviTor.Providers;

/// <summary>
/// When omitted, Availability defaults to SnapshotFetchedUtc, PriceTickSize to 0.01 and
/// QuantityStep to 1.
/// </summary>
public sealed record JQuantsHistoryRequest(
    string Code,
    DateOnly From,
    DateOnly Through,
    JQuantsHistoryKind Kind,
    bool ConfirmLicensedUse,
    bool AcceptResearchConventions,
    HistoryAvailabilityMode Availability = HistoryAvailabilityMode.SnapshotFetchedUtc,
    decimal PriceTickSize = 0.01m,
    decimal QuantityStep = 1m);

public sealed record JQuantsCaptureFile(
    string EntryName,
    string PublicSource,
    string Sha256,
    long Bytes)
{
    /// <summary>
    /// A null ArchiveSize is left out of serialized JSON, so only the four positional values
    /// appear.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JQuantsArchiveSizeEvidence? ArchiveSize { get; init; }
}

public sealed record JQuantsArchiveSizeEvidence(
    long? ListedBytes,
    long? HttpContentLength,
    long CapturedBytes,
    string Verification);

/// <summary>
/// TotalBytes may be null; SourceRows and SelectedRows default to zero.
/// </summary>
public sealed record JQuantsHistoryProgress(
    string Stage,
    long CompletedBytes,
    long? TotalBytes,
    long SourceRows = 0,
    long SelectedRows = 0);
