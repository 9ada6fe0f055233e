/*
 * Keeps catalogue storage and lifecycle in order. It moves loose dataset files into a shared gzip
 * object store, one dataset or all of them, and deletes stored objects that no retained dataset
 * refers to. It corrects metadata by re-importing a dataset's retained source as a child dataset
 * and then unloading the parent. It also purges unloaded datasets, and it records permanent
 * unloads as a hash-linked chain of removal batches whose cleanup resumes from a saved cursor.
 * Most operations take the catalogue control lock briefly, long enough to check state and open a
 * per-dataset lease. They then do the slow file work under that lease alone, and some take the
 * lock again to record the outcome.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using WelviTor.Engine;

namespace WelviTor.Data;

public sealed partial class DataCatalog
{
    // ---- storage compaction ----
    public Task<DatasetCompactionResult> CompactDatasetAsync(string datasetId, CancellationToken token = default)
    {
        // The id is validated on the caller's thread, before any work is queued.
        DataProtocol.ValidateDatasetId(datasetId);
        // The storage lease is held for the whole compaction.
        return Task.Run(() => { using var storage = StorageLease(); return CompactOne(datasetId, token); }, token);
    }

    public Task<StorageCompactionSummary> CompactStorageAsync(IProgress<StorageCompactionProgress>? progress, CancellationToken token = default) => Task.Run(() =>
    {
        using var storage = StorageLease();
        CheckCatalog();
        long examined = 0, compacted = 0, already = 0, skipped = 0, failed = 0, protectedCount = 0;
        DatasetCompactionResult? last = null;
        // Directory names are sorted ordinally and copied to an array, so datasets added or
        // removed during the pass do not disturb the loop.
        foreach (var id in Directory.EnumerateDirectories(datasets).Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal).ToArray())
        {
            // On cancellation the counts so far are returned with the second argument true,
            // instead of an exception.
            if (token.IsCancellationRequested) return new StorageCompactionSummary(Current(), true);
            // Errors of the listed kinds mark only this directory as failed, and the pass moves on
            // to the next.
            try { DataProtocol.ValidateDatasetId(id); last = CompactOne(id, token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return new StorageCompactionSummary(Current(), true); }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or JsonException)
            { last = new(id, "failed", error.Message); }
            examined++;
            // Statuses without their own counter, such as "not_found", "skipped" and "busy", are
            // all counted as skipped.
            _ = last.Status switch { "compacted" => compacted++, "already_compact" => already++, "failed" => failed++, "protected" => protectedCount++, _ => skipped++ };
            progress?.Report(Current());
        }
        return new StorageCompactionSummary(Current(), false);
        // Reads the counters at the moment it is called, so each report and summary shows the
        // current totals.
        StorageCompactionProgress Current() => new(examined, compacted, already, skipped, failed, last) { Protected = protectedCount };
    }, token);

    /// <summary>
    /// Moves a loose dataset's source, payload and events into the shared gzip object store. The
    /// manifest is untouched, so the dataset keeps its identity and reads back the same bytes.
    /// </summary>
    private DatasetCompactionResult CompactOne(string id, CancellationToken token)
    {
        string directory = Path.Combine(datasets, id);
        FileStream lease;
        using (AcquireControl(token))
        {
            CheckSafePath(directory);
            // A permanently unloaded id is reported as not found even when its directory still
            // exists.
            if (IsPermanentlyUnloaded(id) || !Directory.Exists(directory)) return new(id, "not_found");
            var state = ReadState(id);
            if (state is { State: "purging" or "purged" }) return new(id, "skipped", "The dataset is being removed.");
            // Protected data keeps its files as they are.
            if (state?.Protected == true) return new(id, "protected");
            // The lease is taken while the control lock is held. If it cannot be opened because a
            // reader holds the dataset, compaction is reported as busy.
            try { lease = OpenLease(id, true); }
            catch (IOException) { return new(id, "busy", "The dataset is being read; compact it after the reader finishes."); }
        }
        // The file work runs under the lease alone, with the control lock released.
        using (lease)
        {
            var manifest = ReadManifest(id);
            // The manifest hash is taken before anything changes and compared again at the end.
            string hash = HashManifest(directory);
            ReleaseCachedDatasetForRemoval(id);
            // A dataset that already has a storage record is verified and only has its loose
            // copies removed, so compacting twice is harmless.
            if (ReadStorage(directory, manifest) is { } existing)
            {
                VerifyCompactBytes(directory, manifest, existing, token);
                RemoveLegacyCopies(directory, manifest, token);
                return new(id, "already_compact");
            }
            string compressed = Path.Combine(directory, CompressedEventsName);
            CheckSafePath(compressed);
            // A compressed file left by an interrupted attempt is deleted before it is rebuilt.
            if (File.Exists(compressed)) File.Delete(compressed);
            // Compression is checked against the manifest's event hash and size.
            CompressVerified(Path.Combine(directory, "events.ndjson"), compressed, manifest.Events.Sha256, manifest.Events.Bytes, token);
            PrepareStorage(directory, manifest, directory, token);
            RemoveLegacyCopies(directory, manifest, token);
            // The manifest must not change while compaction runs; otherwise the result is an
            // error, not "compacted".
            if (HashManifest(directory) != hash) throw new InvalidDataException("Dataset manifest changed during compaction.");
            return new(id, "compacted");
        }
    }

    /// <summary>
    /// Deletes shared objects that no retained dataset (live, unloaded or awaiting removal) refers
    /// to. It needs the storage lock to itself, so it fails while an import or compaction runs.
    /// </summary>
    public Task<StorageObjectCleanup> ReclaimUnusedStorageObjectsAsync(CancellationToken token = default) => Task.Run(() =>
    {
        // The storage lease is requested with true here, unlike in compaction.
        using var storage = StorageLease(true);
        var referenced = new HashSet<string>(StringComparer.Ordinal);
        long removed = 0, bytes = 0;
        using (AcquireControl(token, true))
        {
            // Builds the set of object hashes still in use, source and payload alike, from every
            // retained directory.
            foreach (var (_, path) in RetainedStorageDirectories())
            {
                token.ThrowIfCancellationRequested();
                string id = Path.GetFileName(path), manifestPath = Path.Combine(path, "manifest.json");
                CheckSafePath(manifestPath);
                // When manifest.json is gone, the manifest kept in the lifecycle state is used. If
                // neither exists the pass throws before any object is deleted, so nothing is
                // removed on the strength of an incomplete reference set.
                var manifest = File.Exists(manifestPath) ? ReadManifestDirectory(id, path, false) : ReadState(id)?.Manifest
                    ?? throw new InvalidDataException("Retained source references are incomplete; storage cleanup postponed.");
                referenced.Add(manifest.Source.Sha256); referenced.Add(manifest.Source.PayloadSha256);
            }
            CheckSafePath(ObjectRoot);
            foreach (var directory in Directory.EnumerateDirectories(ObjectRoot))
            {
                string prefix = Path.GetFileName(directory);
                // Only two-character hexadecimal shard directories are scanned.
                if (prefix.Length != 2 || prefix.Any(c => !char.IsAsciiHexDigit(c))) continue;
                foreach (var file in Directory.EnumerateFiles(directory, "*.gz"))
                {
                    token.ThrowIfCancellationRequested();
                    CheckSafePath(file);
                    string hash = Path.GetFileNameWithoutExtension(file);
                    DataProtocol.ValidateDatasetId(hash);
                    // A file is kept when it sits under the wrong shard prefix or is still
                    // referenced.
                    if (!hash.StartsWith(prefix, StringComparison.Ordinal) || referenced.Contains(hash)) continue;
                    long size = new FileInfo(file).Length;
                    // The cached handle is removed and its guard disposed before the file is
                    // deleted.
                    lock (objectCacheGate) if (objectCache.Remove(hash, out var cached)) cached.Guard.Dispose();
                    File.Delete(file); removed++; bytes += size;
                }
            }
        }
        // The first value counts distinct referenced hashes, not datasets.
        return new StorageObjectCleanup(referenced.Count, removed, bytes);
    }, token);

    // ---- metadata revision ----
    public Task<DatasetMetadataEditInfo> ReadMetadataEditInfoAsync(string datasetId, CancellationToken token = default)
    {
        DataProtocol.ValidateDatasetId(datasetId);
        // The read lease is released as soon as the edit info has been taken.
        return Task.Run(() => { using var read = ReadMetadata(datasetId, token); return read.Info; }, token);
    }

    public Task<DatasetMetadataRevisionPreview> PreviewMetadataRevisionAsync(DatasetMetadataEdit edit, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(edit);
        DataProtocol.ValidateDatasetId(edit.DatasetId);
        return Task.Run(() =>
        {
            using var read = ReadMetadata(edit.DatasetId, token);
            // PlanRevision rejects the edit when the manifest hash has changed since the dataset
            // was opened for editing.
            var plan = PlanRevision(read.Info, edit);
            var manifest = read.Info.Manifest;
            string directory = Path.Combine(datasets, manifest.DatasetId);
            var storage = ReadStorage(directory, manifest);
            var request = new ImportRequest(Path.Combine(directory, "source.bin"), manifest.Format, plan.Metadata, plan.Layout, manifest.ArchiveEntry);
            // The preview decodes at most 20 events with the proposed layout, reading the payload
            // from the object store or from loose files.
            var first = CsvEventReader.ReadPayload(() => OpenPayload(directory, manifest, storage), request, null, token).Take(20).ToArray();
            // Extra disk estimate: no changes cost 0; a metadata-only change costs one manifest;
            // an event change also adds the event bytes. For example, 5,000,000 event bytes and a
            // 3,000-byte manifest give 5,003,000.
            long additional = plan.HasChanges ? (plan.ChangesEvents ? manifest.Events.Bytes : 0) + new FileInfo(Path.Combine(directory, "manifest.json")).Length : 0;
            return new DatasetMetadataRevisionPreview(read.Info, plan.Metadata, plan.Layout, first, additional, plan.ChangesEvents, plan.HasChanges);
        }, token);
    }

    /// <summary>
    /// Imports the retained source again under the corrected metadata as a new dataset that names
    /// its parent, then unloads the parent so the catalogue shows the revision.
    /// </summary>
    public Task<DatasetMetadataRevisionResult> ReviseMetadataAsync(DatasetMetadataEdit edit, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(edit);
        DataProtocol.ValidateDatasetId(edit.DatasetId);
        return Task.Run(() =>
        {
            DatasetManifest original, revised;
            using (var read = ReadMetadata(edit.DatasetId, token))
            {
                // Protected datasets are refused with the reason given by ReadMetadata.
                if (read.Info.IsProtected) throw new InvalidOperationException(read.Info.ProtectionReason);
                var plan = PlanRevision(read.Info, edit);
                original = read.Info.Manifest;
                // Without changes nothing is written, and the original is returned with false.
                if (!plan.HasChanges) return new DatasetMetadataRevisionResult(original.DatasetId, original, false);
                string directory = Path.Combine(datasets, original.DatasetId), prepared = Path.Combine(staging, "revision-" + Revision());
                CreateSafeDirectory(prepared);
                try
                {
                    string copy = Path.Combine(prepared, Path.GetFileName(original.Source.FileName));
                    // The source comes from loose source.bin when there is no storage record,
                    // otherwise from the object store by its hash. The copy is capped at the
                    // recorded size and must hash to the recorded value.
                    using (var input = ReadStorage(directory, original) is null ? File.OpenRead(Path.Combine(directory, "source.bin")) : OpenObject(original.Source.Sha256))
                        if (Copy(input, copy, original.Source.Bytes, token).Hash != original.Source.Sha256) throw new InvalidDataException("Retained source differs from its manifest.");
                    var conversion = original.Source.Conversion;
                    // Binary reader options are rebuilt from the conversion evidence: the same DBN
                    // instrument id and timestamp source, with sub-tick normalisation allowed
                    // unless the policy was "exact-100ns-required".
                    var request = DataProtocol.Snapshot(new ImportRequest(copy, original.Format, plan.Metadata, plan.Layout, original.ArchiveEntry)
                    {
                        Binary = conversion is null ? null : new BinaryImportOptions(DbnInstrumentId: conversion.DbnInstrumentId, AllowSubTickNormalization: conversion.TimestampPolicy != "exact-100ns-required") { TimestampSource = conversion.TimestampSource },
                    });
                    // The re-import runs while the parent's read lease is still held, records the
                    // parent id and manifest hash as its revision evidence, and reports nothing
                    // back through callbacks.
                    revised = ImportCore(request, new DatasetRevisionEvidence(1, "metadata-correction", original.DatasetId, read.Info.ManifestSha256), token, null, null);
                }
                finally { if (Directory.Exists(prepared)) Directory.Delete(prepared, true); }
            }
            // The parent is unloaded only after its read lease has been disposed.
            TransitionOne(original.DatasetId, "unload", token);
            return new DatasetMetadataRevisionResult(original.DatasetId, revised, true);
        }, token);
    }

    /// <summary>
    /// The returned MetadataRead owns the shared lease, and the caller must dispose it.
    /// </summary>
    private MetadataRead ReadMetadata(string id, CancellationToken token)
    {
        FileStream lease; LifecycleState? state;
        using (AcquireControl(token))
        {
            if (!IsActive(id) || !Directory.Exists(Path.Combine(datasets, id))) throw new InvalidOperationException("Dataset is unloaded or missing. Restore it before editing.");
            state = ReadState(id);
            // false asks for a shared lease here, where compaction and purge pass true.
            lease = OpenLease(id, false);
        }
        try
        {
            var manifest = ReadManifest(id);
            string hash = HashManifest(Path.Combine(datasets, id));
            // A catalogue record whose hash disagrees with the manifest on disk stops the edit.
            if (state is not null && state.ManifestSha256 != hash) throw new InvalidDataException("Dataset manifest differs from its catalog record.");
            bool isProtected = state?.Protected == true || IsRetiredIdentity(id);
            return new MetadataRead(lease, new DatasetMetadataEditInfo(manifest, hash, isProtected, isProtected ? "Protected data keeps its original metadata." : ""), state?.Revision ?? "");
        }
        catch { lease.Dispose(); throw; }
    }

    private static RevisionPlan PlanRevision(DatasetMetadataEditInfo info, DatasetMetadataEdit edit)
    {
        var original = info.Manifest;
        // The edit must name the same dataset and the same manifest hash that were read, or it is
        // rejected as stale.
        if (edit.DatasetId != original.DatasetId || edit.ExpectedManifestSha256 != info.ManifestSha256)
            throw new InvalidOperationException("The dataset changed since it was opened for editing. Reopen it and try again.");
        // A null currency keeps the original; the symbol is always taken from the edit.
        var instrument = original.Metadata.Instrument with { Symbol = edit.Symbol, Currency = edit.Currency ?? original.Metadata.Instrument.Currency };
        var metadata = original.Metadata with { DisplayName = edit.DisplayName, Vendor = edit.Vendor, Instrument = instrument };
        var layout = original.Layout with { Time = edit.SourceTime };
        // The proposed identity passes every import rule before anything is shown or written.
        _ = DataProtocol.DatasetIdentity(original with { DatasetId = "", Metadata = metadata, Layout = layout });
        // Only the symbol or the source time zone changes the events; display name, vendor and
        // currency alone change only the metadata.
        bool changesEvents = instrument.Symbol != original.Metadata.Instrument.Symbol || layout.Time != original.Layout.Time;
        bool hasChanges = changesEvents || metadata != original.Metadata;
        return new RevisionPlan(metadata, layout, changesEvents, hasChanges);
    }

    // ---- removal: purge, permanent-unload batches and their cleanup ----
    private DatasetLifecycleItem PurgeOne(string id, CancellationToken token, bool unloadedNow)
    {
        string directory = Path.Combine(datasets, id), quarantine = QuarantinePath(id);
        LifecycleState purging; FileStream lease;
        using (AcquireControl(token))
        {
            // The checks run in order: permanently unloaded, not unloaded yet, protected, already
            // purged, then retention not yet expired (skipped when the dataset was unloaded in
            // this same call).
            if (IsPermanentlyUnloaded(id)) return new(id, "already_removed");
            var current = ReadState(id);
            if (current is null || current.State == "active") return new(id, unloadedNow ? "not_unloaded" : "not_expired");
            if (current.Protected) return new(id, "protected");
            if (current.State == "purged") return new(id, "already_purged");
            if (!unloadedNow && current.State == "unloaded" && Now() < current.RetainUntilUtc!.Value) return new(id, "not_expired");
            try { lease = OpenLease(id, true); }
            catch (IOException) { return new(id, "busy", "The dataset is being read; retry after the reader finishes."); }
            try
            {
                ReleaseCachedDatasetForRemoval(id);
                CheckSafePath(directory); CheckSafePath(quarantine);
                // If both the dataset and its quarantine copy exist, the state is inconsistent,
                // and nothing is touched.
                if (Directory.Exists(directory) && Directory.Exists(quarantine)) throw new InvalidDataException("Both dataset and removal copies exist; nothing was removed.");
                // The state becomes "purging" and is written before the directory moves, so an
                // interruption leaves a record of the removal.
                purging = current with { Revision = Revision(), State = "purging" };
                token.ThrowIfCancellationRequested();
                WriteState(purging);
                if (Directory.Exists(directory)) { ValidateOwnedFiles(directory, false); Directory.Move(directory, quarantine); }
            }
            catch { lease.Dispose(); throw; }
        }
        // The files are deleted under the exclusive lease alone, with the control lock released.
        using (lease)
        {
            if (Directory.Exists(quarantine))
            {
                ValidateOwnedFiles(quarantine, true);
                // The manifest goes last, so an interrupted removal still describes what is left.
                foreach (string name in AllDatasetFiles.Where(x => x != "manifest.json").Append("manifest.json"))
                { string file = Path.Combine(quarantine, name); CheckSafePath(file); if (File.Exists(file)) File.Delete(file); }
                // The directory is deleted non-recursively, so it fails if files outside the known
                // dataset files remain.
                Directory.Delete(quarantine, false);
            }
        }
        using (AcquireControl(token, true))
        {
            // If the revision changed while the lock was released, another operation has touched
            // the state, and "purged" is not written over it.
            if (ReadState(id)?.Revision != purging.Revision) return new(id, "busy", "Dataset state changed during removal; refresh and retry.");
            WriteState(purging with { Revision = Revision(), State = "purged" });
        }
        return new(id, "purged");
    }

    /// <summary>
    /// Appends a removal batch to the chain and moves the head to it. A revision names a "remove"
    /// batch; "reimport" commits a batch that brings the ids back.
    /// </summary>
    private void CommitRemovalBatch(string[] ids, string revisionOrAction, CancellationToken token)
    {
        // "reimport" gets a fresh revision; any other value is itself the revision of a "remove"
        // batch and must be a 32-digit "N" GUID.
        string action = revisionOrAction == "reimport" ? "reimport" : "remove", revision = action == "remove" ? revisionOrAction : Revision();
        if (!Guid.TryParseExact(revision, "N", out _) || ids.Length == 0) throw new ArgumentException("Invalid removal batch.");
        foreach (var id in ids) DataProtocol.ValidateDatasetId(id);
        var parent = ReadRemovalHead();
        CreateSafeDirectory(RemovalRoot);
        // The sequence continues from the current head; the first batch gets 1.
        var batch = new RemovalBatch(1, (parent?.Sequence ?? 0) + 1, revision, parent!, action, ids.Length, Now());
        var header = JsonSerializer.SerializeToUtf8Bytes(batch, IndexJson);
        // The 4092-byte bound keeps the length prefix plus header within 4096 bytes.
        if (header.Length > 4092) throw new InvalidDataException("Removal batch header exceeds its bound.");
        string path = RemovalBatchPath(revision); CheckSafePath(path);
        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            // Batch file layout: a 4-byte little-endian header length, the JSON header, then each
            // hex id decoded to raw bytes.
            Span<byte> length = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(length, header.Length);
            output.Write(length); output.Write(header);
            foreach (var id in ids) { token.ThrowIfCancellationRequested(); output.Write(Convert.FromHexString(id)); }
            output.Flush(true);
        }
        string sha;
        // The hash of the finished batch file goes into the head, tying the head to these exact
        // bytes.
        using (var input = File.OpenRead(path)) sha = Convert.ToHexStringLower(SHA256.HashData(input));
        string temporary = RemovalHeadPath + "." + Revision() + ".tmp"; CheckSafePath(temporary);
        try
        {
            // The new head is written to a temporary file and moved over the old one; the
            // catalogue index is invalidated just before that move.
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(output, new RemovalHead(1, batch.Sequence, revision, sha), IndexJson); output.Flush(true); }
            InvalidateCatalogIndex(ids);
            File.Move(temporary, RemovalHeadPath, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>Keeps the user-facing outcome of a permanent unload beside its removal batch.</summary>
    private void WriteUnloadBatch(string batch, DatasetLifecycleResult result, DateTimeOffset publishedUtc, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        CreateSafeDirectory(RemovalRoot);
        // CreateNew allows only one unload record per batch.
        string path = Path.Combine(RemovalRoot, batch + ".unload.json"); CheckSafePath(path);
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        JsonSerializer.Serialize(output, new { Version = 1, Batch = batch, PublishedUtc = publishedUtc, result.Items }, IndexJson);
        output.Flush(true);
    }

    /// <summary>
    /// Returns where cleanup of this batch should resume; 0 when no cursor file exists.
    /// </summary>
    private int ReadRemovalCursor(RemovalHead head, int count)
    {
        string path = RemovalCursorPath(head.Revision); CheckSafePath(path);
        if (!File.Exists(path)) return 0;
        using var input = File.OpenRead(path);
        if (input.Length > 4096) throw new InvalidDataException("Cleanup progress exceeds its bound.");
        var cursor = JsonSerializer.Deserialize<RemovalCursor>(input, IndexJson);
        // A cursor counts only when its version, revision and hash match the head; Next is clamped
        // into 0..count, so 7 with a count of 5 gives 5.
        return cursor is { Version: 1 } && cursor.Revision == head.Revision && cursor.Sha256 == head.Sha256 ? Math.Clamp(cursor.Next, 0, count) : 0;
    }

    /// <summary>
    /// Removes the retained copies of permanently unloaded datasets, oldest batch first, resuming
    /// each batch at its saved cursor. A busy or failing dataset stops its batch for this pass.
    /// </summary>
    public Task<PermanentCleanupResult> CleanupPermanentUnloadsAsync(CancellationToken token = default) => Task.Run(() =>
    {
        RemovalDescriptor[] batches;
        // The batch list is read under the control lock, and the batches are then processed
        // without it.
        using (AcquireControl(token, true)) batches = ReadRemovalSnapshot(token).Batches;
        long removed = 0, pending = 0;
        var attention = new List<DatasetLifecycleItem>();
        foreach (var (head, batch) in batches.Where(x => x.Batch.Action == "remove").Reverse())
        {
            string[] ids;
            using (var input = new FileStream(RemovalBatchPath(head.Revision), FileMode.Open, FileAccess.Read, FileShare.Read))
            { ReadRemovalBatch(head, input); ids = [.. ReadRemovalIds(input, batch.Count, token)]; }
            int next = ReadRemovalCursor(head, batch.Count);
            for (; next < ids.Length; next++)
            {
                DatasetLifecycleItem item;
                try { item = CleanupPermanentCopy(ids[next], head.Revision, token); }
                catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or JsonException)
                { item = new(ids[next], "failed", error.Message); }
                if (item.Status == "removed_copy") removed++;
                // A busy or failed id ends this batch for the pass without advancing the cursor,
                // so the next pass retries it.
                if (item.Status is "busy" or "failed") { attention.Add(item); break; }
                // Progress is saved after every id, so a restart does not redo finished ids.
                WriteRemovalCursor(head, next + 1);
            }
            // Counts batches left unfinished in this pass.
            if (next < ids.Length) pending++;
        }
        return new PermanentCleanupResult(removed, pending, [.. attention]);
    }, token);
}
