/*
 * Private records holding removal batch history, snapshots of removed entries, digest-string and
 * byte-count pairs for stored content, the compact storage layout and verification entries, all
 * nested in the catalog.
 */
using System;
using System.Collections.Generic;
using WelviTor.StrategyHost;

namespace WelviTor.Data;

public sealed partial class DataCatalog
{
    private sealed record RemovalBatch(
        int Version,
        long Sequence,
        string Revision,
        RemovalHead Parent,
        string Action,
        int Count,
        DateTimeOffset CommittedUtc);

    private sealed record RemovalDescriptor(RemovalHead Head, RemovalBatch Batch);

    private sealed record RemovalSnapshot(
        RemovalHead Head,
        Dictionary<string, string> Removed,
        RemovalDescriptor[] Batches);

    private sealed record StoredBytes(string Sha256, long Bytes);

    /// <summary>
    /// Payload and PayloadInline both default to null, so an instance built without them carries no
    /// payload at all.
    /// </summary>
    private sealed record CompactStorage(
        int Version,
        StoredBytes Source,
        StoredBytes Events,
        StoredBytes? Payload = null,
        string? PayloadInline = null);

    private sealed record VerificationEntry(byte[] Dataset, ProtectedFile[] Files);
}
