/*
 * Records describing dataset metadata edits: revision lineage by parent id and manifest hash, a
 * manifest with its protection status, and the edit request.
 */
namespace WelviTor.Data;

public sealed record DatasetRevisionEvidence(int SchemaVersion, string Operation, string ParentDatasetId, string ParentManifestSha256);

public sealed record DatasetMetadataEditInfo(DatasetManifest Manifest, string ManifestSha256, bool IsProtected, string ProtectionReason);

public sealed record DatasetMetadataEdit(string DatasetId, string ExpectedManifestSha256, string DisplayName, string Symbol, string Vendor, TimestampRule SourceTime)
{
    /// <summary>
    /// Omitted from serialized JSON when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Currency { get; init; }
}
