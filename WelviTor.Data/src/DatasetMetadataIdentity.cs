/*
 * Immutable positional records that carry a metadata revision preview and its result, plus a
 * retirement policy of dataset definitions and a receipt holding that policy and the retired
 * manifests.
 */
using System.Security.Cryptography;
using System.Text.Json;
using WelviTor.Engine;

namespace WelviTor.Data;

/// <summary>
/// Record equality compares each member, but the FirstEvents array compares by reference, so equal
/// events in separate arrays are unequal.
/// </summary>
public sealed record DatasetMetadataRevisionPreview(
    DatasetMetadataEditInfo Original,
    DatasetMetadata ProposedMetadata,
    CsvLayout ProposedLayout,
    MarketEvent[] FirstEvents,
    long EstimatedAdditionalBytes,
    bool ChangesEvents,
    bool HasChanges);

public sealed record DatasetMetadataRevisionResult(
    string PreviousDatasetId,
    DatasetManifest Dataset,
    bool Changed);

public sealed record DatasetRetirementDefinition(
    string DatasetId,
    string DisplayName,
    string SourceFileName,
    string SourceSha256,
    long SourceBytes,
    string EventSha256,
    long EventBytes);

/// <summary>
/// Definitions is likewise an array, compared by reference under record equality.
/// </summary>
public sealed record DatasetRetirementPolicy(
    string PolicyId,
    int Version,
    DatasetRetirementDefinition[] Definitions);

public sealed record DatasetRetirementEntry(
    string ManifestSha256,
    DatasetManifest Manifest);

/// <summary>
/// The receipt stores the whole Policy next to PolicySha256, and each Retired entry pairs a
/// manifest with a digest string.
/// </summary>
public sealed record DatasetRetirementReceipt(
    int SchemaVersion,
    DatasetRetirementPolicy Policy,
    string PolicySha256,
    DateTimeOffset CommittedUtc,
    DatasetRetirementEntry[] Retired);
