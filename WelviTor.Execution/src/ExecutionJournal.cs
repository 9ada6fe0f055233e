/*
 * Keeps a workspace's execution intents as JSON under an "execution" folder and holds an exclusive
 * lock file for the life of the instance. The constructor takes the lock, loads the journal
 * through ReadStorage, and re-saves any Prepared intents as Unknown with error code "Interrupted".
 * Save validates the new data, then writes either a single schema-1 file or, once the intent count
 * or byte size passes its bound, a schema-2 manifest that points at hash-named segment files of up
 * to 1000 intents each. Once segmented, an instance stays segmented, and Data changes only after a
 * write succeeds.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelviTor.Execution;

internal sealed class ExecutionJournal : IDisposable
{
    /// <summary>
    /// Target of every save; in segmented mode it holds the manifest rather than the intents.
    /// </summary>
    private readonly string path;
    /// <summary>
    /// Stays open until Dispose, so a second journal opened on the same workspace fails while this
    /// one lives.
    /// </summary>
    private readonly FileStream ownership;
    /// <summary>
    /// Save switches to segments above this count, and ReadStorage refuses a schema-1 file that
    /// holds more.
    /// </summary>
    private const int LegacyMaximumIntents = 10000;
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes; every file read through ReadBounded and every payload
    /// written is held to it.
    /// </summary>
    private const int MaximumFileBytes = 16 * 1024 * 1024;
    /// <summary>
    /// For example, 2,500 intents are stored as three segments of 1000, 1000 and 500.
    /// </summary>
    private const int IntentsPerSegment = 1000;
    /// <summary>
    /// segmented is only ever set to true, and together with segments it mirrors the manifest on
    /// disk; SaveSegments uses both to reuse unchanged segments and to find stale ones to delete.
    /// </summary>
    private bool segmented;
    private SegmentReference[] segments = [];
    /// <summary>
    /// The last state that was validated and written, or the state read at startup.
    /// </summary>
    public ExecutionJournalData Data { get; private set; }
    public ExecutionJournal(string workspaceRoot)
    {
        ExecutionProtocol.SafePath(workspaceRoot);
        var directory = Path.Combine(workspaceRoot, "execution");
        ExecutionProtocol.SafePath(directory);
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "journal-v1.json");
        var ownershipPath = Path.Combine(directory, "session.lock");
        ExecutionProtocol.SafePath(path);
        ExecutionProtocol.SafePath(ownershipPath);
        // FileShare.None holds the workspace for this session; on Windows the low word 0x20 or 0x21
        // is the sharing or lock violation a second session gets, elsewhere the lock's EWOULDBLOCK
        // (11 on Linux, 35 on macOS).
        try { ownership = new FileStream(ownershipPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException exception) when (OperatingSystem.IsWindows() ? (exception.HResult & 0xFFFF) is 0x20 or 0x21 : exception.HResult is 11 or 35) { throw new ExecutionJournalInUseException(); }
        // If loading or the recovery save fails, the lock is released before the exception
        // propagates, so the workspace is not left held.
        try
        {
            // A missing journal starts empty with no connection, which Validate allows because a
            // connection is only required once intents exist.
            Data = File.Exists(path) ? Read() : new(1, null, []);
            // An intent still Prepared when a session opens is recorded as Unknown/"Interrupted"
            // and saved at once, so Inspect and later sessions treat it as needing recovery.
            if (Data.Intents.Any(i => i.Status == ExecutionIntentStatus.Prepared))
                Save(Data with { Intents = Data.Intents.Select(i => i.Status == ExecutionIntentStatus.Prepared
                    ? i with { Status = ExecutionIntentStatus.Unknown, ErrorCode = "Interrupted" } : i).ToArray() });
        }
        catch { ownership.Dispose(); throw; }
    }
    /// <summary>
    /// Records the storage layout along with the data, so the next Save keeps that layout and can
    /// reuse segments.
    /// </summary>
    private ExecutionJournalData Read()
    {
        var loaded = ReadStorage(path);
        segmented = loaded.Segmented; segments = loaded.Segments;
        return loaded.Data;
    }
    /// <summary>
    /// Reads the journal without taking the lock. A missing file or directory gives (null, false);
    /// other read or validation errors propagate. It reports whether any intent is Prepared or
    /// Unknown and the distinct order symbols, compared ordinally.
    /// </summary>
    internal static ExecutionJournalRecovery Inspect(string workspaceRoot)
    {
        ExecutionProtocol.SafePath(workspaceRoot);
        var directory = Path.Combine(workspaceRoot, "execution");
        var file = Path.Combine(directory, "journal-v1.json");
        ExecutionProtocol.SafePath(directory); ExecutionProtocol.SafePath(file);
        ExecutionJournalData data;
        try { data = ReadData(file); }
        catch (FileNotFoundException) { return new ExecutionJournalRecovery(null, false); }
        catch (DirectoryNotFoundException) { return new ExecutionJournalRecovery(null, false); }
        return new ExecutionJournalRecovery(data.Connection, data.Intents.Any(i => i.Status is ExecutionIntentStatus.Prepared or ExecutionIntentStatus.Unknown))
        {
            ReferencedSymbols = data.Intents.Select(i => i.Order.Symbol).Distinct(StringComparer.Ordinal).ToArray()
        };
    }
    private static ExecutionJournalData ReadData(string path) => ReadStorage(path).Data;
    /// <summary>
    /// Runs on every load and before every save, so data that fails these checks is never written.
    /// </summary>
    private static void Validate(ExecutionJournalData data)
    {
        // && binds tighter than ||, so the connection test only rejects a journal that has intents
        // but no connection.
        if (data.SchemaVersion != 1 || data.Intents is null || data.Intents.Length > 0 && data.Connection is null)
            throw ExecutionProtocol.Error("Journal", "Execution journal is invalid.");
        if (data.Connection is not null) ExecutionProtocol.Connection(data.Connection);
        // Idempotency keys and local order ids must each be unique across the whole journal.
        HashSet<string> keys = new(StringComparer.Ordinal); HashSet<long> ids = [];
        foreach (var i in data.Intents)
        {
            if (i is null || i.Order is null) throw ExecutionProtocol.Error("Journal", "Execution journal contains a missing intent or order.");
            ExecutionProtocol.Text(i.IdempotencyKey, 50);
            // Local order ids must be positive, timestamps must carry a zero UTC offset, and any
            // command other than Submit must name a broker order id.
            if (!keys.Add(i.IdempotencyKey) || !ids.Add(i.LocalOrderId) || i.LocalOrderId <= 0 || !Enum.IsDefined(i.Kind) || !Enum.IsDefined(i.Status) || i.RecordedUtc.Offset != TimeSpan.Zero ||
                i.Kind != ExecutionCommandKind.Submit && string.IsNullOrWhiteSpace(i.BrokerOrderId))
                throw ExecutionProtocol.Error("Journal", "Execution journal contains an invalid intent.");
            // Instance and activation ids must be either both present or both absent.
            if ((i.StrategyInstanceId is null) != (i.StrategyActivationId is null))
                throw ExecutionProtocol.Error("Journal", "Strategy intent ownership metadata is incomplete.");
            if (i.StrategyInstanceId is { } instanceId)
            {
                ExecutionProtocol.Text(instanceId, 64); ExecutionProtocol.Text(i.StrategyActivationId, 64);
                // The "N" format requires exactly 32 hex digits with no hyphens; instance ids may
                // contain only ASCII letters, digits, '-' and '_'.
                if (instanceId.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_') ||
                    !Guid.TryParseExact(i.StrategyActivationId, "N", out _))
                    throw ExecutionProtocol.Error("Journal", "Strategy intent ownership metadata is invalid.");
            }
            // data.Connection cannot be null here, because an intent exists and the first check
            // demands a connection.
            if (i.CommandDiagnostic is { } diagnostic &&
                (!ExecutionCommandDiagnostics.Valid(diagnostic) || diagnostic.Provider != data.Connection.Provider))
                throw ExecutionProtocol.Error("Journal", "A broker command diagnostic contains invalid metadata.");
            // A reconciliation diagnostic is accepted only on a Rejected intent, with a
            // response-stage broker rejection from the journal's own provider.
            if (i.ReconciliationDiagnostic is { } reconciliation && (!ExecutionCommandDiagnostics.Valid(reconciliation) ||
                reconciliation.Provider != data.Connection.Provider ||
                reconciliation.Stage != ExecutionCommandFailureStage.Response ||
                reconciliation.Reason != ExecutionCommandFailureReason.BrokerRejected ||
                i.Status != ExecutionIntentStatus.Rejected))
                throw ExecutionProtocol.Error("Journal", "Broker reconciliation diagnostic contains invalid metadata.");
            // Reuses the engine's option rules to check the label and comment.
            new WelviTor.Engine.StrategyOrderOptions(i.Label, i.Comment, null, null).Validate();
            ExecutionProtocol.Order(i.Order, data.Connection, false);
            // Sell-capacity evidence is only accepted for Lightspeed sell limit orders that are
            // not cancels.
            if (i.SellCapacityAtDecision is { } sellCapacity)
            {
                if (!sellCapacity.Valid ||
                    data.Connection.Provider != BrokerProvider.Lightspeed ||
                    i.Kind == ExecutionCommandKind.Cancel ||
                    i.Order.Side != WelviTor.Engine.OrderSide.Sell ||
                    i.Order.Type != WelviTor.Engine.OrderType.Limit)
                    throw ExecutionProtocol.Error(
                        "Journal", "Sell-capacity decision evidence is invalid.");
            }
            i.PositionClose?.Validate(
                i.Kind, i.Order, data.Connection.Provider, i.IsManual);
            ExecutionIntentResolutionRules.Validate(i, data.Connection);
            ExecutionBrokerStateRecoveryRules.Validate(i, data.Connection, data.Intents);
        }
    }
    /// <summary>
    /// Picks the layout. For example, 9,000 intents whose JSON exceeds 16 MiB are still segmented
    /// because of the size check, and a journal that is already segmented stays segmented even
    /// after it shrinks.
    /// </summary>
    public void Save(ExecutionJournalData next)
    {
        Validate(next); ExecutionProtocol.SafePath(path);
        if (segmented || next.Intents.Length > LegacyMaximumIntents) { SaveSegments(next); return; }
        var payload = JsonSerializer.SerializeToUtf8Bytes(next, ExecutionProtocol.JsonOptions);
        if (payload.Length > MaximumFileBytes) { SaveSegments(next); return; }
        WriteAtomic(path, payload);
        Data = next;
    }
    /// <summary>
    /// Writes to a uniquely named temp file in the same directory, then replaces the target with a
    /// move, so readers see either the old file or the new one. The finally block removes the temp
    /// file whenever the move did not happen.
    /// </summary>
    private static void WriteAtomic(string path, byte[] bytes)
    {
        ExecutionProtocol.SafePath(path);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Flush(true) pushes the bytes to disk before the rename makes them visible.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Releases only the lock; Data remains readable.
    /// </summary>
    public void Dispose() => ownership.Dispose();
    /// <summary>
    /// A segment's file name is its lowercase hex SHA-256 plus ".json", so identical contents
    /// always map to the same file.
    /// </summary>
    private sealed record SegmentReference(string FileName, string Sha256, int Count);
    private sealed record JournalManifest(int SchemaVersion, ExecutionConnection? Connection, int IntentCount, SegmentReference[] Segments);
    private sealed record JournalSegment(int SchemaVersion, ExecutionIntent[] Intents);
    private sealed record LoadedJournal(ExecutionJournalData Data, bool Segmented, SegmentReference[] Segments);
    private static byte[] ReadBounded(string file)
    {
        ExecutionProtocol.SafePath(file);
        // Sharing read, write and delete lets the read go ahead while another writer is replacing
        // the file; any change this causes is caught below or by the retry in ReadStorage.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // The length is checked before any buffer is allocated.
        if (stream.Length > MaximumFileBytes)
            throw ExecutionProtocol.Error("Journal", "An execution journal file exceeds its bound.");
        var bytes = new byte[checked((int)stream.Length)]; stream.ReadExactly(bytes);
        // A byte left after the expected length means the file grew during the read.
        if (stream.ReadByte() != -1) throw ExecutionProtocol.Error("Journal", "Execution journal changed while being read.");
        return bytes;
    }
    private static LoadedJournal ReadStorage(string file)
    {
        // Up to three reads are tried. A failure is retried only when a fresh read returns
        // different bytes, as happens when a read overlaps an atomic replace. On the last try, or
        // with unchanged bytes, ExecutionExceptions are rethrown as they are and other errors are
        // wrapped.
        for (var attempt = 0; ; attempt++)
        {
            var bytes = ReadBounded(file);
            try
            {
                using var document = JsonDocument.Parse(bytes);
                var root = document.RootElement;
                if (!root.TryGetProperty("schemaVersion", out var schemaElement) || !schemaElement.TryGetInt32(out var schema))
                    throw ExecutionProtocol.Error("Journal", "Execution journal schema is invalid.");
                // Schema 1 keeps the whole journal in this one file.
                if (schema == 1)
                {
                    var deserialized = JsonSerializer.Deserialize<ExecutionJournalData>(bytes, ExecutionProtocol.JsonOptions)
                        ?? throw ExecutionProtocol.Error("Journal", "Execution journal is invalid.");
                    Validate(deserialized);
                    if (deserialized.Intents.Length > LegacyMaximumIntents)
                        throw ExecutionProtocol.Error("Journal", "Legacy execution journal exceeds its bound.");
                    return new LoadedJournal(deserialized, false, []);
                }
                if (schema != 2)
                    throw ExecutionProtocol.Error("Journal", "This execution journal needs a supported Studio version.");
                var manifest = JsonSerializer.Deserialize<JournalManifest>(bytes, ExecutionProtocol.JsonOptions)
                    ?? throw ExecutionProtocol.Error("Journal", "Execution journal manifest is invalid.");
                // The segment counts must add up to IntentCount, summed as long so the total
                // cannot overflow. For example, segments of 1000 and 400 need IntentCount 1400.
                if (manifest.Segments is null || manifest.IntentCount < 0 || manifest.Segments.Any(s =>
                    s is null || s.Count is <= 0 or > IntentsPerSegment || s.Sha256 is not { Length: 64 } ||
                    s.Sha256.Any(c => !char.IsAsciiHexDigitLower(c)) || s.FileName != s.Sha256 + ".json") ||
                    manifest.Segments.Sum(s => (long)s.Count) != manifest.IntentCount)
                    throw ExecutionProtocol.Error("Journal", "Execution journal segment references are invalid.");
                var directory = Path.Combine(Path.GetDirectoryName(file)!, "journal-segments-v2");
                ExecutionProtocol.SafePath(directory);
                List<ExecutionIntent> loaded = new(manifest.IntentCount);
                foreach (var reference in manifest.Segments)
                {
                    var segmentBytes = ReadBounded(Path.Combine(directory, reference.FileName));
                    // The hash is checked before deserializing, so a segment edited or swapped on
                    // disk is refused.
                    if (Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(segmentBytes)) != reference.Sha256)
                        throw ExecutionProtocol.Error("Journal", "An execution journal segment failed its integrity check.");
                    var segment = JsonSerializer.Deserialize<JournalSegment>(segmentBytes, ExecutionProtocol.JsonOptions);
                    if (segment is null || segment.SchemaVersion != 2 || segment.Intents is null || segment.Intents.Length != reference.Count)
                        throw ExecutionProtocol.Error("Journal", "An execution journal segment is invalid.");
                    loaded.AddRange(segment.Intents);
                }
                // Segments are concatenated in manifest order and revalidated in memory as one
                // schema-1 journal, so cross-intent rules such as key uniqueness cover every
                // segment.
                ExecutionJournalData reconstructed = new(1, manifest.Connection, [.. loaded]);
                Validate(reconstructed);
                return new LoadedJournal(reconstructed, true, manifest.Segments);
            }
            catch (Exception exception) when (exception is IOException or JsonException or NullReferenceException or ExecutionException)
            {
                // Retry only while attempts remain and the file's bytes differ from the ones that
                // failed.
                if (attempt < 2 && !bytes.AsSpan().SequenceEqual(ReadBounded(file))) continue;
                if (exception is ExecutionException) throw;
                throw ExecutionProtocol.Error("Journal", "Execution journal history could not be read or verified. No order was sent; restore the intact journal files before reconnecting.");
            }
        }
    }
    /// <summary>
    /// Splits the intents into chunks of IntentsPerSegment. A chunk is reused when the previous
    /// layout has a segment at the same index with the same count and the intents compare equal.
    /// Even then its file is rehashed, so corruption on disk is reported instead of carried
    /// forward.
    /// </summary>
    private void SaveSegments(ExecutionJournalData next)
    {
        var directory = Path.Combine(Path.GetDirectoryName(path)!, "journal-segments-v2");
        ExecutionProtocol.SafePath(directory); Directory.CreateDirectory(directory);
        List<SegmentReference> references = []; byte[] index;
        for (var start = 0; start < next.Intents.Length; start += IntentsPerSegment)
        {
            var count = Math.Min(IntentsPerSegment, next.Intents.Length - start);
            var segmentIndex = start / IntentsPerSegment;
            // The bound on Data.Intents keeps the comparison inside the previous intents when the
            // new list is longer.
            if (segmented && segmentIndex < segments.Length && segments[segmentIndex].Count == count && start + count <= Data.Intents.Length &&
                next.Intents.AsSpan(start, count).SequenceEqual(Data.Intents.AsSpan(start, count)))
            {
                var existing = segments[segmentIndex];
                if (Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(ReadBounded(Path.Combine(directory, existing.FileName)))) != existing.Sha256)
                    throw ExecutionProtocol.Error("Journal", "An execution journal segment failed its integrity check. No new request was sent.");
                references.Add(existing); continue;
            }
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new JournalSegment(2, next.Intents.AsSpan(start, count).ToArray()), ExecutionProtocol.JsonOptions);
            if (bytes.Length > MaximumFileBytes) throw ExecutionProtocol.Error("Journal", "An execution journal segment exceeds its bound.");
            var digest = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
            SegmentReference reference = new(digest + ".json", digest, count);
            var file = Path.Combine(directory, reference.FileName);
            ExecutionProtocol.SafePath(file);
            // A file that already has this hash name must match byte for byte; otherwise the save
            // stops instead of overwriting it.
            if (File.Exists(file))
            {
                if (!ReadBounded(file).AsSpan().SequenceEqual(bytes))
                    throw ExecutionProtocol.Error("Journal", "An existing execution journal segment has conflicting contents.");
            }
            else WriteAtomic(file, bytes);
            references.Add(reference);
        }
        index = JsonSerializer.SerializeToUtf8Bytes(new JournalManifest(2, next.Connection, next.Intents.Length, [.. references]), ExecutionProtocol.JsonOptions);
        if (index.Length > MaximumFileBytes) throw ExecutionProtocol.Error("Journal", "Execution journal index exceeds its storage bound.");
        // The first switch to segments keeps a one-time copy of the single-file journal, and later
        // saves never overwrite that copy.
        if (!segmented && File.Exists(path))
        {
            var legacy = Path.Combine(Path.GetDirectoryName(path)!, "journal-before-segmentation-v1.json");
            ExecutionProtocol.SafePath(legacy);
            if (!File.Exists(legacy))
                WriteAtomic(legacy, ReadBounded(path));
        }
        // The manifest is replaced only after every segment it names is on disk, so a completed
        // manifest never points at a missing segment.
        WriteAtomic(path, index);
        var previous = segments;
        segments = [.. references]; segmented = true;
        Data = next;
        var retained = segments.Select(s => s.FileName).ToHashSet(StringComparer.Ordinal);
        // Stale segments are deleted after the in-memory state is updated. A failed delete is
        // ignored and leaves a file that no manifest references.
        foreach (var old in previous.Where(s => !retained.Contains(s.FileName))) try { var oldFile = Path.Combine(directory, old.FileName); ExecutionProtocol.SafePath(oldFile); File.Delete(oldFile); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ExecutionException) { }
    }
}
