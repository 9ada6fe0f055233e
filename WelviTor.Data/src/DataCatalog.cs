/*
 * Verifies, exports and previews dataset files kept under the catalogue roots, and keeps a
 * compressed catalogue index that is tied to a revision file and an append-only change log. Every
 * file operation checks its path and each of its ancestors for reparse points before it starts,
 * and many check again afterwards. Public entry points take the AcquireControl scope before they
 * read lifecycle state. At startup the saved index is used as it is when its revision matches the
 * revision file. Otherwise the change log is replayed to find the datasets to reread, and if that
 * fails a full parallel rescan runs through RefreshIndexCore. InvalidateCatalogIndex moves the
 * revision forward and appends the log record that links the old revision to the new one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Data;

public sealed partial class DataCatalog
{
    /// <summary>
    /// Checks that a file has exactly the expected length and SHA-256 digest. It streams the file
    /// in BufferSize chunks and throws InvalidDataException on any mismatch.
    /// </summary>
    private static void VerifyFile(string path, string expectedHash, long expectedBytes, CancellationToken cancellationToken)
    {
        CheckSafePath(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
        // The length is compared before any hashing, so a file of the wrong size fails without
        // being read.
        if (stream.Length != expectedBytes) throw new InvalidDataException("File length mismatch: " + Path.GetFileName(path) + ".");
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        long checkedBytes = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int read = stream.Read(buffer); if (read == 0) break;
            // The running byte count stops hashing as soon as more bytes arrive than were expected
            // at open, which catches a file that is appended to while it is being read.
            checkedBytes += read; if (checkedBytes > expectedBytes) throw new InvalidDataException("A catalog file grew during verification.");
            sha256.AppendData(buffer, 0, read);
        }
        // The digest is formatted as lowercase hex and compared ordinally, so expectedHash must
        // also be lowercase. A digest stored in uppercase never matches.
        if (checkedBytes != expectedBytes || !string.Equals(Convert.ToHexStringLower(sha256.GetHashAndReset()), expectedHash, StringComparison.Ordinal))
            throw new InvalidDataException("SHA256 or length mismatch: " + Path.GetFileName(path) + ".");
        // The path is checked again after reading, so a reparse point that appeared on the path
        // during the read still makes the call fail.
        CheckSafePath(path);
    }
    /// <summary>
    /// Applies the reparse-point check to the catalogue root, the datasets directory and the
    /// staging directory.
    /// </summary>
    private void CheckCatalog()
    {
        CheckSafePath(root);
        CheckSafePath(datasets);
        CheckSafePath(staging);
    }
    /// <summary>
    /// The path is checked both before and after creation, so a link placed at the new directory or
    /// at any ancestor is rejected.
    /// </summary>
    private static void CreateSafeDirectory(string path)
    {
        CheckSafePath(path);
        Directory.CreateDirectory(path);
        CheckSafePath(path);
    }
    /// <summary>
    /// Resolves the path to a full path and walks up through every ancestor to the volume root. It
    /// throws IOException if any component that exists carries the ReparsePoint attribute.
    /// Components that do not exist yet are skipped, so the check accepts paths that are about to
    /// be created.
    /// </summary>
    private static void CheckSafePath(string path)
    {
        var full = Path.GetFullPath(path);
        while (true)
        {
            try
            {
                if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Catalog paths cannot contain symbolic links or reparse points.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            var parent = Path.GetDirectoryName(full);
            // GetDirectoryName returns null at a root, which ends the walk. The equality test is a
            // second way out if the parent does not change.
            if (parent is null || parent == full) break;
            full = parent;
        }
    }

    /// <summary>
    /// The id and the destination are validated on the caller's thread, so bad arguments throw at
    /// once instead of being wrapped in the returned task.
    /// </summary>
    public Task ExportSourceAsync(string datasetId,string destination,bool decodedCsv=false,CancellationToken token=default)
    {
        DataProtocol.ValidateDatasetId(datasetId);
        if(!Path.IsPathFullyQualified(destination))throw new ArgumentException("Export destination must be absolute.");
        return Task.Run(()=>
        {
            FileStream? lease;
            LifecycleState? expectedState;
            // The control scope covers only the state check and opening the lease. The copy below
            // runs after the scope is released, while the lease stays open until the export
            // finishes.
            using(AcquireControl(token))
            {
                RequireNotPermanentlyUnloaded(datasetId);
                expectedState=ReadState(datasetId);
                // A missing state record is allowed. A record in any state other than active or
                // unloaded rejects the export.
                if(expectedState is not null and { State: not "active" and not "unloaded" })throw new InvalidOperationException("Dataset sources are no longer retained.");
                lease=OpenLease(datasetId,false);
            }
            using(lease)
            {
            var manifest=ReadManifest(datasetId);
            // When a state record exists, its recorded manifest hash must match the manifest on
            // disk, so an edited manifest cannot drive the export.
            if(expectedState!=null&&HashManifest(Path.Combine(datasets,datasetId))!=expectedState.ManifestSha256)throw new InvalidDataException("Retained source manifest changed.");
            var source=Path.Combine(datasets,datasetId);
            var compact=ReadStorage(source,manifest);
            // decodedCsv selects the decoded payload's digest and length. Otherwise the raw source
            // bytes' digest and length are used.
            var expectedHash=decodedCsv?manifest.Source.PayloadSha256:manifest.Source.Sha256;
            var expectedBytes=decodedCsv?manifest.Source.PayloadBytes:manifest.Source.Bytes;
            // The temporary name is the destination followed by 32 hex characters and ".tmp", so
            // it sits in the destination's directory.
            var temporary=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
            CheckSafePath(temporary);CheckSafePath(destination);
            try
            {
                // The input is the decoded payload, or source.bin when there is no compact
                // storage, or the stored object addressed by the source digest.
                using(var input=decodedCsv?OpenPayload(source,manifest,compact):compact is null?File.OpenRead(Path.Combine(source,"source.bin")):OpenObject(manifest.Source.Sha256))
                {
                    var copied=Copy(input,temporary,expectedBytes,token);
                    // Both the digest and the byte count of the copy must match the manifest
                    // before the temporary file is moved into place.
                    if(copied.Hash!=expectedHash||copied.Bytes!=expectedBytes)throw new InvalidDataException("Source export failed verification.");
                }
                token.ThrowIfCancellationRequested();
                // File.Move is called without overwrite, so an existing file at the destination
                // makes the export throw.
                File.Move(temporary,destination);
            }
            finally
            {
                // This removes the temporary file when verification, cancellation or the move
                // fails. After a successful move the file no longer exists under that name.
                CheckSafePath(temporary);if(File.Exists(temporary))File.Delete(temporary);
            }
            }
        },token);
    }
    public Task<DatasetHeadPreview> ReadHeadPreviewAsync(string datasetId, CancellationToken cancellationToken = default)
    {
        DataProtocol.ValidateDatasetId(datasetId);
        // This is the ten-record preview. ReadHeadPreview applies its exact-count check only to
        // this size.
        return Task.Run(() => ReadHeadPreview(datasetId, 10, cancellationToken), cancellationToken);
    }

    public Task<DatasetHeadPreview> ReadInstrumentSampleAsync(string datasetId,CancellationToken cancellationToken = default)
    {
        DataProtocol.ValidateDatasetId(datasetId);
        // This is a sample of up to 2048 records. Because the maximum exceeds 10, ReadHeadPreview
        // caps it at 4 MiB of stream bytes.
        return Task.Run(() => ReadHeadPreview(datasetId, 2048, cancellationToken), cancellationToken);
    }
    /// <summary>
    /// Reads up to maximumRecords newline-delimited records from the stored event file. It passes
    /// each record through AddStoredRow and returns the rows with the number of stream bytes
    /// consumed.
    /// </summary>
    private DatasetHeadPreview ReadHeadPreview(string id, int maximumRecords, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        FileStream lease;
        using (AcquireControl(token))
        {
            // Only active datasets can be previewed. The check and OpenLease happen inside the
            // control scope.
            if (!IsActive(id)) throw new InvalidOperationException("Dataset is unloaded. Restore it before previewing.");
            lease = OpenLease(id, false);
        }
        using (lease)
        {
        var manifest = ReadManifest(id);
        var state = ReadState(id);
        if (state != null && HashManifest(Path.Combine(datasets, id)) != state.ManifestSha256)
            throw new InvalidDataException("Dataset manifest differs from its catalog record.");
        var source = Path.Combine(datasets, id);
        var compact=ReadStorage(source,manifest);
        // Compact storage keeps events under CompressedEventsName. Otherwise they are in
        // events.ndjson.
        var eventsPath = Path.Combine(source, compact is null ? "events.ndjson" : CompressedEventsName);
        CheckSafePath(eventsPath);
        using var events = EventFiles.OpenRead(eventsPath);
        // The on-disk length is compared with the compact storage's event byte count when compact
        // storage exists, and otherwise with the manifest's count.
        if (new FileInfo(eventsPath).Length != (compact?.Events.Bytes ?? manifest.Events.Bytes))
            throw new InvalidDataException("Stored event file length differs from the manifest.");
        var rows = new List<DatasetPreviewRow>(maximumRecords);
        using var record = new MemoryStream();
        long bytesRead=0;
        while (rows.Count < maximumRecords)
        {
            token.ThrowIfCancellationRequested();
            int value = events.ReadByte();
            if (value < 0)
            {
                // A final record with no trailing newline is still emitted at end of stream.
                if (record.Length != 0) Flush();
                break;
            }
            bytesRead++;
            // bytesRead is incremented before this test, so the byte that reaches 4,194,304 is
            // dropped and the partial record in progress is discarded without a Flush. The
            // ten-record preview has no such cap. It is bounded only by the 1 MiB limit per
            // record.
            if (maximumRecords > 10 && bytesRead >= 4_194_304) break;
            // Each newline flushes, including an empty line.
            if (value == '\n') Flush();
            else { if (record.Length >= 1024 * 1024) throw new InvalidDataException("Stored preview record exceeds 1 MiB."); record.WriteByte((byte)value); }
        }
        // For the ten-record preview the row count must equal min(10, event count). A manifest
        // listing 3 events must produce exactly 3 rows, and one listing 500 must produce 10.
        if (maximumRecords == 10 && rows.Count != Math.Min(10L, manifest.Events.Count))
            throw new InvalidDataException("Stored preview record count differs from the manifest.");
        return new(manifest, rows.ToArray(),bytesRead);

        // Wraps the shared record buffer and row list in a PreviewState and passes it by reference
        // to AddStoredRow.
        void Flush()
        {
            var state = new PreviewState(record, rows);
            AddStoredRow(ref state);
        }
    }
    }
    private string IndexPath { get => Path.Combine(lifecycle, "catalog-index-v2.gz"); }
    private string LegacyIndexPath { get => Path.Combine(lifecycle, "catalog-index.json"); }
    private string IndexRevisionPath { get => Path.Combine(lifecycle, "catalog-index-revision.txt"); }
    /// <summary>
    /// SHA-256 of the root path string's UTF-8 bytes, as lowercase hex. It is stored in every index
    /// this class writes.
    /// </summary>
    private string IndexWorkspace => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(root)));
    /// <summary>
    /// Returns null, without rescanning, when no index can be read or the index's revision differs
    /// from the revision file. Otherwise it returns the cached manifests with permanent unloads
    /// filtered out.
    /// </summary>
    public DatasetManifest[] ReadCachedCatalog(CancellationToken token = default)
    {
        using var control = AcquireControl(token);
        var index = ReadIndex(token);
        if (index == null || index.Revision != IndexRevision()) return null;
        return FilterPermanentUnloads([.. index.Entries.Select(e => e.Manifest)], token);
    }

    /// <summary>
    /// Always rescans the dataset directories. Saved index entries are reused only where the
    /// manifest stamp is unchanged.
    /// </summary>
    public DatasetManifest[] ListIndexed(IProgress<CatalogLoadProgress> progress = null, CancellationToken token = default)
    {
        using var control = AcquireControl(token);
        CheckCatalog();
        return RefreshIndexCore(ReadIndex(token, progress), progress, token);
    }

    /// <summary>
    /// Rebuilds the index from the directories of datasets that are neither inactive nor retired.
    /// In parallel, each directory's manifest stamp is compared with the cached entry, and the
    /// entry is either reused or reread. Results are stored by position, so the output follows the
    /// sorted directory order. The index is then written, unless there are more entries than
    /// MaximumIndexEntries.
    /// </summary>
    private DatasetManifest[] RefreshIndexCore(CatalogIndex snapshot, IProgress<CatalogLoadProgress> progress, CancellationToken token)
    {
        CheckCatalog();
        var cached = snapshot?.Entries.ToDictionary(entry => entry.Manifest.DatasetId, StringComparer.Ordinal)
            ?? new Dictionary<string, IndexEntry>(StringComparer.Ordinal);
        progress?.Report(new(0, 0, "Checking saved retirement records"));
        var retired = RetirementIdsForCatalog();
        var inactive = ReadInactiveStateIds(progress, token);
        var directories = DiscoverActiveDirectories(inactive, retired, progress, token);
        var entries = new IndexEntry[directories.Length];
        var manifests = new IndexManifestPool();
        int reused = 0, read = 0, completed = 0;
        long lastProgress = Environment.TickCount64;
        progress?.Report(new(0, entries.Length));
        try
        {
            Parallel.For(0, directories.Length, new ParallelOptions
            {
                CancellationToken = token,
                MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount - 1, 1, 8)
            }, i =>
            {
                var directory = directories[i];
                var id = Path.GetFileName(directory);
                // A directory whose name is not a valid dataset id aborts the whole refresh.
                DataProtocol.ValidateDatasetId(id);
                var stamp = ReadManifestStamp(directory);
                if (cached.TryGetValue(id, out var entry) && entry.Stamp == stamp)
                {
                    entries[i] = entry;
                    Interlocked.Increment(ref reused);
                }
                else
                {
                    var manifest = ReadManifestDirectory(id, directory, true);
                    // The stamp is read again after the manifest, so a manifest that changes
                    // mid-read fails the refresh instead of caching a mismatched stamp.
                    if (ReadManifestStamp(directory) != stamp)
                        throw new IOException("Dataset metadata changed while indexing. Refresh the catalogue again.");
                    entries[i] = new(stamp, manifests.Share(manifest));
                    Interlocked.Increment(ref read);
                }
                var finished = Interlocked.Increment(ref completed);
                // && binds tighter than ||. The last completion always reports. Any other
                // completion reports only on multiples of 256, and only when 250 ms have passed.
                if (finished == entries.Length || finished % 256 == 0 && Environment.TickCount64 - Interlocked.Read(in lastProgress) >= 250)
                {
                    Interlocked.Exchange(ref lastProgress, Environment.TickCount64);
                    progress?.Report(new(finished, entries.Length));
                }
            });
        }
        catch (AggregateException error) when (error.Flatten().InnerExceptions.Count == 1)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.Flatten().InnerExceptions[0]).Throw();
            throw;
        }
        token.ThrowIfCancellationRequested();
        CheckCatalog();
        // When the entry count exceeds MaximumIndexEntries, no index is written and compact is
        // false.
        var compact = entries.Length <= MaximumIndexEntries && WriteIndexWithProgress(
            new(2, IndexWorkspace, IndexRevision(), entries), token, progress);
        LastIndexStatistics = new(reused, read, compact);
        return [.. entries.Select(e => e.Manifest)];
    }

    /// <summary>
    /// The stamp is the manifest's length, last-write ticks and creation ticks. It throws when the
    /// manifest is missing or longer than MaximumManifestBytes.
    /// </summary>
    private static ManifestStamp ReadManifestStamp(string directory)
    {
        var path = Path.Combine(directory, "manifest.json");
        CheckSafePath(path);
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > MaximumManifestBytes) throw new InvalidDataException("Dataset manifest is missing or exceeds 1 MiB.");
        return new(info.Length, info.LastWriteTimeUtc.Ticks, info.CreationTimeUtc.Ticks);
    }

    /// <summary>
    /// Returns "initial" when there is no revision file. It returns "invalid" when the file is not
    /// exactly 32 bytes or is not an "N"-format GUID. Otherwise it returns the GUID text.
    /// </summary>
    private string IndexRevision()
    {
        CheckSafePath(IndexRevisionPath);
        if (!File.Exists(IndexRevisionPath)) return "initial";
        using var stream = File.OpenRead(IndexRevisionPath);
        if (stream.Length != 32) return "invalid";
        var text = new StreamReader(stream).ReadToEnd();
        return Guid.TryParseExact(text, "N", out _) ? text : "invalid";
    }

    /// <summary>
    /// Moves the revision forward to a new GUID. If changedIds is empty, no log record is written,
    /// so the next startup cannot chain to the new revision and falls back to a full refresh.
    /// </summary>
    private void InvalidateCatalogIndex(params string[] changedIds)
    {
        var temporary = IndexRevisionPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        CheckSafePath(IndexRevisionPath); CheckSafePath(temporary);
        try
        {
            var revision = Guid.NewGuid().ToString("N");
            // The change record is appended before the revision file is replaced. If the move then
            // fails, the orphan record starts from the same revision as the next one, and
            // ChangedIndexIds replaces it.
            RecordIndexChanges(IndexRevision(), revision, changedIds);
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.ASCII.GetBytes(revision));
                // The 32 ASCII bytes are flushed to disk before the move, so the revision file is
                // never replaced with partial content.
                stream.Flush(true);
            }
            File.Move(temporary, IndexRevisionPath, true);
        }
        finally
        {
            CheckSafePath(temporary);if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private string IndexChangesPath { get => Path.Combine(lifecycle, "catalog-index-changes-v2.jsonl"); }

    /// <summary>
    /// Loads the catalogue in three stages. It uses the saved index when its revision is current.
    /// Otherwise it replays the change log and rereads only the changed datasets. If neither works,
    /// it rescans everything.
    /// </summary>
    public DatasetManifest[] LoadStartupCatalog(IProgress<CatalogLoadProgress> progress=null,CancellationToken token=default)
    {
        using var control=AcquireControl(token);
        CheckCatalog();
        var snapshot = ReadIndex(token, progress);
        if (snapshot != null)
        {
            var current = IndexRevision();
            if (snapshot.Revision == current)
            {
                // On this path every entry counts as reused and none as reread.
                LastIndexStatistics = new(snapshot.Entries.Length, 0, true);
                return FilterPermanentUnloads([.. snapshot.Entries.Select(e => e.Manifest)], token);
            }
            progress?.Report(new(0, 0, "Checking saved catalogue changes"));
            var changed = ChangedIndexIds(snapshot.Revision, current, token);
            if (changed != null)
            {
                var retired = RetirementIdsForCatalog();
                var recovered = new Dictionary<string, IndexEntry>(StringComparer.Ordinal);
                int count = 0, index = 0;
                long last = Environment.TickCount64;
                progress?.Report(new(0, changed.Count, "Recovering saved catalogue changes"));
                foreach (var id in changed)
                {
                    token.ThrowIfCancellationRequested();
                    var directory = Path.Combine(datasets, id);
                    CheckSafePath(directory);
                    // Retired ids and ids that are not active are left out of recovered. Because
                    // every changed id is also dropped from the snapshot below, these datasets
                    // leave the catalogue.
                    if (!retired.Contains(id))
                    {
                        var state = ReadState(id);
                        if ((state == null || state.State == "active") && Directory.Exists(directory))
                        {
                            var stamp = ReadManifestStamp(directory);
                            var manifest = ReadManifestDirectory(id, directory, true);
                            if (ReadManifestStamp(directory) != stamp)
                                throw new IOException("Changed metadata moved during startup. Refresh the catalogue.");
                            recovered[id] = new(stamp, manifest);
                            count++;
                        }
                    }
                    index++;
                    if (index == changed.Count || Environment.TickCount64 - last >= 250) { last = Environment.TickCount64; progress?.Report(new(index, changed.Count, "Recovering saved catalogue changes")); }
                }
                var updated = new List<IndexEntry>(snapshot.Entries.Length + recovered.Count);
                foreach (var entry in snapshot.Entries) { token.ThrowIfCancellationRequested(); if (!changed.Contains(entry.Manifest.DatasetId)) updated.Add(entry); }
                updated.AddRange(recovered.Values);
                // Sorting by id keeps the merged list in a deterministic order.
                updated.Sort((a, b) => StringComparer.Ordinal.Compare(a.Manifest.DatasetId, b.Manifest.DatasetId));
                CheckCatalog();
                // The index is rewritten when it has at most 10,000 entries, when 1024 or more ids
                // changed, or when the change log has reached 8 MiB. Otherwise it is reported as
                // compact without a rewrite, leaving the snapshot and log to be replayed next
                // time. Example: 50,000 entries, 20 changes and a 100 KiB log produce no rewrite.
                // A catalogue of 5,000 entries is always rewritten.
                var compact = !(updated.Count <= 10_000 || changed.Count >= 1024
                    || new FileInfo(IndexChangesPath).Length >= 8 * 1024 * 1024)
                    || WriteIndexWithProgress(new(2, IndexWorkspace, current, [.. updated]), token, progress);
                // The statistics count the reread datasets as read and all remaining entries as
                // reused.
                LastIndexStatistics = new(updated.Count - count, count, compact);
                return FilterPermanentUnloads([.. updated.Select(e => e.Manifest)], token);
            }
        }
        progress?.Report(new(0, 0, "Recovering catalogue after interrupted or untracked changes"));
        return RefreshIndexCore(snapshot, progress, token);
    }

    /// <summary>
    /// Appends one JSON line that records a revision step and its distinct ids, then flushes it to
    /// disk. Nothing is recorded when there are no ids or no compact index exists. It also gives up
    /// when the log is over MaximumIndexChangeBytes or the record is over 2 MiB. IO and access
    /// errors are ignored. Any skipped record breaks the chain, so the next startup rescans fully.
    /// </summary>
    private void RecordIndexChanges(string from, string to, string[] ids)
    {
        if (ids.Length == 0 || !File.Exists(IndexPath)) return;
        try
        {
            foreach (var id in ids) DataProtocol.ValidateDatasetId(id);
            CheckSafePath(IndexChangesPath);
            if (File.Exists(IndexChangesPath) && new FileInfo(IndexChangesPath).Length > MaximumIndexChangeBytes) return;
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new IndexChange(from, to, [.. ids.Distinct(StringComparer.Ordinal)]), IndexJson);
            if (bytes.Length > 2 * 1024 * 1024) return;
            using var stream = new FileStream(IndexChangesPath, FileMode.Append, FileAccess.Write, FileShare.Read);
            stream.Write(bytes);stream.WriteByte((byte)'\n');stream.Flush(true);
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Walks the log from the snapshot revision to the current one and collects the ids touched
    /// along the way. It returns null, which forces a rescan, on any malformed record, repeated
    /// target revision, broken chain or oversize result. Example: with records A→B {d1} and B→C
    /// {d2}, the walk from A to C returns {d1, d2}.
    /// </summary>
    private HashSet<string> ChangedIndexIds(string from, string to, CancellationToken token)
    {
        try
        {
            CheckSafePath(IndexChangesPath);
            if (!File.Exists(IndexChangesPath) || new FileInfo(IndexChangesPath).Length > MaximumIndexChangeBytes) return null;
            var combined = new HashSet<string>(StringComparer.Ordinal); var visited = new HashSet<Guid>();
            var current = from; IndexChange pending = null; bool synchronized = false;
            using var stream = new FileStream(IndexChangesPath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
            foreach (var bytes in ReadIndexChangeRecords(stream, token))
            {
                token.ThrowIfCancellationRequested();
                if (JsonSerializer.Deserialize<IndexChange>(bytes, IndexJson) is not { Ids.Length: > 0 } edit || edit.From == edit.To
                    || !Guid.TryParseExact(edit.To, "N", out var revision) || (edit.From != "initial" && !Guid.TryParseExact(edit.From, "N", out _)) || !visited.Add(revision)) return null;
                foreach (var id in edit.Ids) DataProtocol.ValidateDatasetId(id);
                if (!synchronized)
                {
                    // Records before the first one that starts at the snapshot revision are
                    // skipped, after validation.
                    if (edit.From != from) continue;
                    synchronized = true; pending = edit; continue;
                }
                // A record that starts where the pending one started supersedes it, dropping the
                // pending ids. A record that starts where the pending one ended commits the
                // pending ids and advances the walk.
                if (edit.From == current) pending = edit;
                else if (pending != null && edit.From == pending.To) { combined.UnionWith(pending.Ids); current = pending.To; pending = edit; }
                else return null;
                if (combined.Count > MaximumIndexEntries) return null;
            }
            // The last pending record is committed only if it ends at the current revision. If no
            // record ever matched, current stays at from, and the method returns null.
            if (pending?.To == to) { combined.UnionWith(pending.Ids); current = pending.To; }
            return current == to && combined.Count <= MaximumIndexEntries ? combined : null;
        }
        catch (Exception error) when (IndexReadFailure(error)) { return null; }
    }

    /// <summary>
    /// Lazily splits the stream into newline-delimited records, including a final line without a
    /// newline. An empty line becomes an empty array, which the JSON read rejects with
    /// JsonException.
    /// </summary>
    private static IEnumerable<byte[]> ReadIndexChangeRecords(Stream input, CancellationToken token)
    {
        using var memory = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true)
        {
            token.ThrowIfCancellationRequested();
            int read = input.Read(buffer);
            if (read == 0) break;
            for (int offset = 0; offset < read; offset++)
            {
                if (buffer[offset] != (byte)'\n') { memory.WriteByte(buffer[offset]); continue; }
                memory.Position = 0;
                yield return memory.ToArray();
                memory.SetLength(0);
            }
        }
        token.ThrowIfCancellationRequested();
        if (memory.Length > 0)
        {
            memory.Position = 0;
            yield return memory.ToArray();
        }
    }

    /// <summary>
    /// Collects ids whose saved state record exists and is not "active", plus the ids in the
    /// removal snapshot. State files are listed first and then read in parallel with at most four
    /// workers.
    /// </summary>
    private HashSet<string> ReadInactiveStateIds(IProgress<CatalogLoadProgress> progress, CancellationToken token)
    {
        var states = Path.Combine(lifecycle, "states");
        CheckSafePath(states);
        var storedIds = new List<string>();
        long last = Environment.TickCount64;
        progress?.Report(new(0, 0, "Finding saved unload states"));
        foreach (var path in Directory.EnumerateFiles(states, "*.json"))
        {
            token.ThrowIfCancellationRequested();
            storedIds.Add(Path.GetFileNameWithoutExtension(path));
            if (Environment.TickCount64 - last >= 250) { last = Environment.TickCount64; progress?.Report(new(storedIds.Count, 0, "Finding saved unload states")); }
        }
        var inactive = new bool[storedIds.Count]; int completed = 0;
        progress?.Report(new(0, storedIds.Count, "Recovering saved unload states"));
        try
        {
            Parallel.For(0, storedIds.Count, new ParallelOptions
            {
                CancellationToken = token,
                MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount - 1, 1, 4)
            }, i =>
            {
                token.ThrowIfCancellationRequested();
                // A missing record or an "active" state counts as not inactive.
                inactive[i] = ReadState(storedIds[i]) is { State: not "active" };
                int finished = Interlocked.Increment(ref completed);
                if (finished == storedIds.Count || finished % 64 == 0 && Environment.TickCount64 - Interlocked.Read(in last) >= 250)
                {
                    Interlocked.Exchange(ref last, Environment.TickCount64);
                    progress?.Report(new(finished, storedIds.Count, "Recovering saved unload states"));
                }
            });
        }
        catch (AggregateException error) when (error.Flatten().InnerExceptions.Count == 1)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.Flatten().InnerExceptions[0]).Throw();
            throw;
        }
        token.ThrowIfCancellationRequested();
        var ids = storedIds.Where((_, i) => inactive[i]).ToHashSet(StringComparer.Ordinal);
        ids.UnionWith(ReadRemovalSnapshot(token).Removed.Keys);
        return ids;
    }

    /// <summary>
    /// Lists dataset directories whose names are neither inactive nor retired. It sorts their full
    /// paths ordinally, so the result does not depend on enumeration order.
    /// </summary>
    private string[] DiscoverActiveDirectories(HashSet<string> inactive, HashSet<string> retired,
        IProgress<CatalogLoadProgress> progress, CancellationToken token)
    {
        var directories = new List<string>();
        int seen = 0;
        long last = Environment.TickCount64;
        progress?.Report(new(0, 0, "Finding active data partitions"));
        foreach (var directory in Directory.EnumerateDirectories(datasets))
        {
            token.ThrowIfCancellationRequested();
            seen++;
            var id = Path.GetFileName(directory);
            if (!inactive.Contains(id) && !retired.Contains(id)) directories.Add(directory);
            if (Environment.TickCount64 - last >= 250)
            {
                last = Environment.TickCount64;
                progress?.Report(new(seen, 0, "Finding active data partitions"));
            }
        }
        directories.Sort(StringComparer.Ordinal);
        token.ThrowIfCancellationRequested();
        return [.. directories];
    }

    /// <summary>
    /// Reads the compact index when it exists, and reads the legacy JSON only when it does not.
    /// Failures recognised by IndexReadFailure return null, so callers rebuild. Cancellation still
    /// propagates.
    /// </summary>
    private CatalogIndex ReadIndex(CancellationToken token,IProgress<CatalogLoadProgress> progress=null)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            CheckSafePath(IndexPath);
            return File.Exists(IndexPath) ? ReadCompactIndex(token, progress) : ReadLegacyIndex(token);
        }
        catch (Exception error) when (IndexReadFailure(error)) { return null; }
    }

    /// <summary>
    /// An AggregateException counts as a read failure only if every flattened inner exception does.
    /// </summary>
    private static bool IndexReadFailure(Exception error)
    {
        if (error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException
            or ArgumentException or InvalidOperationException or OverflowException) return true;
        return error is AggregateException aggregate && aggregate.Flatten().InnerExceptions.All(IndexReadFailure);
    }
}
