/*
 * Manages dataset retirement receipts and verified storage objects for the catalog. A retirement
 * policy is validated and sorted into a snapshot, planned and checked under control and
 * per-dataset leases, and committed as one JSON receipt per policy id and version. Every read of
 * the receipts re-verifies them against the retained manifests and lifecycle states. The catalog
 * list, warnings and identity checks all go through that read path. Shared objects are gzip files
 * addressed by hash; a bounded cache under a lock skips re-hashing while a file guard stays
 * current.
 */
using WelviTor.StrategyHost;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace WelviTor.Data;

public sealed partial class DataCatalog
{
    /// <summary>
    /// Builds replay evidence for an imported dataset by checking only the file size, not the
    /// content hash. The compressed events file is used when a storage descriptor exists; otherwise
    /// the raw events.ndjson is used. The stored hash comes from the descriptor when present, and
    /// ImportedEvidence keeps the manifest's logical hash, byte count and event count next to the
    /// stored size.
    /// </summary>
    private VerifiedDataset OpenReplayEvidence(string id, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var directory = Path.Combine(datasets, id);
        var manifest = ReadManifest(id); var storage = ReadStorage(directory, manifest);
        var path = Path.Combine(directory, storage is null ? "events.ndjson" : CompressedEventsName); CheckSafePath(path);
        // The stored size comes from the storage descriptor when one exists, because compressed
        // bytes differ from the manifest's logical byte count.
        long stored = storage?.Events.Bytes ?? manifest.Events.Bytes; if (new FileInfo(path).Length != stored) throw new InvalidDataException("Imported replay file size differs from its receipt.");
        return new VerifiedDataset(manifest, new StreamFile(manifest.Metadata.StreamId, path, storage?.Events.Sha256 ?? manifest.Events.Sha256)
        { ImportedEvidence = new(manifest.Events.Sha256, manifest.Events.Bytes, stored, manifest.Events.Count) }) { StoredEventBytes = stored };
    }

    private string RetirementDirectory => Path.Combine(lifecycle, "retirements");
    /// <summary>
    /// For example, policy "old-samples" at version 3 maps to retirements/old-samples-v3.json.
    /// ReadRetirements rejects any receipt whose file name differs from this, so there is at most
    /// one receipt per id and version.
    /// </summary>
    private string RetirementPath(DatasetRetirementPolicy policy) => Path.Combine(RetirementDirectory, policy.PolicyId + "-v" + policy.Version + ".json");

    public Task<DatasetRetirementResult> RetireProtectedAsync(DatasetRetirementPolicy policy, CancellationToken cancellationToken = default)
    {
        // The snapshot is taken before Task.Run, so invalid policy arguments throw synchronously
        // from this call rather than faulting the returned task.
        var snapshot = SnapshotRetirementPolicy(policy);
        return Task.Run(() => RetireProtected(snapshot, cancellationToken), cancellationToken);
    }
    public DatasetRetirementReceipt[] GetRetirements() { using var lease = AcquireControl(CancellationToken.None, false); return ReadRetirements(); }
    /// <summary>
    /// Turns a receipt verification failure into a single warning line instead of an exception. An
    /// empty array means every receipt verified.
    /// </summary>
    public string[] GetRetirementWarnings()
    {
        using var lease = AcquireControl(CancellationToken.None, false);
        // The receipts are read only to verify them; the result is discarded.
        try { ReadRetirements(); return []; }
        catch (Exception error) when (RetirementFailure(error)) { return ["Catalog retirement could not be verified; retirement filtering is not applied. " + error.Message]; }
    }
    /// <summary>
    /// Collects the dataset ids named in committed receipt entries. If the receipts fail
    /// verification, it returns an empty set, so nothing is filtered from the catalog, which
    /// matches the warning text above.
    /// </summary>
    private HashSet<string> RetirementIdsForCatalog()
    {
        try { return ReadRetirements().SelectMany(receipt => receipt.Retired).Select(item => item.Manifest.DatasetId).ToHashSet(StringComparer.Ordinal); }
        catch (Exception error) when (RetirementFailure(error)) { return new(StringComparer.Ordinal); }
    }
    /// <summary>
    /// Unlike the catalog filter, failures propagate here. It matches against policy definitions
    /// rather than retired entries, so identities whose directory was absent at retirement also
    /// count.
    /// </summary>
    private bool IsRetiredIdentity(string id) => ReadRetirements().Any(receipt => receipt.Policy.Definitions.Any(definition => definition.DatasetId == id));
    /// <summary>
    /// Retirement runs in three phases: plan under an exclusive control lease, verify fully without it,
    /// then recheck under a second lease before committing. Per-dataset leases held in retained
    /// span all three phases and are released only in the finally block.
    /// </summary>
    private DatasetRetirementResult RetireProtected(DatasetRetirementPolicy policy, CancellationToken token)
    {
        // The hash is computed from the sorted snapshot, so the same definitions in a different
        // input order produce the same fingerprint.
        var policyHash = PolicyHash(policy); var retained = new List<FileStream>();
        try
        {
            var plan = new List<(DatasetRetirementDefinition Definition, LifecycleState State, string Hash)>();
            using (var first = AcquireControl(token, false))
            {
                // Rejects conflicting fingerprints for the same id and version, or overlap with
                // another policy, before any dataset is touched.
                CheckExistingPolicy(ReadRetirements(), policy, policyHash);
                foreach (var definition in policy.Definitions)
                {
                    token.ThrowIfCancellationRequested();
                    var directory = Path.Combine(datasets, definition.DatasetId); CheckSafePath(directory);
                    var state = ReadState(definition.DatasetId);
                    // An absent directory is allowed only when it left no lifecycle state and no
                    // file at that path. Such identities stay in the policy but get no receipt
                    // entry.
                    if (!Directory.Exists(directory))
                    {
                        if (state is not null || File.Exists(directory)) throw new InvalidDataException("An obsolete identity has lifecycle evidence but its retained dataset directory is missing.");
                        continue;
                    }
                    if (state is not { State: "active", Protected: true }) throw new InvalidOperationException("Retirement requires verified active protected datasets. No catalog visibility was changed.");
                    var manifest = ReadManifest(definition.DatasetId); MatchRetirementDefinition(definition, manifest);
                    // The live manifest hash must equal the hash recorded in the lifecycle state
                    // at protection time.
                    var hash = HashManifest(directory); if (hash != state.ManifestSha256) throw new InvalidDataException("Protected manifest changed before retirement.");
                    // The per-dataset lease is opened before the dataset joins the plan, so every
                    // planned dataset stays leased until the finally block.
                    retained.Add(OpenLease(definition.DatasetId, false)); plan.Add((definition, state, hash));
                }
            }
            var entries = new List<DatasetRetirementEntry>();
            // Full verification runs outside the control lease. Entries follow plan order, which
            // follows the id-sorted snapshot definitions.
            foreach (var item in plan)
            {
                var dataset = Verify(item.Definition.DatasetId, token); MatchRetirementDefinition(item.Definition, dataset.Manifest);
                if (HashManifest(Path.Combine(datasets, item.Definition.DatasetId)) != item.Hash) throw new InvalidDataException("Dataset manifest changed during retirement verification.");
                entries.Add(new DatasetRetirementEntry(item.Hash, dataset.Manifest));
            }
            token.ThrowIfCancellationRequested();
            using var second = AcquireControl(token, false);
            // Repeated under the second lease because another policy may have been committed while
            // verification ran without control.
            var existing = CheckExistingPolicy(ReadRetirements(), policy, policyHash);
            var planned = plan.ToDictionary(item => item.Definition.DatasetId, StringComparer.Ordinal);
            foreach (var definition in policy.Definitions)
            {
                var hasPlan = planned.TryGetValue(definition.DatasetId, out var item);
                var directory = Path.Combine(datasets, definition.DatasetId); CheckSafePath(directory);
                var present = Directory.Exists(directory);
                // A dataset that appeared or vanished since planning, or a file now sitting at the
                // directory path, aborts the run before anything is written.
                if (present != hasPlan || File.Exists(directory)) throw new InvalidOperationException("Dataset presence changed during retirement. Refresh and retry; nothing was committed.");
                if (!present) { if (ReadState(definition.DatasetId) is not null) throw new InvalidDataException("Absent obsolete identity acquired lifecycle evidence during retirement."); continue; }
                var state = ReadState(definition.DatasetId);
                // The revision check catches lifecycle changes that leave the manifest hash the
                // same.
                if (state is not { State: "active", Protected: true } || state.Revision != item.State.Revision || HashManifest(Path.Combine(datasets, definition.DatasetId)) != item.Hash)
                    throw new InvalidOperationException("Dataset state changed during retirement. Refresh and retry; nothing was committed.");
            }
            if (existing is not null)
            {
                // SequenceEqual is order-sensitive. Both sides come from id-sorted definitions, so
                // a rerun of an identical, unchanged policy compares equal and returns
                // already_retired without writing.
                if (!existing.Retired.Select(entry => (entry.Manifest.DatasetId, entry.ManifestSha256)).SequenceEqual(entries.Select(entry => (entry.Manifest.DatasetId, entry.ManifestSha256))))
                    throw new InvalidDataException("Committed retirement evidence differs from retained files.");
                return new("already_retired", existing);
            }
            // Schema version 1 is the only version ReadRetirements accepts.
            var receipt = new DatasetRetirementReceipt(1, policy, policyHash, Now(), [.. entries]);
            token.ThrowIfCancellationRequested(); WriteRetirement(receipt, token); return new("retired", receipt);
        }
        finally { foreach (var lease in retained) lease.Dispose(); }
    }

    /// <summary>
    /// Returns the receipt with the same policy id and version, or null. For example, if "a" v1
    /// retires dataset X, then "a" v2 listing X fails as an overlap, because only an exact
    /// id-and-version match takes the fingerprint branch.
    /// </summary>
    private static DatasetRetirementReceipt? CheckExistingPolicy(DatasetRetirementReceipt[] receipts, DatasetRetirementPolicy policy, string hash)
    {
        foreach (var receipt in receipts)
        {
            if (receipt.Policy.PolicyId == policy.PolicyId && receipt.Policy.Version == policy.Version)
            { if (receipt.PolicySha256 != hash) throw new InvalidDataException("An existing retirement policy has different fingerprints."); }
            else if (receipt.Policy.Definitions.Any(old => policy.Definitions.Any(next => old.DatasetId == next.DatasetId))) throw new InvalidDataException("Dataset retirement policies overlap; no visibility change was made.");
        }
        return receipts.SingleOrDefault(receipt => receipt.Policy.PolicyId == policy.PolicyId && receipt.Policy.Version == policy.Version);
    }
    /// <summary>
    /// Loads and fully re-verifies every receipt on each call. At most 64 files of 2 MiB each are
    /// read, in ordinal file-name order. Any mismatch throws rather than skipping the receipt.
    /// </summary>
    private DatasetRetirementReceipt[] ReadRetirements()
    {
        CheckSafePath(RetirementDirectory); if (!Directory.Exists(RetirementDirectory)) return [];
        var files = Directory.EnumerateFiles(RetirementDirectory, "*.json").Order(StringComparer.Ordinal).ToArray();
        if (files.Length > 64) throw new InvalidDataException("Too many catalog retirement policies.");
        // ids spans all files, so one dataset id in two policies fails the whole read.
        var result = new List<DatasetRetirementReceipt>(); var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            CheckSafePath(file); using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > 2_097_152L) throw new InvalidDataException("Retirement receipt exceeds 2 MiB.");
            var receipt = JsonSerializer.Deserialize<DatasetRetirementReceipt>(stream, LifecycleJson) ?? throw new InvalidDataException("Retirement receipt is empty.");
            var policy = SnapshotRetirementPolicy(receipt.Policy);
            // CommittedUtc must be non-default with a zero offset, and the hash is recomputed from
            // the re-sorted snapshot, so reordered definitions in the file still verify.
            if (receipt.SchemaVersion != 1 || receipt.PolicySha256 != PolicyHash(policy) || receipt.CommittedUtc == default || receipt.CommittedUtc.Offset != TimeSpan.Zero || receipt.Retired is null || Path.GetFileName(file) != Path.GetFileName(RetirementPath(policy)))
                throw new InvalidDataException("Retirement receipt identity is invalid.");
            var covered = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in receipt.Retired)
            {
                if (entry is null) throw new InvalidDataException("Retirement entry is missing.");
                DataProtocol.ValidateDatasetId(entry.ManifestSha256); var manifest = DataProtocol.ValidateManifest(entry.Manifest);
                MatchRetirementDefinition(policy.Definitions.SingleOrDefault(item => item.DatasetId == manifest.DatasetId) ?? throw new InvalidDataException("Retired dataset is outside the recorded policy."), manifest);
                if (!covered.Add(manifest.DatasetId)) throw new InvalidDataException("Duplicate retired dataset.");
                var directory = Path.Combine(datasets, manifest.DatasetId);
                if (HashManifest(directory) != entry.ManifestSha256) throw new InvalidDataException("Retired dataset manifest is missing or changed.");
                // A retired dataset must still be active and protected with the manifest hash that
                // was committed, so any later lifecycle change invalidates every receipt.
                var state = ReadState(manifest.DatasetId); if (state is not { State: "active", Protected: true } || state.ManifestSha256 != entry.ManifestSha256) throw new InvalidDataException("Retired dataset no longer has its protected retained state.");
            }
            foreach (var definition in policy.Definitions)
            {
                if (!ids.Add(definition.DatasetId)) throw new InvalidDataException("Retirement policies contain duplicate identities.");
                var directory = Path.Combine(datasets, definition.DatasetId); CheckSafePath(directory);
                // Each definition's directory must exist exactly when it has an entry. This
                // mirrors the absent-identity rule used during planning.
                if (File.Exists(directory) || Directory.Exists(directory) != covered.Contains(definition.DatasetId)) throw new InvalidDataException("Retirement receipt does not cover every retained obsolete identity.");
            }
            // The sorted snapshot replaces the deserialized policy, so callers see canonical
            // definition order.
            result.Add(receipt with { Policy = policy });
        }
        return [.. result];
    }
    private void WriteRetirement(DatasetRetirementReceipt receipt, CancellationToken token)
    {
        // The GUID suffix keeps concurrent writers from sharing a temporary file, and CreateNew
        // refuses to reuse an existing one.
        CreateSafeDirectory(RetirementDirectory); var destination = RetirementPath(receipt.Policy);
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp"; CheckSafePath(destination); CheckSafePath(temporary);
        try
        {
            // The size limit is checked after serialization, so an oversized receipt is never
            // moved into place. Flushing to disk happens before the rename.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, receipt, LifecycleJson); if (stream.Length > 2_097_152L) throw new InvalidDataException("Retirement receipt exceeds 2 MiB."); stream.Flush(flushToDisk: true); }
            token.ThrowIfCancellationRequested(); CheckSafePath(destination); CheckSafePath(temporary);
            // The index is invalidated before the receipt becomes visible, so a cached index
            // cannot list retired datasets once the move succeeds.
            if (receipt.Retired.Length != 0) InvalidateCatalogIndex([.. receipt.Retired.Select(x => x.Manifest.DatasetId)]);
            // overwrite is false, so an existing receipt at the destination makes the move throw
            // instead of being replaced.
            File.Move(temporary, destination, false);
        }
        finally { CheckSafePath(temporary); if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Validates a policy and returns a copy whose definitions are copied records sorted by ordinal
    /// id. Sorting makes PolicyHash independent of input order. Ids are 1–64 characters of
    /// lowercase letters, digits and hyphens; versions are 1 to 1000; there are 1 to 1000
    /// definitions.
    /// </summary>
    private static DatasetRetirementPolicy SnapshotRetirementPolicy(DatasetRetirementPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        if (policy.PolicyId is not { Length: >= 1 and <= 64 } || policy.PolicyId.Any(static c => c is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')) || policy.Version is < 1 or > 1_000 || policy.Definitions is not { Length: >= 1 and <= 1_000 })
            throw new ArgumentException("Retirement policy identity or size is invalid.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var definitions = policy.Definitions.Select(item =>
        {
            ArgumentNullException.ThrowIfNull(item); DataProtocol.ValidateDatasetId(item.DatasetId); DataProtocol.ValidateDatasetId(item.SourceSha256); DataProtocol.ValidateDatasetId(item.EventSha256);
            // Source file names must be bare names with no directory part, and both byte counts
            // must be positive.
            if (!ids.Add(item.DatasetId) || string.IsNullOrWhiteSpace(item.DisplayName) || item.DisplayName.Length > 256 || string.IsNullOrWhiteSpace(item.SourceFileName) || item.SourceFileName.Length > 256 || item.SourceFileName != Path.GetFileName(item.SourceFileName) || item.SourceFileName.IndexOfAny(['/', '\\']) >= 0 || item.SourceBytes <= 0 || item.EventBytes <= 0) throw new ArgumentException("Retirement definition is invalid or duplicated.");
            return item with { };
        }).OrderBy(item => item.DatasetId, StringComparer.Ordinal).ToArray();
        return policy with { Definitions = definitions };
    }
    private static string PolicyHash(DatasetRetirementPolicy policy) => Protocol.HashBytes(JsonSerializer.SerializeToUtf8Bytes(policy, LifecycleJson));
    /// <summary>
    /// Requires the manifest's source and payload hashes to both equal SourceSha256, and its source
    /// and payload sizes to both equal SourceBytes. Only sources without a conversion can match.
    /// </summary>
    private static void MatchRetirementDefinition(DatasetRetirementDefinition definition, DatasetManifest manifest)
    {
        DataProtocol.ValidateManifest(manifest);
        if (manifest.DatasetId != definition.DatasetId || manifest.Metadata.DisplayName != definition.DisplayName || manifest.Source.FileName != definition.SourceFileName || manifest.Source.Sha256 != definition.SourceSha256 || manifest.Source.PayloadSha256 != definition.SourceSha256 || manifest.Source.Bytes != definition.SourceBytes || manifest.Source.PayloadBytes != definition.SourceBytes || manifest.Events.Sha256 != definition.EventSha256 || manifest.Events.Bytes != definition.EventBytes || manifest.Source.Conversion is not null)
            throw new InvalidDataException("Obsolete sample fingerprint/provenance changed. No retirement was committed.");
    }
    /// <summary>
    /// These exception types count as retirement-data failures for the warning and filter paths.
    /// Any other type propagates.
    /// </summary>
    private static bool RetirementFailure(Exception error) => error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or JsonException or OverflowException;

    /// <summary>
    /// A cache hit needs the same logical byte count and a guard that still reports the file as
    /// current. A stale entry is removed and its guard disposed while the lock is held.
    /// </summary>
    private bool TryCachedObject(string hash, long bytes, out StoredBytes evidence)
    {
        lock (objectCacheGate)
        {
            if (objectCache.TryGetValue(hash, out var cached))
            {
                if (cached.Bytes == bytes && cached.Guard.IsCurrent()) { evidence = cached.Evidence; return true; }
                objectCache.Remove(hash); cached.Guard.Dispose();
            }
        }
        evidence = null!; return false;
    }
    private StoredBytes VerifyObject(string hash, long bytes, StoredBytes? expected, CancellationToken token)
    {
        // A cached result is reused only when no expected evidence was given or it equals the
        // cached evidence; otherwise the object is hashed again.
        if (TryCachedObject(hash, bytes, out var cached) && (expected is null || expected == cached)) return cached;
        var path = ObjectPath(hash);
        // The guard is created only on Windows with ReuseVerifiedData set. Without it, nothing is
        // cached and every call re-verifies.
        ProtectedFile? guard = ReuseVerifiedData && OperatingSystem.IsWindows() ? new ProtectedFile(path, true) : null;
        try
        {
            // Physical evidence covers the compressed file on disk, and VerifyLogical checks the
            // decompressed content against the hash and logical size.
            var evidence = PhysicalEvidence(path, token);
            if (expected is not null && evidence != expected) throw new InvalidDataException("Shared source differs from its stored SHA256 or length.");
            using (var stream = OpenObject(hash)) VerifyLogical(stream, hash, bytes, token);
            if (guard is not null)
            {
                if (!guard.IsCurrent()) throw new InvalidDataException("Shared source changed during verification.");
                lock (objectCacheGate)
                {
                    if (objectCache.Remove(hash, out var old)) old.Guard.Dispose();
                    // The cache is held at 64 entries, evicting in dictionary enumeration order
                    // and disposing each evicted guard.
                    while (objectCache.Count >= 64)
                    {
                        var victim = objectCache.First(); objectCache.Remove(victim.Key); victim.Value.Guard.Dispose();
                    }
                    // Ownership of the guard passes to the cache; setting the local to null stops
                    // the finally block from disposing it.
                    objectCache[hash] = (bytes, evidence, guard); guard = null;
                }
            }
            return evidence;
        }
        finally { guard?.Dispose(); }
    }
    private string ObjectRoot => Path.Combine(root, "data-objects", "v1");
    private static bool NeedsPayloadCheckpoint(DatasetManifest manifest) => manifest.Format is not (DataFormat.Csv or DataFormat.CsvGzip);
    /// <summary>
    /// For example, a hash starting "ab" maps to data-objects/v1/ab/&lt;hash&gt;.gz.
    /// </summary>
    private string ObjectPath(string hash)
    { DataProtocol.ValidateDatasetId(hash); var path = Path.Combine(ObjectRoot, hash[..2], hash + ".gz"); CheckSafePath(path); return path; }
    /// <summary>
    /// Returns the open lock file as the lease; disposing it releases the lease. A shared lease
    /// retries every 10 ms for up to 2 seconds, while an exclusive lease fails on the first
    /// conflict.
    /// </summary>
    private FileStream StorageLease(bool exclusive = false)
    {
        CreateSafeDirectory(ObjectRoot); var lockPath = Path.Combine(ObjectRoot, "storage.lock"); CheckSafePath(lockPath);
        // Creating the lock file can race with another process. The IOException is tolerated only
        // when the file now exists.
        try { new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite).Dispose(); } catch (IOException) when (File.Exists(lockPath)) { CheckSafePath(lockPath); }
        var start = Environment.TickCount64;
        while (true)
        {
            try { return new FileStream(lockPath, FileMode.Open, FileAccess.Read, exclusive ? FileShare.None : FileShare.Read); }
            catch (IOException) when (!exclusive && Environment.TickCount64 - start < 2_000) { Thread.Sleep(10); }
            catch (IOException error) { throw new IOException("Dataset storage maintenance is in use. Retry when the current import or compaction finishes.", error); }
        }
    }
    /// <summary>
    /// Returns the lowercase hex SHA-256 of the raw file bytes and the count actually read.
    /// Cancellation is checked after each buffer.
    /// </summary>
    private static StoredBytes PhysicalEvidence(string path, CancellationToken token = default)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer = new byte[BufferSize]; long total = 0; int read;
        while ((read = stream.Read(buffer)) != 0) { token.ThrowIfCancellationRequested(); hash.AppendData(buffer, 0, read); total += read; }
        token.ThrowIfCancellationRequested();
        return new StoredBytes(Convert.ToHexStringLower(hash.GetHashAndReset()), total);
    }
    /// <summary>
    /// Returns null when no descriptor exists, which makes OpenReplayEvidence fall back to the raw
    /// events file. Only version 2 descriptors up to 128 KiB are accepted.
    /// </summary>
    private CompactStorage? ReadStorage(string directory, DatasetManifest manifest)
    {
        var path = Path.Combine(directory, StorageName); CheckSafePath(path); if (!File.Exists(path)) return null;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 131_072L) throw new InvalidDataException("Compact storage descriptor exceeds its limit.");
        var compact = JsonSerializer.Deserialize<CompactStorage>(stream, Protocol.JsonOptions) ?? throw new InvalidDataException("Compact storage descriptor is empty.");
        if (compact.Version != 2) throw new InvalidDataException("This dataset requires a newer storage reader.");
        ValidateStoredBytes(compact.Source); ValidateStoredBytes(compact.Events); if (compact.Payload is not null) ValidateStoredBytes(compact.Payload);
        // Non-CSV formats need exactly one payload checkpoint, either a stored object or an inline
        // value of at most 90,000 characters. CSV formats must have neither.
        if ((compact.Payload is not null || compact.PayloadInline is not null) != NeedsPayloadCheckpoint(manifest) || (compact.Payload is not null && compact.PayloadInline is not null || compact.PayloadInline?.Length > 90_000)) throw new InvalidDataException("Invalid converted-payload checkpoint.");
        return compact;
    }
    private Stream OpenObject(string hash) => OpenGzip(ObjectPath(hash));
    private static Stream OpenGzip(string path)
    {
        var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
        // If the GZipStream constructor throws, the file handle is closed here; otherwise the
        // returned stream owns the file stream.
        try { return new GZipStream(source, CompressionMode.Decompress); } catch { source.Dispose(); throw; }
    }
}
