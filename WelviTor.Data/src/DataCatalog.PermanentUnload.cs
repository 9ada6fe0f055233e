/*
 * Records and carries out the permanent removal of datasets. Removal decisions are kept as a chain
 * of checksum-verified batch files linked from a head file, and ReadRemovalSnapshot walks that
 * chain newest-first into a cached map of removed ids. UnloadPermanentlyAsync marks datasets and
 * commits a batch. CleanupPermanentCopy later moves each copy into a per-batch quarantine and
 * deletes it, and progress cursors are written per batch. ReclaimPermanentUnloadObjectsAsync
 * deletes stored source objects that no retained manifest references, but only after every remove
 * batch is fully processed. Each read-check-write step runs under the control lock, longer file
 * work holds a lease, and the snapshot is checked again after each reacquire.
 */
using System.Text.Json;
using System.IO.Compression;
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using WelviTor.StrategyHost;
namespace WelviTor.Data;
public sealed partial class DataCatalog {
    /// <summary>
    /// Saves how far cleanup of a removal batch has got, as the index of the next id to process.
    /// The stored value never moves backwards: if the existing cursor has the same revision and
    /// checksum and a Next that is at least as large, nothing is written.
    /// </summary>
    private void WriteRemovalCursor(RemovalHead head, int next) {
        using var control = AcquireControl(CancellationToken.None); string cursor = RemovalCursorPath(head.Revision), temp = $"{cursor}.{Revision()}.tmp";
        CheckSafePath(cursor); CheckSafePath(temp);
        // The 4096-byte bound is checked before deserializing, so a corrupt or oversized cursor
        // file fails instead of being read in full.
        if (File.Exists(cursor)) { using var existing = File.OpenRead(cursor); if (existing.Length > 4096) throw new InvalidDataException("Cleanup progress exceeds its bound."); var old = JsonSerializer.Deserialize<RemovalCursor>(existing, IndexJson); if (old != null && old.Version == 1 && old.Revision == head.Revision && old.Sha256 == head.Sha256 && old.Next >= next) return; }
        // The cursor is written to a unique temp file with CreateNew, flushed to disk, then moved
        // over the old one, so readers see either the old cursor or the new one and never a
        // partial file. The finally block removes the temp file if the move never happened.
        try { using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(output, new RemovalCursor(1, head.Revision, head.Sha256, next), IndexJson); output.Flush(true); } File.Move(temp, cursor, true); } finally { CheckSafePath(temp); if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Cleans up one dataset removed by the given batch. It checks the batch under the control
    /// lock, then takes an exclusive lease, moves the directory into the batch quarantine, deletes
    /// the known files, and finally drops the state file. Each stage can be repeated after an
    /// interruption, because it starts from whichever of the two directories exists.
    /// </summary>
    private DatasetLifecycleItem CleanupPermanentCopy(string id, string batch, CancellationToken token) {
        string datasetPath = Path.Combine(datasets, id), quarantine = PermanentQuarantine(batch, id);
        FileStream lease;
        using (var control = AcquireControl(token, true)) {
            // If the newest batch for this id is no longer this one, for example because a later
            // reimport shadowed it, the copy is left alone and reported as superseded.
            if (!ReadRemovalSnapshot(token).Removed.TryGetValue(id, out string? current) || current != batch) return new(id, "superseded", null);
            if (ReadState(id)?.Protected == true || IsRetiredIdentity(id)) return new(id, "protected", "Protected data was retained.");
            // The lease is opened while the control lock is still held, so no new reader can slip
            // in between the check and the lease. An IOException here means another holder has the
            // lease, and the dataset is reported as busy rather than failed.
            try { lease = OpenLease(id, true); }
            catch (IOException) { return new(id, "busy", "Cleanup will resume after this dataset's active reader finishes."); }
            try {
                ReleaseCachedDatasetForRemoval(id);
                // Having both directories at once is ambiguous: neither could be safely treated as
                // the only copy, so cleanup stops before touching either. The lease is released on
                // any failure because the using block below is never reached.
                CheckSafePath(datasetPath); CheckSafePath(quarantine); if (Directory.Exists(datasetPath) && Directory.Exists(quarantine)) throw new InvalidDataException("Both original and cleanup copies exist; no files were removed.");
            } catch { lease.Dispose(); throw; }
        }
        // Captured before any move or delete, so the result tells apart a copy removed now from
        // one that an earlier interrupted run had already removed.
        bool removedCopy = Directory.Exists(datasetPath) || Directory.Exists(quarantine);
        using (lease) {
            if (Directory.Exists(datasetPath)) {
                ValidateOwnedFiles(datasetPath, false); ReadManifestDirectory(id, datasetPath, false);
                // Validation and hashing run outside the control lock, since they may read many
                // files. The manifest hash must still match the recorded state, so a dataset
                // edited since it was marked is not removed.
                var previousState = ReadState(id); if (previousState != null && HashManifest(datasetPath) != previousState.ManifestSha256) throw new InvalidDataException("Dataset metadata changed; cleanup is postponed.");
                using (var control = AcquireControl(token, true)) {
                    // Ownership and protection are checked again under the lock just before the
                    // move, because both may have changed while validation ran unlocked.
                    if (!ReadRemovalSnapshot(token).Removed.TryGetValue(id, out string? latest) || latest != batch) return new(id, "superseded");
                    if (ReadState(id)?.Protected == true) return new(id, "protected");
                    // The batch quarantine directory is created lazily. The move is the step that
                    // takes the dataset out of its live location.
                    CreateSafeDirectory(PermanentQuarantineRoot); CreateSafeDirectory(Path.Combine(PermanentQuarantineRoot, batch)); token.ThrowIfCancellationRequested(); Directory.Move(datasetPath, quarantine);
                }
            }
            if (Directory.Exists(quarantine)) {
                ValidateOwnedFiles(quarantine, true);
                string manifestPath = Path.Combine(quarantine, "manifest.json"); CheckSafePath(manifestPath);
                // When the manifest is gone, an empty directory means a previous run deleted
                // everything except the directory itself. Leftover entries with no manifest cannot
                // be checked, so they are kept.
                if (File.Exists(manifestPath)) ReadManifestDirectory(id, quarantine, false);
                else if (Directory.EnumerateFileSystemEntries(quarantine).Any()) throw new InvalidDataException("Cleanup metadata is missing; remaining files were retained.");
                // manifest.json is deleted last. If this loop is interrupted, the manifest that
                // the next run validates is still present until every other known file is gone.
                foreach (string name in AllDatasetFiles.Where(x => x != "manifest.json").Append("manifest.json")) { token.ThrowIfCancellationRequested(); string file = Path.Combine(quarantine, name); CheckSafePath(file); if (File.Exists(file)) File.Delete(file); }
                // This is a non-recursive delete, so it fails and keeps the directory if any file
                // outside AllDatasetFiles remains.
                CheckSafePath(quarantine); Directory.Delete(quarantine, false);
            }
            // The state file is deleted only if this batch still owns the id. A protection flag
            // set during the unlocked deletes is reported as an error instead of being silently
            // dropped.
            using (var control = AcquireControl(token, true)) { if (ReadRemovalSnapshot(token).Removed.GetValueOrDefault(id) == batch) { if (ReadState(id)?.Protected == true) throw new InvalidDataException("Protection changed during cleanup."); string state = StatePath(id); CheckSafePath(state); if (File.Exists(state)) File.Delete(state); } }
        }
        return new(id, removedCopy ? "removed_copy" : "already_removed");
    }
    /// <summary>
    /// Lists every dataset directory whose manifest must keep its source objects alive: live
    /// datasets, the ordinary lifecycle quarantine, and every batch folder under the permanent
    /// quarantine root, which is optional.
    /// </summary>
    private IEnumerable<(string Parent, string Path)> RetainedStorageDirectories() {
        foreach (string parent in new[] { datasets, Path.Combine(lifecycle, "quarantine") }) { CheckSafePath(parent); foreach (string path in Directory.EnumerateDirectories(parent)) yield return (parent, path); }
        CheckSafePath(PermanentQuarantineRoot); if (!Directory.Exists(PermanentQuarantineRoot)) yield break;
        foreach (string batchRoot in Directory.EnumerateDirectories(PermanentQuarantineRoot)) { string parent = batchRoot; CheckSafePath(parent); foreach (string path in Directory.EnumerateDirectories(parent)) yield return (parent, path); }
    }
    /// <summary>
    /// One receipt is written per head revision. It lets object reclamation be skipped when nothing
    /// has been removed since the last full pass.
    /// </summary>
    private string PermanentObjectReceipt => Path.Combine(RemovalRoot, "objects-reclaimed.json");
    /// <summary>
    /// Deletes stored source objects that no retained dataset references. It returns null whenever
    /// the work has to wait or was interrupted: unfinished cleanup cursors, leftover quarantine
    /// entries, a busy storage lease, a failed delete, or a change to the removal head or index
    /// during the run. It returns zero counts when there is no head or this head already has a
    /// receipt.
    /// </summary>
    public Task<StorageObjectCleanup?> ReclaimPermanentUnloadObjectsAsync(CancellationToken token = default) => Task.Run(() => {
        RemovalHead? head; string indexRevision;
        using (AcquireControl(token, true)) {
            var snapshot = ReadRemovalSnapshot(token); head = snapshot.Head; indexRevision = IndexRevision();
            // A remove batch counts as finished only when its cursor has reached the batch Count.
            // Until then, some copies may still be in quarantine with their manifests.
            if (snapshot.Batches.Any(x => x.Batch.Action == "remove" && ReadRemovalCursor(x.Head, x.Batch.Count) < x.Batch.Count)) return null;
            if (head == null) return new StorageObjectCleanup(0, 0, 0);
            CheckSafePath(PermanentObjectReceipt); if (File.Exists(PermanentObjectReceipt)) { using var receiptFile = File.OpenRead(PermanentObjectReceipt); if (receiptFile.Length > 4096) throw new InvalidDataException("Shared cleanup receipt exceeds its bound."); var existing = JsonSerializer.Deserialize<PermanentObjectMark>(receiptFile, IndexJson); if (existing != null && existing.Version == 1 && existing.Revision == head.Revision) return new StorageObjectCleanup(0, 0, 0); }
        }
        CheckSafePath(PermanentQuarantineRoot);
        if (Directory.Exists(PermanentQuarantineRoot)) foreach (string batch in Directory.EnumerateDirectories(PermanentQuarantineRoot)) { CheckSafePath(batch); if (Directory.EnumerateFileSystemEntries(batch).Any()) return null; }
        var referenced = new HashSet<string>(StringComparer.Ordinal);
        foreach ((var parent, string path) in RetainedStorageDirectories()) {
            token.ThrowIfCancellationRequested(); CheckSafePath(path); string id = Path.GetFileName(path), manifestPath = Path.Combine(path, "manifest.json"); CheckSafePath(manifestPath);
            // A retained directory that has lost its manifest falls back to the manifest stored in
            // its state. If neither exists, the set of referenced objects would be incomplete, so
            // the pass stops rather than delete something still in use.
            var manifest = File.Exists(manifestPath) ? ReadManifestDirectory(id, path, false) : ReadState(id)?.Manifest ?? throw new InvalidDataException("Retained source references are incomplete; shared cleanup postponed.");
            referenced.Add(manifest.Source.Sha256); referenced.Add(manifest.Source.PayloadSha256);
        }
        var garbage = new List<(string Path, string Id)>(); CheckSafePath(ObjectRoot); foreach (string directory in Directory.Exists(ObjectRoot) ? Directory.EnumerateDirectories(ObjectRoot) : []) {
            // Objects are sharded into two-hex-character folders. Any other folder name is skipped
            // rather than scanned.
            token.ThrowIfCancellationRequested(); CheckSafePath(directory); string prefix = Path.GetFileName(directory); if (prefix.Length != 2 || prefix.Any(c => !char.IsAsciiHexDigit(c))) continue;
            // A file counts as garbage only if its name passes dataset-id validation, starts with
            // its folder's prefix, and is not referenced. For example, a file named abcd….gz
            // inside ab/ qualifies, but the same file inside cd/ does not.
            foreach (string file in Directory.EnumerateFiles(directory, "*.gz")) { CheckSafePath(file); string id = Path.GetFileNameWithoutExtension(file); DataProtocol.ValidateDatasetId(id); if (id.StartsWith(prefix, StringComparison.Ordinal) && !referenced.Contains(id)) garbage.Add((file, id)); }
        }
        long instances = 0, bytes = 0; bool incomplete = false;
        // Deletes run in chunks of 64, and the storage lease and control lock are taken again for
        // each chunk, so 130 objects take three short locked rounds of 64, 64 and 2. Each round
        // aborts with null if the removal head or the index revision moved since the scan.
        foreach (var chunk in garbage.Chunk(64)) { token.ThrowIfCancellationRequested(); FileStream storageControl; try { storageControl = StorageLease(true); } catch (IOException) { return null; } using (storageControl)
            using (AcquireControl(token, true)) { if (ReadRemovalHead() != head || IndexRevision() != indexRevision) return null; foreach ((string file, string id) in chunk) { token.ThrowIfCancellationRequested(); CheckSafePath(file); if (File.Exists(file)) { long size = new FileInfo(file).Length; lock (objectCacheGate) if (objectCache.Remove(id, out var cached)) cached.Guard.Dispose(); try { File.Delete(file); instances++; bytes += size; } catch (IOException) { incomplete = true; } } } } }
        // No receipt is written after a partial pass, so the next call scans again.
        if (incomplete) return null;
        FileStream receiptControl; try { receiptControl = StorageLease(true); } catch (IOException) { return null; } using (receiptControl)
        using (AcquireControl(token, true)) {
            // The head and index revision are checked once more under the lock, so the receipt is
            // only written for the exact state that was scanned.
            if (ReadRemovalHead() != head || IndexRevision() != indexRevision) return null;
            string temp = $"{PermanentObjectReceipt}.{Revision()}.tmp"; CheckSafePath(temp); CheckSafePath(PermanentObjectReceipt);
            // Uses the same temp-file, flush and replace pattern as WriteRemovalCursor.
            try { using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(output, new PermanentObjectMark(1, head.Revision), IndexJson); output.Flush(true); } File.Move(temp, PermanentObjectReceipt, true); } finally { CheckSafePath(temp); if (File.Exists(temp)) File.Delete(temp); }
            // The first count is the number of distinct referenced hashes, which counts each
            // manifest's source hash and payload hash.
            return new StorageObjectCleanup(referenced.Count, instances, bytes);
        }
    }, token);
    private string RemovalRoot => Path.Combine(lifecycle, "permanent-unloads");
    private string RemovalHeadPath => Path.Combine(RemovalRoot, "head.json");
    private string RemovalBatchPath(string revision) => Path.Combine(RemovalRoot, $"{revision}.batch");
    /// <summary>
    /// Returns null when no removal has ever been committed. Otherwise the head is read under a
    /// 4096-byte bound and validated.
    /// </summary>
    private RemovalHead? ReadRemovalHead() {
        CheckSafePath(RemovalHeadPath); if (!File.Exists(RemovalHeadPath)) return null;
        using var input = File.OpenRead(RemovalHeadPath); if (input.Length > 4096) throw new InvalidDataException("Permanent-unload head exceeds its bound.");
        var head = JsonSerializer.Deserialize<RemovalHead>(input, IndexJson) ?? throw new InvalidDataException("Permanent-unload head is empty."); ValidateRemovalHead(head); return head;
    }
    /// <summary>
    /// A valid head has version 1, a sequence of at least 1, a revision in 32-digit GUID "N" form,
    /// and a checksum that passes dataset-id validation.
    /// </summary>
    private static void ValidateRemovalHead(RemovalHead head) { if (head.Version != 1 || head.Sequence < 1 || !Guid.TryParseExact(head.Revision, "N", out _)) throw new InvalidDataException("Invalid permanent-unload head."); DataProtocol.ValidateDatasetId(head.Sha256); }
    /// <summary>
    /// Reads a batch file laid out as a 4-byte little-endian header length, a JSON header, and then
    /// Count records of 32 bytes each. It returns the header and the stream offset where the
    /// records begin.
    /// </summary>
    private (RemovalBatch Batch, long Offset) ReadRemovalBatch(RemovalHead head, FileStream input) {
        // The upper bound allows a full header plus one 32-byte record per possible index entry.
        ValidateRemovalHead(head); if (input.Length is < 4 or > 4096L + 32L * MaximumIndexEntries) throw new InvalidDataException("Invalid permanent-unload batch size.");
        // The whole file is hashed before any parsing, and the stream is then rewound, so a batch
        // whose bytes differ from the checksum in its head is never read.
        string actual = Convert.ToHexStringLower(SHA256.HashData(input)); input.Position = 0; if (actual != head.Sha256) throw new InvalidDataException("Permanent-unload batch checksum differs; cleanup stopped.");
        Span<byte> length = stackalloc byte[4]; input.ReadExactly(length); int headerLength = BinaryPrimitives.ReadInt32LittleEndian(length); if (headerLength is < 1 or > 4092) throw new InvalidDataException("Invalid permanent-unload header length.");
        byte[] header = new byte[headerLength]; input.ReadExactly(header); var batch = JsonSerializer.Deserialize<RemovalBatch>(header, IndexJson) ?? throw new InvalidDataException("Permanent-unload header is empty.");
        // The file length must match the header exactly. For example, a header of 200 bytes with
        // Count 3 requires 4 + 200 + 96 = 300 bytes. The parent's sequence must be one less than
        // this batch's, and a first batch with sequence 1 must have no parent.
        if (batch.Version != 1 || batch.Sequence != head.Sequence || batch.Revision != head.Revision || batch.Action is not ("remove" or "reimport") || batch.Count is < 1 or > 10_000_000 || batch.CommittedUtc == default || batch.CommittedUtc.Offset != TimeSpan.Zero || input.Length != 4L + headerLength + 32L * batch.Count || (batch.Parent?.Sequence ?? 0) != batch.Sequence - 1) throw new InvalidDataException("Invalid permanent-unload batch.");
        if (batch.Parent != null) ValidateRemovalHead(batch.Parent); return (batch, input.Position);
    }
    /// <summary>
    /// Yields the ids lazily, as 64 lowercase hex characters each. Cancellation is checked at
    /// records 0, 4096, 8192 and so on, to keep the cost off the per-record loop.
    /// </summary>
    private static IEnumerable<string> ReadRemovalIds(FileStream input, int count, CancellationToken token) { byte[] bytes = new byte[32]; for (int i = 0; i < count; i++) { if ((i & 4095) == 0) token.ThrowIfCancellationRequested(); input.ReadExactly(bytes); yield return Convert.ToHexStringLower(bytes); } }
    /// <summary>
    /// Builds the map from each removed id to the revision of the batch that removed it. The head
    /// is read outside the lock, and a cached snapshot is reused while the head compares equal.
    /// </summary>
    private RemovalSnapshot ReadRemovalSnapshot(CancellationToken token = default) {
        var head = ReadRemovalHead(); lock (removalCacheGate) { if (removalSnapshot != null && removalSnapshot.Head == head) return removalSnapshot;
        var removed = new Dictionary<string, string>(StringComparer.Ordinal); var seenIds = new HashSet<string>(StringComparer.Ordinal); var batches = new List<RemovalDescriptor>();
        // The chain is walked from the head back through its parents, so for each id the newest
        // batch decides. For example, an id removed in sequence 1 and reimported in sequence 2 is
        // seen first with "reimport" and is not counted as removed. An id repeated within one
        // batch makes the whole chain invalid.
        for (RemovalHead? cursor = head; cursor != null;) { token.ThrowIfCancellationRequested(); string path = RemovalBatchPath(cursor.Revision); CheckSafePath(path); using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan); var decoded = ReadRemovalBatch(cursor, input).Batch; batches.Add(new(cursor, decoded)); var batchIds = new HashSet<string>(StringComparer.Ordinal); foreach (string id in ReadRemovalIds(input, decoded.Count, token)) { if (!batchIds.Add(id)) throw new InvalidDataException("Duplicate identity in permanent-unload batch."); if (seenIds.Add(id) && decoded.Action == "remove") removed.Add(id, decoded.Revision); } cursor = decoded.Parent; }
        // The batches are listed newest first.
        return removalSnapshot = new(head, removed, [.. batches]); }
    }
    private bool IsPermanentlyUnloaded(string id) => ReadRemovalSnapshot().Removed.ContainsKey(id);
    private void RequireNotPermanentlyUnloaded(string id) { if (IsPermanentlyUnloaded(id)) throw new InvalidOperationException("This dataset was permanently unloaded from Studio. Import the original source again after background cleanup finishes."); }
    /// <summary>
    /// The same array is returned when nothing is removed, which avoids an allocation.
    /// </summary>
    private DatasetManifest[] FilterPermanentUnloads(DatasetManifest[] entries, CancellationToken token = default) { var removed = ReadRemovalSnapshot(token).Removed; return removed.Count == 0 ? entries : entries.Where(x => !removed.ContainsKey(x.DatasetId)).ToArray(); }
    /// <summary>
    /// Marks the given datasets as permanently unloaded and commits one removal batch for them. The
    /// control lock is held for the whole operation, and file deletion is left to later cleanup.
    /// </summary>
    public Task<DatasetLifecycleResult> UnloadPermanentlyAsync(string[] datasetIds, IProgress<DatasetLifecycleProgress>? progress = null, CancellationToken cancellationToken = default, string[]? additionalProtectedIds = null) {
        var ids = SnapshotIds(datasetIds); var protectedIds = additionalProtectedIds is null ? new HashSet<string>(StringComparer.Ordinal) : additionalProtectedIds.ToHashSet(StringComparer.Ordinal);
        return Task.Run(() => {
            // The batch revision is generated before the empty check, but an empty request returns
            // before any lock or file access.
            var marked = new List<DatasetLifecycleItem>(); var quarantined = new List<(string Id, string Revision)>(); string batch = Revision(); if (ids.Length == 0) return new DatasetLifecycleResult([]);
            var control = AcquireControl(cancellationToken); try {
                CheckCatalog(); CheckRoot(); var occurred = DateTimeOffset.UtcNow; var states = ReadStates(); for (int index = 0; index < ids.Length; index++) {
                    cancellationToken.ThrowIfCancellationRequested(); progress?.Report(new("Removing from Studio", index, ids.Length)); string id = ids[index];
                    // Each id must exist either as a live directory or as a retained state whose
                    // quarantined manifest still validates. Anything else is rejected before the
                    // batch is written.
                    if (Directory.Exists(Path.Combine(datasets, id))) { ValidateOwnedFiles(Path.Combine(datasets, id), false); ReadManifestDirectory(id, Path.Combine(datasets, id), false); } else if (states.TryGetValue(id, out var retained)) ReadManifestDirectory(id, QuarantinePath(id), false);
                    else throw new FileNotFoundException("Unknown dataset id.");
                    var previous = ReadState(id); if (previous?.Protected == true) throw new InvalidOperationException("Protected data cannot be removed.");
                    // Add fails for an id already in the set. That covers ids in
                    // additionalProtectedIds and a second occurrence of the same id in the
                    // request, and both are reported as protected and skipped.
                    if (!protectedIds.Add(id)) { marked.Add(new(id, "protected", "A referenced context was preserved.")); continue; }
                    // The new state keeps the manifest and its hash, taken from the retained state
                    // when there is one and from the live copy otherwise.
                    bool had = previous != null; states[id] = NewActive(DatasetManifest.FromProtocol(previous?.Manifest ?? ReadManifest(id)), previous?.ManifestSha256 ?? HashManifest(Path.Combine(datasets, id)), previous?.Protected == true) with { State = "unloaded", Revision = batch, UnloadedUtc = occurred };
                    quarantined.Add((id, batch)); marked.Add(new(id, had ? "marked" : "already_removed"));
                }
                var publishedAt = DateTimeOffset.UtcNow; var current = LoadEntries(false);
                var result = new DatasetLifecycleResult([.. marked]);
                // The summary is written first and the removal batch committed next. The catalogue
                // view is then rebuilt from the entries loaded before the commit, filtered through
                // the new snapshot.
                WriteUnloadBatch(batch, result, publishedAt, cancellationToken); CommitRemovalBatch([.. quarantined.Select(x => x.Id)], batch, cancellationToken); QuarantineMaterializedIndexes(batch); CatalogIndex? stateOnlyIndex = LoadIndexSnapshot(cancellationToken); var remaining = FilterPermanentUnloads(current, cancellationToken);
                CatalogIndex? stateOnlyFull; var stateOnlySummaryPages = LoadSummaryPages(out stateOnlyFull, remaining, stateOnlyIndex);
                records = remaining.Select(x => new DatasetRecord(x, 1)).ToArray();
                progress?.Report(new("Marked", ids.Length, ids.Length));
                return result;
            } finally { control.Dispose(); }
        }, cancellationToken);
    }
    /// <summary>
    /// Reimport is refused while a live directory or a batch quarantine copy still exists.
    /// Otherwise a batch is committed for this single id with "reimport", and ReadRemovalSnapshot
    /// counts an id as removed only when its newest batch action is "remove".
    /// </summary>
    private void ReactivatePermanentIdentity(string id, CancellationToken token) { if (!ReadRemovalSnapshot(token).Removed.TryGetValue(id, out string? originalBatch)) return; if (Directory.Exists(Path.Combine(datasets, id)) || Directory.Exists(PermanentQuarantine(originalBatch, id))) throw new InvalidOperationException("Permanent unload cleanup is still finishing for this dataset. Import it again after cleanup completes."); CommitRemovalBatch([id], "reimport", token); }
    /// <summary>
    /// Lists the full paths of the ZIP entries whose names end in .csv, ignoring case. The size
    /// limit and the envelope check run before ZipArchive reads the central directory, and each
    /// returned name passes ValidateSelectedName.
    /// </summary>
    public static string[] ListCsvArchiveEntries(string sourcePath, CancellationToken token = default) { using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read); if (source.Length > new ImportLimits(64L * 1024 * 1024 * 1024, 64L * 1024 * 1024 * 1024, 128L * 1024 * 1024 * 1024, long.MaxValue, MaximumManifestBytes, 128).MaximumSourceBytes) throw new InvalidDataException("ZIP source exceeds the source limit."); ValidateZipEnvelope(source, token); source.Position = 0; using var archive = new ZipArchive(source, ZipArchiveMode.Read, true); return archive.Entries.Where(entry => entry.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)).Select(entry => { ValidateSelectedName(entry.FullName); return entry.FullName; }).ToArray(); }
    public Task<ImportSourcePreview> PreviewSourceAsync(ImportRequest request, CancellationToken cancellationToken = default) {
        var snapshot = DataProtocol.Snapshot(request);
        // Copies the source into a fresh preview folder under staging, decodes it to payload.csv
        // and reads the CSV header. Parquet and DBN-Zstd sources must also have a matching
        // conversion receipt. The folder is deleted on failure, and on success it is returned to
        // the caller inside the preview.
        return Task.Run(() => { cancellationToken.ThrowIfCancellationRequested(); CheckCatalog(); string prepared = Path.Combine(staging, $"preview-{Guid.NewGuid():N}"); CreateSafeDirectory(prepared); try { string source = Path.Combine(prepared, "source.bin"), payload = Path.Combine(prepared, "payload.csv"); FileEvidence copiedSource; using (var input = new FileStream(snapshot.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read)) copiedSource = Copy(input, source, snapshot.Limits.MaximumSourceBytes, cancellationToken); if (snapshot.ExpectedSourceSha256 is string expectedHash && !string.Equals(copiedSource.Hash, expectedHash, StringComparison.Ordinal)) throw new InvalidDataException("Source changed since preview."); var decoded = Decode(source, payload, snapshot, cancellationToken, true); if (snapshot.Format is DataFormat.Parquet or DataFormat.DbnZstd) BinaryImport.ReadEvidence(Path.Combine(prepared, "conversion-receipt.json"), snapshot.Format, copiedSource.Hash, decoded.Hash, decoded.Bytes, snapshot.Binary); return new ImportSourcePreview(prepared, payload, copiedSource.Hash, CsvEventReader.ReadHeader(payload, snapshot.Layout.Delimiter, snapshot.Limits)); } catch { if (Directory.Exists(prepared)) Directory.Delete(prepared, recursive: true); throw; } }, cancellationToken); }
    /// <summary>
    /// Reuses an already-imported copy and reactivates it if it was unloaded. A shared lease is
    /// held across an unlocked verification step, and the control lock is taken before and after
    /// that step. The recorded state must be identical in both phases.
    /// </summary>
    private DatasetManifest ReuseExplicitImport(string id, CancellationToken token, Action? onWaiting) {
        LifecycleState? state;
        FileStream lease;
        // Purging or purged copies are rejected here, because their files may disappear under the
        // lease.
        using (var control = AcquireControl(token, true, onWaiting)) {
            RequireNotPermanentlyUnloaded(id);
            if (IsRetiredIdentity(id)) throw new InvalidOperationException("This obsolete dataset identity is retired.");
            state = ReadState(id);
            if (state is { State: "purging" or "purged" }) throw new InvalidOperationException("The previous copy is being removed. Let background cleanup finish, then import the original source again.");
            lease = OpenLease(id, false);
        }
        using (lease) {
            var verified = VerifyForLease(id, token);
            string manifestHash = HashManifest(Path.Combine(datasets, id));
            // A manifest that changed since the state was recorded means the retained copy is not
            // the one that was unloaded.
            if (state != null && state.ManifestSha256 != manifestHash) throw new InvalidDataException("Retained dataset metadata changed; reimport did not reactivate it.");
            using var control = AcquireControl(token, true, onWaiting);
            RequireNotPermanentlyUnloaded(id);
            if (IsRetiredIdentity(id)) throw new InvalidOperationException("This obsolete dataset identity is retired.");
            var current = ReadState(id);
            // A dataset with no state or an active state needs no write, and only the manifest
            // hash is checked against the verified copy.
            if (current == null || string.Equals(current.State, "active", StringComparison.Ordinal)) { if (current != null && current.ManifestSha256 != manifestHash) throw new InvalidDataException("Active dataset metadata differs from the verified copy."); token.ThrowIfCancellationRequested(); return verified.Manifest; }
            // The state must have been unloaded in both phases with the same revision. Otherwise
            // another unload or lifecycle change happened during verification.
            if (state?.State != "unloaded" || current.State != "unloaded" || current.Revision != state.Revision) throw new InvalidOperationException("The dataset was unloaded or changed while reimport was being verified. Let the catalogue operation finish, then retry the import.");
            token.ThrowIfCancellationRequested();
            // The protection flag from the current state is carried over into the new active
            // state.
            WriteState(NewActive(verified.Manifest, manifestHash, current.Protected));
            return verified.Manifest;
        }
    }
}
