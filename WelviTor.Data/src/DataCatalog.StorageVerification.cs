/*
 * Turns dataset originals into content-addressed gzip objects and checks every stored form against
 * the manifest's SHA256 and byte counts. PrepareStorage stores the source, and any payload that
 * needs a checkpoint, through StoreObject. StoreObject compresses to a temp file while hashing the
 * raw bytes, checks that the result decompresses back to the same content, and then publishes it
 * under a lock picked by hash prefix. Small payloads are instead embedded as base64 gzip in the
 * storage record. VerifyCompactBytes reopens each form through OpenPayload and VerifyLogical. On
 * Windows, VerifyForLease can cache a verified result together with ProtectedFile handles, and it
 * throws the entry away once any held file is no longer current.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelviTor.Engine;
using WelviTor.StrategyHost;
 
namespace WelviTor.Data;
 
public sealed partial class DataCatalog
{
    /// <summary>
    /// Picks the payload stream by layout. With no storage record it reads payload.csv from the
    /// directory. For Csv the source object is the payload; for CsvGzip it is the decompressed
    /// source object. Otherwise it uses the inline base64 gzip if present, else the object named by
    /// PayloadSha256.
    /// </summary>
    private Stream OpenPayload(string directory, DatasetManifest manifest, CompactStorage? storage) =>
        storage is null
            ? File.OpenRead(Path.Combine(directory, "payload.csv"))
            : manifest.Format == DataFormat.Csv
                ? OpenObject(manifest.Source.Sha256)
                : manifest.Format == DataFormat.CsvGzip
                    ? new GZipStream(OpenObject(manifest.Source.Sha256), CompressionMode.Decompress)
                    : storage.PayloadInline is { } inline
                        ? new GZipStream(new MemoryStream(Convert.FromBase64String(inline), false), CompressionMode.Decompress)
                        : OpenObject(manifest.Source.PayloadSha256);

    /// <summary>
    /// Streams the input through SHA256 and compares it with the manifest hash and size; the hash
    /// is compared as lowercase hex.
    /// </summary>
    private static void VerifyLogical(Stream input, string hash, long bytes, CancellationToken token)
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        long total = 0;
        int count;
        while ((count = input.Read(buffer)) != 0)
        {
            token.ThrowIfCancellationRequested();
            // Stops as soon as the stream would pass the declared size, so an oversized stream is
            // never read to the end; e.g. bytes=100, total=90, count=20 throws because 20 > 10.
            if (count > bytes - total) throw new InvalidDataException("Expanded storage exceeds the manifest byte count.");
            total += count;
            digest.AppendData(buffer, 0, count);
        }
        if (total != bytes || Convert.ToHexStringLower(digest.GetHashAndReset()) != hash) throw new InvalidDataException("Expanded storage differs from the original manifest SHA256 or byte count.");
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Hashes exactly the bytes fed to gzip, so the compressed file is tied to content that matched
    /// the manifest even if the source file changes while it is read.
    /// </summary>
    private static void CompressVerified(string source, string destination, string hash, long bytes, CancellationToken token)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
        // CreateNew makes the call fail rather than overwrite an existing file at the destination.
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize);
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // leaveOpen is true so the gzip trailer is written when this block ends, and output can
        // still be flushed afterwards.
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
        {
            var buffer = new byte[BufferSize];
            long total = 0;
            int count;
            while ((count = input.Read(buffer)) != 0)
            {
                token.ThrowIfCancellationRequested();
                if (count > bytes - total) throw new InvalidDataException("Source changed during compression.");
                total += count;
                digest.AppendData(buffer, 0, count);
                gzip.Write(buffer, 0, count);
            }
            if (total != bytes || Convert.ToHexStringLower(digest.GetHashAndReset()) != hash) throw new InvalidDataException("Source changed during compression.");
        }
        // Runs after the gzip stream is disposed, so the trailer is included and reaches the disk
        // before the file is moved into place.
        output.Flush(true);
    }

    /// <summary>
    /// Returns evidence for the object of this hash, building it from source only when the cache
    /// has no usable entry and no object file exists yet.
    /// </summary>
    private StoredBytes StoreObject(string source, string hash, long bytes, CancellationToken token)
    {
        if (TryCachedObject(hash, bytes, out var cached)) return cached;
        var path = ObjectPath(hash);
        CreateSafeDirectory(Path.GetDirectoryName(path));
        if (!File.Exists(path))
        {
            // The unique temp name sits next to the final path, so the later Move stays in the
            // same directory and concurrent writers never share a temp file.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                CompressVerified(source, temp, hash, bytes, token);
                // Decompresses what was just written and checks it again, so an object is only
                // published if it round-trips to the manifest content.
                using (var stream = OpenGzip(temp))
                    VerifyLogical(stream, hash, bytes, token);
                token.ThrowIfCancellationRequested();
                // The gate is picked by the hash's first two hex digits, which give 0..255; e.g. a
                // hash starting "a3" uses gate 163. Writers of the same prefix in this process
                // therefore publish one at a time.
                lock (objectPublishGates[Convert.ToByte(hash[..2], 16)])
                {
                    token.ThrowIfCancellationRequested();
                    if (!File.Exists(path))
                    {
                        // If another writer published the object first, the Move failure is
                        // ignored and the existing file is kept.
                        try { File.Move(temp, path); }
                        catch (IOException) when (File.Exists(path)) { }
                    }
                }
            }
            finally
            {
                // Runs on success and failure alike; after a successful Move the temp is already
                // gone, so only leftovers are deleted.
                CheckSafePath(temp);
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        // The final check also covers an object that already existed, so the evidence returned
        // always comes from VerifyObject.
        return VerifyObject(hash, bytes, null, token);
    }
 
    /// <summary>
    /// Reuses an existing storage record if ReadStorage finds one; otherwise it stores the source
    /// and, when needed, the payload, then verifies everything and writes the record.
    /// </summary>
    private CompactStorage PrepareStorage(string directory, DatasetManifest manifest, string originals, CancellationToken token, string? sourceOverride = null, string? payloadOverride = null)
    {
        var existing = ReadStorage(originals, manifest);
        var source = existing?.Source ?? StoreObject(sourceOverride ?? Path.Combine(originals, "source.bin"), manifest.Source.Sha256, manifest.Source.Bytes, token);
        var payload = existing?.Payload;
        string? inline = existing?.PayloadInline;
        if (NeedsPayloadCheckpoint(manifest) && existing is null)
        {
            // Payloads of at most 32768 bytes are gzipped in memory and embedded; larger ones
            // become objects. Here the inline copy is checked only by size, and its hash is
            // checked later by VerifyCompactBytes.
            if (manifest.Source.PayloadBytes <= 32768)
            {
                using var memory = new MemoryStream();
                // leaveOpen keeps memory usable after the gzip stream is disposed; ToArray runs
                // after the block ends so the gzip trailer is included.
                using (var gzip = new GZipStream(memory, CompressionLevel.Optimal, true))
                using (var input = File.OpenRead(payloadOverride ?? Path.Combine(originals, "payload.csv")))
                {
                    var chunk = new byte[8192];
                    long payloadTotal = 0;
                    int count;
                    while ((count = input.Read(chunk)) != 0)
                    {
                        token.ThrowIfCancellationRequested();
                        if (count > manifest.Source.PayloadBytes - payloadTotal) throw new InvalidDataException("Converted payload exceeds its manifest byte count.");
                        payloadTotal += count;
                        gzip.Write(chunk, 0, count);
                    }
                    if (payloadTotal != manifest.Source.PayloadBytes) throw new InvalidDataException("Converted payload differs from its manifest byte count.");
                }
                inline = Convert.ToBase64String(memory.ToArray());
            }
            else payload = StoreObject(payloadOverride ?? Path.Combine(originals, "payload.csv"), manifest.Source.PayloadSha256, manifest.Source.PayloadBytes, token);
        }
        var events = PhysicalEvidence(Path.Combine(directory, CompressedEventsName), token);
        // The storage record is checked before it is written, so a record is only saved for bytes
        // that passed verification.
        var storage = new CompactStorage(2, source, events, payload, inline);
        VerifyCompactBytes(directory, manifest, storage, token, false);
        var path = Path.Combine(directory, StorageName);
        CheckSafePath(path);
        // CreateNew makes the call fail if a storage record already exists instead of replacing
        // it.
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, storage, Protocol.JsonOptions);
            stream.Flush(true);
        }
        return storage;
    }
 
    private void VerifyCompactBytes(string directory, DatasetManifest manifest, CompactStorage storage, CancellationToken token, bool allowMissingEvents = false)
    {
        VerifyObject(manifest.Source.Sha256, manifest.Source.Bytes, storage.Source, token);
        // Checks the compressed payload object against the size and hash recorded for it in
        // storage.
        if (storage.Payload is { } payload) VerifyFile(ObjectPath(manifest.Source.PayloadSha256), payload.Sha256, payload.Bytes, token);
        // The logical payload check is skipped only when the format is Csv and the payload equals
        // the source by both hash and size, since the source check already covers those bytes.
        if (manifest.Format != DataFormat.Csv || manifest.Source.Sha256 != manifest.Source.PayloadSha256 || manifest.Source.Bytes != manifest.Source.PayloadBytes)
            using (var payloadInput = OpenPayload(directory, manifest, storage)) VerifyLogical(payloadInput, manifest.Source.PayloadSha256, manifest.Source.PayloadBytes, token);
        var compressed = Path.Combine(directory, CompressedEventsName);
        CheckSafePath(compressed);
        // With allowMissingEvents a caller can verify before the compressed events file exists.
        if (allowMissingEvents && !File.Exists(compressed)) return;
        // The compressed file is first checked against its recorded evidence, then its
        // decompressed content against the manifest's events hash and size.
        VerifyFile(compressed, storage.Events.Sha256, storage.Events.Bytes, token);
        using var input = OpenGzip(compressed);
        VerifyLogical(input, manifest.Events.Sha256, manifest.Events.Bytes, token);
    }

    /// <summary>
    /// Lists the files whose identity must stay unchanged for a cached verification to remain
    /// valid.
    /// </summary>
    private IEnumerable<string> VerifiedPaths(string directory, DatasetManifest manifest, CompactStorage? storage)
    {
        if (storage is null) return DatasetFiles.Select(name => Path.Combine(directory, name));
        var paths = new List<string> { Path.Combine(directory, "manifest.json"), Path.Combine(directory, StorageName), Path.Combine(directory, CompressedEventsName), ObjectPath(manifest.Source.Sha256) };
        if (storage.Payload is not null) paths.Add(ObjectPath(manifest.Source.PayloadSha256));
        // Distinct drops the duplicate path that appears when the payload and source hashes are
        // the same object.
        return paths.Distinct(StringComparer.Ordinal);
    }

    private static void RemoveLegacyCopies(string directory, DatasetManifest manifest, CancellationToken token)
    {
        // Each plain copy is deleted only after VerifyFile has run on it against the manifest
        // values for that same entry.
        foreach (var (name, hash, bytes) in new[] { ("source.bin", manifest.Source.Sha256, manifest.Source.Bytes), ("payload.csv", manifest.Source.PayloadSha256, manifest.Source.PayloadBytes), ("events.ndjson", manifest.Events.Sha256, manifest.Events.Bytes) })
        {
            var path = Path.Combine(directory, name);
            CheckSafePath(path);
            if (File.Exists(path))
            {
                VerifyFile(path, hash, bytes, token);
                File.Delete(path);
            }
        }
    }

    /// <summary>
    /// Enables the verification cache in VerifyForLease; it only takes effect on Windows.
    /// </summary>
    public bool ReuseVerifiedData { get; set; }

    public PreparedDataCache? PreparationCache { get; set; }

    /// <summary>
    /// Read through Interlocked to pair with the Interlocked.Increment in VerifyForLease.
    /// </summary>
    public long VerificationCacheHits => Interlocked.Read(ref verificationHits);

    /// <summary>
    /// Drops the cached verification and disposes its file handles, then clears preparation-cache
    /// entries for both the plain and the compressed events file.
    /// </summary>
    private void ReleaseCachedDatasetForRemoval(string id)
    {
        lock (verificationGate)
            if (verificationCache.Remove(id, out var entry))
                foreach (var file in entry.Files) file.Dispose();
        PreparationCache?.ForgetSource(Path.Combine(datasets, id, "events.ndjson"));
        PreparationCache?.ForgetSource(Path.Combine(datasets, id, CompressedEventsName));
    }

    private VerifiedDataset VerifyForLease(string id, CancellationToken token)
    {
        if (!ReuseVerifiedData || !OperatingSystem.IsWindows()) return Verify(id, token);
        token.ThrowIfCancellationRequested();
        var held = new List<ProtectedFile>();
        lock (verificationGate)
            if (verificationCache.TryGetValue(id, out var cached))
            {
                // A cached result is used only if every held file is still current. It is
                // deserialized afresh each time, so callers get separate instances.
                if (cached.Files.All(file => file.IsCurrent()))
                {
                    Interlocked.Increment(ref verificationHits);
                    return JsonSerializer.Deserialize<VerifiedDataset>(cached.Dataset, Protocol.JsonOptions)!;
                }
                // A stale entry is removed and its handles disposed before verification runs
                // again.
                verificationCache.Remove(id);
                foreach (var file in cached.Files) file.Dispose();
            }
        try
        {
            var directory = Path.Combine(datasets, id);
            var manifest = ReadManifest(id);
            var storage = ReadStorage(directory, manifest);
            // Files are opened before Verify, so a change during verification shows up in the
            // IsCurrent check that follows.
            foreach (var path in VerifiedPaths(directory, manifest, storage)) held.Add(new ProtectedFile(path, true));
            var dataset = Verify(id, token);
            if (!held.All(file => file.IsCurrent())) throw new InvalidDataException("Dataset changed during verification.");
            var entry = new VerificationEntry(JsonSerializer.SerializeToUtf8Bytes(dataset, Protocol.JsonOptions), held.ToArray());
            lock (verificationGate)
            {
                if (verificationCache.Remove(id, out var old)) foreach (var file in old.Files) file.Dispose();
                // Caps the cache at 256 entries by removing whichever entry the dictionary
                // enumerates first, disposing its handles each time.
                while (verificationCache.Count >= 256)
                {
                    var oldest = verificationCache.First(); verificationCache.Remove(oldest.Key); foreach (var file in oldest.Value.Files) file.Dispose();
                }
                verificationCache.Add(id, entry);
                // Clearing held hands ownership of the handles to the cache, so the finally block
                // does not dispose them.
                held.Clear();
            }
            return dataset;
        }
        finally
        {
            // Releases handles that were not handed to the cache, for example when verification
            // throws.
            foreach (var file in held) file.Dispose();
        }
    }

    /// <summary>
    /// Index records are written compactly and are rejected on read if they contain unknown
    /// members.
    /// </summary>
    private static readonly JsonSerializerOptions IndexJson = new(Protocol.JsonOptions) { WriteIndented = false, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// DatasetFiles is the plain-layout set; AllDatasetFiles adds the compressed events file and
    /// the storage record.
    /// </summary>
    private static readonly string[] DatasetFiles = ["events.ndjson", "manifest.json", "payload.csv", "source.bin"];
    private static readonly string[] AllDatasetFiles = ["events.ndjson", CompressedEventsName, "manifest.json", "payload.csv", "source.bin", StorageName];
    private static readonly JsonSerializerOptions LifecycleJson = new(Protocol.JsonOptions) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Queue keys ignore case on Windows, matching its file-name rules.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> controlQueues = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    /// <summary>
    /// One publish gate per two-hex-digit hash prefix, indexed by StoreObject.
    /// </summary>
    private static readonly object[] objectPublishGates = Enumerable.Range(0, 256).Select(_ => new object()).ToArray();

    private sealed record ZipEnvelope(long[] Headers, long DirectoryOffset);

    /// <summary>
    /// Refuses to read into the last 8 bytes, which hold the gzip trailer's CRC32 and size, so
    /// header parsing cannot consume them. Each byte read is added to the header CRC.
    /// </summary>
    private static int ReadGzipHeaderByte(ref GzipHeaderState header)
    {
        header.cancellationToken.ThrowIfCancellationRequested();
        if (header.source.Position >= header.source.Length - 8) throw new InvalidDataException("Gzip header is truncated.");
        int value = header.source.ReadByte();
        if (value < 0) throw new InvalidDataException("Gzip header is truncated.");
        header.headerCrc.Append((byte)value);
        return value;
    }
    private static void AddStoredRow(ref PreviewState preview)
    {
        // Strict UTF-8 decoding throws on invalid bytes; a trailing carriage return is removed so
        // CRLF lines parse the same as LF lines.
        var text = new UTF8Encoding(false, true).GetString(preview.line.GetBuffer(), 0, (int)preview.line.Length).TrimEnd('\r');

        using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 8 });
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Stored record must be a JSON object.");
        var fields = new Dictionary<string, string?>(StringComparer.Ordinal);
        // String values are stored unquoted, JSON null as null, and other kinds as raw JSON text;
        // a repeated property name rejects the row.
        foreach (var property in document.RootElement.EnumerateObject())
            if (!fields.TryAdd(property.Name, property.Value.ValueKind is JsonValueKind.String ? property.Value.GetString() : property.Value.ValueKind is JsonValueKind.Null ? null : property.Value.GetRawText())) throw new InvalidDataException("Duplicate stored field: " + property.Name);
        // Row numbers start at 1; the line buffer is then cleared for the next record.
        preview.rows.Add(new DatasetPreviewRow(preview.rows.Count + 1, text, fields));
        preview.line.SetLength(0);
    }

    /// <summary>
    /// Writes each item as a length prefix followed by its JSON body.
    /// </summary>
    private static void Write<T>(T item, ref IndexCancellationState cancellation, ref IndexWriterState writer, ref IndexBudgetState budget)
    {
        cancellation.token.ThrowIfCancellationRequested();
        var body = JsonSerializer.SerializeToUtf8Bytes(item, IndexJson);
        // A single body may be at most 2 << 20 = 2,097,152 bytes, and the running total must stay
        // within MaximumExpandedIndexBytes.
        if (body.Length > 2 << 20 || (budget.expanded += body.Length) > MaximumExpandedIndexBytes) throw new InvalidDataException("Discovery snapshot exceeds its storage budget.");
        writer.writer.Write(body.Length);
        writer.writer.Write(body);
    }
    private static void ValidateCompactEvidence(StoredBytes? item)
    {
        // Evidence must exist and have a positive size, and its hash must pass dataset id
        // validation.
        if (item is null || item.Bytes <= 0) throw new InvalidDataException("Invalid compressed storage evidence.");
        DataProtocol.ValidateDatasetId(item.Sha256);
    }
    private sealed class EventStatistics(DatasetMetadata metadata, CsvLayout layout)
    {
        public long Count { get; private set; }
        /// <summary>
        /// Bar datasets store each row as an open event plus a close event, so 10 events count as 5
        /// rows.
        /// </summary>
        public long Rows => metadata.Kind == DataKind.Bar ? Count / 2 : Count;
        public DateTimeOffset First { get; private set; }
        public DateTimeOffset Last { get; private set; }
        private BarOpen? pendingOpen;
        public void Add(MarketEvent observation)
        {
            // Sequence numbers must run 0, 1, 2… in arrival order; timestamps must have a zero
            // offset, and the symbol must match the instrument exactly.
            if (observation.Sequence != Count || observation.Timestamp.Offset != TimeSpan.Zero || !string.Equals(observation.Symbol, metadata.Instrument.Symbol, StringComparison.Ordinal)) throw new InvalidDataException("Event sequence, UTC timestamp, or symbol is incompatible with dataset metadata.");
            // Equal timestamps are allowed; only a decrease is rejected.
            if (Count != 0 && observation.Timestamp < Last) throw new InvalidDataException("Dataset event timestamps decrease.");
            bool compatible = metadata.Kind switch { DataKind.Trade => observation is Trade, DataKind.Quote => observation is Quote, DataKind.Bar => observation is BarOpen or BarClose, DataKind.FxRate => observation is FxRate rate && rate.BaseCurrency == metadata.FxBaseCurrency, DataKind.FuturesSettlement => observation is FuturesSettlement, DataKind.Information => observation is InformationEvent, DataKind.StockSplit => observation is StockSplit, DataKind.DividendEntitlement => observation is DividendEntitlement, DataKind.DividendPayment => observation is DividendPayment, DataKind.JpxAuction => observation is JpxAuctionSession or JpxMarket, _ => false };
            if (!compatible) throw new InvalidDataException("Event type or FX pair is incompatible with dataset metadata.");
            if (metadata.Kind == DataKind.Bar)
            {
                // Bars must alternate open and close. The close must carry the same Open value and
                // a later timestamp; unless the layout is ExplicitOpenClose, the gap must equal
                // BarIntervalTicks exactly, e.g. 600,000,000 ticks for a one-minute bar.
                if (pendingOpen is null) pendingOpen = observation as BarOpen ?? throw new InvalidDataException("A bar row must begin with BarOpen.");
                else if (observation is not BarClose close || close.Open != pendingOpen.Open || (close.Timestamp <= pendingOpen.Timestamp) || (layout.BarStamp != BarStamp.ExplicitOpenClose && (close.Timestamp - pendingOpen.Timestamp).Ticks != layout.BarIntervalTicks)) throw new InvalidDataException("Bar open and close events do not match the declared bar layout.");
                else pendingOpen = null;
            }
            if (Count == 0) First = observation.Timestamp;
            Last = observation.Timestamp;
            Count++;
        }
        public void Finish()
        {
            // Rejects an empty dataset and a bar open that never received its close.
            if (Count == 0 || pendingOpen is not null) throw new InvalidDataException("A dataset must contain complete, nonempty event rows.");
        }
    }

    private readonly partial record struct FileEvidence(string Hash, long Bytes, uint Crc32);
}
