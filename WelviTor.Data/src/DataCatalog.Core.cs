/*
 * Keeps a market-data catalog on disk under one workspace root and checks everything it reads
 * back. Imports copy a source file, then turn it into a CSV payload with Decode. Plain CSV is
 * copied, gzip and ZIP are checked structurally before decoding, and binary formats are converted.
 * Measure records SHA-256, CRC-32 and the byte count of the data as it streams. Lifecycle state
 * files record each dataset's state and manifest, and are replaced by writing a temporary file and
 * moving it over. Discovery indexes are read as length-prefixed frames with per-frame and total
 * size budgets, using a per-thread reusable decoder.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Data;

/// <summary>
/// Content-addressed market-data catalog kept under a workspace root: <c>datasets/&lt;id&gt;</c> holds
/// each imported dataset, <c>staging</c> holds imports in progress, <c>lifecycle</c> holds unload,
/// lease and index records and <c>data-objects</c> holds compacted shared bytes.
/// </summary>
public sealed partial class DataCatalog
{
    /// <summary>
    /// Copy buffer and FileStream buffer size used by the stream helpers.
    /// </summary>
    private const int BufferSize = 65536;
    private const string StorageName = "storage.json";
    private const string CompressedEventsName = "events.ndjson.gz";
    private const int IndexMagic = 0x58444957;
    private const long IndexEnd = 0x444E455844495757;
    /// <summary>
    /// These bound the discovery index: the entry count, the total decoded frame bytes, and the
    /// size of a change file.
    /// </summary>
    private const int MaximumIndexEntries = 1_000_000;
    private const long MaximumExpandedIndexBytes = 2L * 1024 * 1024 * 1024;
    private const long MaximumIndexChangeBytes = 32L * 1024 * 1024;
    /// <summary>
    /// The 1 MiB manifest cap also sets the lifecycle state bound at twice this size, because each
    /// state embeds a manifest.
    /// </summary>
    private const int MaximumManifestBytes = 1024 * 1024;

    private readonly string root, datasets, staging, lifecycle;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Keys compare ordinally, like dataset ids, and each cache has its own lock object.
    /// </summary>
    private readonly Dictionary<string, (long Bytes, StoredBytes Evidence, ProtectedFile Guard)> objectCache = new(StringComparer.Ordinal);
    private readonly object objectCacheGate = new();
    private readonly Dictionary<string, VerificationEntry> verificationCache = new(StringComparer.Ordinal);
    private readonly object verificationGate = new();
    private long verificationHits;
    private RemovalSnapshot? removalSnapshot;
    private readonly object removalCacheGate = new();
    /// <summary>
    /// Starts empty rather than null, so readers can enumerate it before anything is loaded.
    /// </summary>
    private DatasetRecord[] records = [];

    public DataCatalog(string root) : this(root, TimeProvider.System) { }

    public DataCatalog(string root, TimeProvider timeProvider)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // Relative roots are refused, so the root never depends on the process's current
        // directory.
        if (!Path.IsPathFullyQualified(root)) throw new ArgumentException("The catalog root must be an absolute path.", nameof(root));
        this.root = Path.GetFullPath(root);
        this.timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        datasets = Path.Combine(this.root, "datasets");
        staging = Path.Combine(this.root, "staging");
        lifecycle = Path.Combine(this.root, "lifecycle");
        // The lifecycle folder is set up separately by InitializeLifecycle.
        CreateSafeDirectory(this.root); CreateSafeDirectory(datasets); CreateSafeDirectory(staging);
        InitializeLifecycle();
    }

    public CatalogIndexStatistics? LastIndexStatistics { get; private set; }

    private string PermanentQuarantineRoot => Path.Combine(lifecycle, "permanent-quarantine");
    private string RemovalCursorPath(string revision) => Path.Combine(RemovalRoot, revision + ".cursor.json");
    private string PermanentQuarantine(string batch, string id) => Path.Combine(PermanentQuarantineRoot, batch, id);
    private static string Revision() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// Checks the path rule before existence, so a missing root and an unsafe root fail
    /// differently.
    /// </summary>
    private void CheckRoot() { CheckSafePath(root); if (!Directory.Exists(root)) throw new DirectoryNotFoundException("The catalog root is missing."); }

    /// <summary>Lists the active datasets, refreshing the saved discovery index as needed.</summary>
    public DatasetManifest[] List() => ListIndexed();

    /// <summary>Rebuilds the active listing while control is already held.</summary>
    private DatasetManifest[] LoadEntries(bool filterRemoved)
    {
        // Starts from the saved index and refreshes it against disk. filterRemoved then drops
        // permanently unloaded datasets.
        var entries = RefreshIndexCore(ReadIndex(CancellationToken.None), null!, CancellationToken.None);
        return filterRemoved ? FilterPermanentUnloads(entries) : entries;
    }

    // ---- lifecycle state records ----
    private LifecycleState? ReadState(string id)
    {
        // The id is validated before it is used to build a path.
        DataProtocol.ValidateDatasetId(id);
        string path = StatePath(id); CheckSafePath(path);
        // A missing state file means the dataset has no lifecycle record, not an error.
        if (!File.Exists(path)) return null;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Twice the manifest cap, because the state carries a full manifest plus its own fields.
        if (stream.Length > 2L * MaximumManifestBytes) throw new InvalidDataException("Lifecycle state exceeds its bound.");
        var state = JsonSerializer.Deserialize<LifecycleState>(stream, LifecycleJson) ?? throw new InvalidDataException("Lifecycle state is empty.");
        // The file must have schema 1, name its own dataset, use one of four states and have an
        // "N"-format revision. An "unloaded" state must also carry both its unload and retention
        // times.
        if (state.SchemaVersion != 1 || state.DatasetId != id || state.State is not ("active" or "unloaded" or "purging" or "purged") || !Guid.TryParseExact(state.Revision, "N", out _)
            || (state.State == "unloaded" && (state.UnloadedUtc is null || state.RetainUntilUtc is null)))
            throw new InvalidDataException("Lifecycle state is invalid.");
        // The manifest hash is checked with the same rule as a dataset id.
        DataProtocol.ValidateDatasetId(state.ManifestSha256);
        return state;
    }

    private void WriteState(LifecycleState state)
    {
        // A fresh revision in the temporary name keeps concurrent writers from colliding.
        string path = StatePath(state.DatasetId), temporary = path + "." + Revision() + ".tmp";
        CheckSafePath(path); CheckSafePath(temporary);
        try
        {
            // Flushed to disk before the move, so the replaced file is never left with unwritten
            // data.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, state, LifecycleJson); stream.Flush(true); }
            // The index is invalidated before the new state becomes visible. The finally removes
            // the temporary file if the write or the move failed.
            InvalidateCatalogIndex(state.DatasetId);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private LifecycleState NewActive(DatasetManifest manifest, string manifestSha256, bool isProtected) =>
        new(1, manifest.DatasetId, Revision(), "active", isProtected, null, null, manifestSha256, manifest);

    private string[] StateIds()
    {
        var states = Path.Combine(lifecycle, "states"); CheckSafePath(states);
        // Only 64-character names count as ids. Ordinal sorting gives a stable order on every
        // platform.
        return Directory.EnumerateFiles(states, "*.json").Select(Path.GetFileNameWithoutExtension).OfType<string>()
            .Where(id => id.Length == 64).Order(StringComparer.Ordinal).ToArray();
    }

    private Dictionary<string, LifecycleState> ReadStates() =>
        StateIds().Select(ReadState).OfType<LifecycleState>().ToDictionary(state => state.DatasetId, StringComparer.Ordinal);

    // ---- manifests and owned files ----
    private DatasetManifest ReadManifest(string id) => ReadManifestDirectory(id, Path.Combine(datasets, id), true);

    private DatasetManifest ReadManifestDirectory(string id, string directory, bool checkFiles)
    {
        DataProtocol.ValidateDatasetId(id);
        // Folder contents are checked before the manifest is opened.
        if (checkFiles) ValidateOwnedFiles(directory, false);
        string path = Path.Combine(directory, "manifest.json"); CheckSafePath(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumManifestBytes) throw new InvalidDataException("Dataset manifest exceeds 1 MiB.");
        // A null deserialisation throws, and the manifest must still pass protocol validation.
        var manifest = DataProtocol.ValidateManifest(JsonSerializer.Deserialize<DatasetManifest>(stream, Protocol.JsonOptions) ?? throw new InvalidDataException("Dataset manifest is empty."));
        // Stops a manifest copied into another dataset's folder from being accepted.
        if (manifest.DatasetId != id) throw new InvalidDataException("Dataset manifest belongs to another dataset.");
        return manifest;
    }

    private static string HashManifest(string directory)
    {
        string path = Path.Combine(directory, "manifest.json"); CheckSafePath(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumManifestBytes) throw new InvalidDataException("Dataset manifest exceeds 1 MiB.");
        // Hashes the raw manifest bytes, not a re-serialised copy, so the hash matches the stored
        // file exactly.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// A dataset folder holds only the known catalog files and no links or subfolders. A partly
    /// removed copy may miss files, a live one must keep its manifest.
    /// </summary>
    private static void ValidateOwnedFiles(string directory, bool allowPartial)
    {
        CheckSafePath(directory);
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("Dataset folder is missing.");
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            CheckSafePath(entry);
            // A subfolder, or any file name outside the known list, fails the check.
            if (Directory.Exists(entry) || !AllDatasetFiles.Contains(Path.GetFileName(entry), StringComparer.Ordinal))
                throw new InvalidDataException("Dataset folder contains an unexpected entry: " + Path.GetFileName(entry) + ".");
        }
        // allowPartial lets a partly removed folder pass without its manifest.
        if (!allowPartial && !File.Exists(Path.Combine(directory, "manifest.json"))) throw new InvalidDataException("Dataset manifest is missing.");
    }

    private static void ValidateStoredBytes(StoredBytes item) => ValidateCompactEvidence(item);

    /// <summary>Checks every stored byte of a dataset against its manifest and returns its replay file.</summary>
    private VerifiedDataset Verify(string id, CancellationToken token)
    {
        var directory = Path.Combine(datasets, id);
        var manifest = ReadManifest(id);
        var storage = ReadStorage(directory, manifest);
        // Without storage.json the three loose files are checked against the manifest's hashes and
        // sizes. Otherwise the compacted bytes are checked.
        if (storage is null)
        {
            VerifyFile(Path.Combine(directory, "source.bin"), manifest.Source.Sha256, manifest.Source.Bytes, token);
            VerifyFile(Path.Combine(directory, "payload.csv"), manifest.Source.PayloadSha256, manifest.Source.PayloadBytes, token);
            VerifyFile(Path.Combine(directory, "events.ndjson"), manifest.Events.Sha256, manifest.Events.Bytes, token);
        }
        else VerifyCompactBytes(directory, manifest, storage, token);
        return OpenReplayEvidence(id, token);
    }

    // ---- copying and decoding sources ----
    private static FileEvidence Copy(Stream input, string destination, long maximumBytes, CancellationToken token)
    {
        CheckSafePath(destination);
        // CreateNew refuses to overwrite an existing destination.
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize);
        var evidence = Measure(input, output, maximumBytes, token);
        // Flushed to disk before the evidence is returned.
        output.Flush(true);
        return evidence;
    }

    private static FileEvidence Measure(Stream input, Stream? output, long maximumBytes, CancellationToken token)
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var crc = new Crc32(); var buffer = new byte[BufferSize]; long total = 0; int read;
        // The limit is checked before a chunk is written. With a 100000-byte limit, the second
        // 65536-byte read brings the total to 131072 and throws, leaving 65536 bytes written.
        while ((read = input.Read(buffer)) != 0)
        {
            token.ThrowIfCancellationRequested();
            if ((total += read) > maximumBytes) throw new InvalidDataException("Source exceeds the configured byte limit.");
            digest.AppendData(buffer, 0, read); crc.Append(buffer.AsSpan(0, read)); output?.Write(buffer, 0, read);
        }
        // Returns the SHA-256 hex, total length and CRC-32 from a single pass.
        return new(Convert.ToHexStringLower(digest.GetHashAndReset()), total, crc.Value);
    }

    /// <summary>Turns the owned source copy into the CSV payload that events are read from.</summary>
    private FileEvidence Decode(string source, string payload, ImportRequest request, CancellationToken token, bool inspectOnly)
    {
        // A request without limits uses the default ImportLimits.
        var limits = request.Limits ?? new ImportLimits();
        switch (request.Format)
        {
            case DataFormat.Csv:
                using (var input = File.OpenRead(source)) return Copy(input, payload, limits.MaximumPayloadBytes, token);
            case DataFormat.CsvGzip:
                return DecodeGzip(source, payload, limits.MaximumPayloadBytes, token);
            case DataFormat.ZipCsv:
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The central directory is checked before ZipArchive parses it, and the
                    // position is reset for the archive.
                    ValidateZipEnvelope(input, token); input.Position = 0;
                    // A ZIP import must name its member. The name is checked before the lookup.
                    ValidateSelectedName(request.ArchiveEntry!);
                    using var archive = new ZipArchive(input, ZipArchiveMode.Read, true);
                    var entry = archive.GetEntry(request.ArchiveEntry!) ?? throw new InvalidDataException("The selected ZIP member is missing.");
                    using var member = entry.Open();
                    return Copy(member, payload, limits.MaximumPayloadBytes, token);
                }
            default:
                // Other formats are converted into the payload file, which is then measured
                // without copying.
                BinaryImport.Convert(source, payload, BinaryImport.FileHash(source), request, token, inspectOnly);
                using (var input = File.OpenRead(payload)) return Measure(input, null, limits.MaximumPayloadBytes, token);
        }
    }

    /// <summary>
    /// Accepts exactly one gzip member: a checked header, one deflate stream ending at the trailer,
    /// and a trailer whose CRC-32 and length match the decoded bytes.
    /// </summary>
    private static FileEvidence DecodeGzip(string source, string payload, long maximumBytes, CancellationToken token)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize);
        var header = new GzipHeaderState(token, input);
        // Requires the gzip magic bytes and compression method 8, which is deflate.
        if (ReadGzipHeaderByte(ref header) != 0x1f || ReadGzipHeaderByte(ref header) != 0x8b || ReadGzipHeaderByte(ref header) != 8) throw new InvalidDataException("Source is not a deflate gzip file.");
        int flags = ReadGzipHeaderByte(ref header);
        // The top three flag bits are reserved in gzip and must be zero.
        if ((flags & 0xE0) != 0) throw new InvalidDataException("Gzip header uses reserved flags.");
        // Skips the modification time, extra flags and OS byte, six bytes in all.
        for (int i = 0; i < 6; i++) ReadGzipHeaderByte(ref header);
        // FEXTRA: a little-endian 16-bit length followed by that many bytes.
        if ((flags & 4) != 0) { int length = ReadGzipHeaderByte(ref header) | ReadGzipHeaderByte(ref header) << 8; for (int i = 0; i < length; i++) ReadGzipHeaderByte(ref header); }
        // FNAME, then FCOMMENT below, are zero-terminated strings.
        if ((flags & 8) != 0) while (ReadGzipHeaderByte(ref header) != 0) { }
        if ((flags & 16) != 0) while (ReadGzipHeaderByte(ref header) != 0) { }
        if ((flags & 2) != 0)
        {
            // FHCRC holds the low 16 bits of a CRC-32 over the header bytes before it.
            uint expected = header.headerCrc.Value & 0xFFFF;
            if ((uint)(input.ReadByte() | input.ReadByte() << 8) != expected) throw new InvalidDataException("Gzip header checksum differs.");
        }
        // The last 8 bytes are the trailer, so compressed data must end exactly there.
        long end = input.Length - 8;
        FileEvidence evidence;
        using (var deflate = new DeflateStream(new ExactDeflateInput(input, end, token), CompressionMode.Decompress, true))
            evidence = Copy(deflate, payload, maximumBytes, token);
        // If the deflate stream ends before the trailer, the file holds extra data, such as a
        // second member, and is refused.
        if (input.Position != end) throw new InvalidDataException("Gzip source holds data after its first member.");
        Span<byte> trailer = stackalloc byte[8]; input.ReadExactly(trailer);
        // The trailer stores the length modulo 2^32, so the byte count is cast to uint before
        // comparing.
        if (BinaryPrimitives.ReadUInt32LittleEndian(trailer) != evidence.Crc32 || BinaryPrimitives.ReadUInt32LittleEndian(trailer[4..]) != (uint)evidence.Bytes)
            throw new InvalidDataException("Gzip trailer differs from the decoded bytes.");
        return evidence;
    }

    /// <summary>
    /// Checks the end-of-central-directory record: one disk, and a central directory that lies
    /// inside the file before the record.
    /// </summary>
    private static void ValidateZipEnvelope(Stream source, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        long length = source.Length;
        if (length < 22) throw new InvalidDataException("ZIP source is truncated.");
        // The end record is 22 bytes plus a comment of at most 65535 bytes, so only the last 65557
        // bytes need scanning.
        int tail = (int)Math.Min(length, 22 + 65535);
        var buffer = new byte[tail];
        source.Position = length - tail; source.ReadExactly(buffer);
        // Scans backwards from the latest possible start, so the record nearest the end of the
        // file is found first.
        for (int at = tail - 22; at >= 0; at--)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(at)) != 0x06054b50) continue;
            var record = buffer.AsSpan(at);
            ushort disk = BinaryPrimitives.ReadUInt16LittleEndian(record[4..]), directoryDisk = BinaryPrimitives.ReadUInt16LittleEndian(record[6..]);
            ushort here = BinaryPrimitives.ReadUInt16LittleEndian(record[8..]), total = BinaryPrimitives.ReadUInt16LittleEndian(record[10..]);
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(record[12..]), offset = BinaryPrimitives.ReadUInt32LittleEndian(record[16..]);
            ushort comment = BinaryPrimitives.ReadUInt16LittleEndian(record[20..]);
            long recordOffset = length - tail + at;
            // The comment must end exactly at the end of the file. The offset check is skipped for
            // the all-ones ZIP64 marker, and otherwise the directory must end before the record.
            if (disk != 0 || directoryDisk != 0 || here != total || at + 22 + comment != tail || (offset != uint.MaxValue && (long)offset + size > recordOffset))
                throw new InvalidDataException("ZIP archive spans disks or has an inconsistent central directory.");
            // Only the first matching record is checked. Earlier signature bytes are ignored.
            return;
        }
        throw new InvalidDataException("ZIP end-of-central-directory record is missing.");
    }

    private static void ValidateSelectedName(string name)
    {
        // Refuses empty names, absolute or folder-like names, backslashes, NUL, any ".." segment,
        // and a leading drive letter.
        if (string.IsNullOrEmpty(name) || name.StartsWith('/') || name.EndsWith('/') || name.Contains('\\') || name.Contains('\0') ||
            name.Split('/').Contains("..", StringComparer.Ordinal) || (name.Length >= 2 && char.IsAsciiLetter(name[0]) && name[1] == ':'))
            throw new InvalidDataException("ZIP member name is unsafe: " + name);
    }

    // ---- discovery index frames ----
    private static void Frame<T>(T item, ref long expanded, BinaryWriter writer)
    {
        var cancellation = new IndexCancellationState(CancellationToken.None);
        var output = new IndexWriterState(writer);
        var budget = new IndexBudgetState(expanded);
        Write(item, ref cancellation, ref output, ref budget);
        // Carries the running decoded-byte budget back to the caller for the next frame.
        expanded = budget.expanded;
    }

    private static byte[] ReadFramed(BinaryReader reader, ref long expanded, int maximumBytes)
    {
        int length = reader.ReadInt32();
        // A frame is bounded on its own, and expanded adds it to a running total capped at 2 GiB
        // across all frames.
        if (length < 0 || length > maximumBytes || (expanded += length) > MaximumExpandedIndexBytes) throw new InvalidDataException("Discovery snapshot frame exceeds its bound.");
        var body = reader.ReadBytes(length);
        // A short read means the file ended mid-frame.
        if (body.Length != length) throw new EndOfStreamException();
        return body;
    }

    /// <summary>
    /// Holds one decoder state per thread. Asking for a different TState type replaces it.
    /// </summary>
    [ThreadStatic] private static object? decoderCache;

    /// <summary>Gives each parsing thread one reusable decoder state.</summary>
    private static TResult DecoderPool<TState, TResult>(Func<TState> create, Func<TState, TResult> use) where TState : class
    {
        // Reuses the thread's state when it has the requested type, and creates one otherwise.
        if (decoderCache is not TState state) decoderCache = state = create();
        return use(state);
    }

    private sealed class IndexEntryDecoder
    {
        /// <summary>
        /// Resolved once per decoder, so every frame on that thread reuses the same type metadata.
        /// </summary>
        public readonly JsonTypeInfo<IndexEntry> Entry = (JsonTypeInfo<IndexEntry>)IndexJson.GetTypeInfo(typeof(IndexEntry));
    }

    private static IndexEntry Parse(byte[] frame, IndexEntryDecoder decoder)
    {
        var entry = JsonSerializer.Deserialize(frame, decoder.Entry) ?? throw new InvalidDataException("Empty catalogue snapshot entry.");
        // Each entry's manifest is validated again, as for a manifest read from disk.
        return entry with { Manifest = DataProtocol.ValidateManifest(entry.Manifest) };
    }

    private CatalogIndex? ReadLegacyIndex(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        CheckSafePath(LegacyIndexPath);
        if (!File.Exists(LegacyIndexPath)) return null;
        using var stream = new FileStream(LegacyIndexPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumExpandedIndexBytes) throw new InvalidDataException("Legacy catalogue index is too large.");
        var index = JsonSerializer.Deserialize<CatalogIndex>(stream, IndexJson) ?? throw new InvalidDataException("Legacy catalogue index is empty.");
        // Refuses an index from another workspace, one with no entries list, or one with more than
        // a million entries.
        if (index.Workspace != IndexWorkspace || index.Entries is null || index.Entries.Length > MaximumIndexEntries) throw new InvalidDataException("Invalid or foreign legacy catalogue index.");
        return index with { Entries = [.. index.Entries.Select(e => e with { Manifest = DataProtocol.ValidateManifest(e.Manifest) })] };
    }

    private CatalogIndex? LoadIndexSnapshot(CancellationToken token) => ReadIndex(token);

    /// <summary>Splits the datasets that remain visible into pages of 256 for the published catalogue.</summary>
    private static DatasetManifest[][] LoadSummaryPages(out CatalogIndex? full, DatasetManifest[] remaining, CatalogIndex? index)
    {
        // The full index keeps only entries whose dataset remains visible.
        full = index is null ? null : index with { Entries = [.. index.Entries.Where(e => remaining.Any(m => m.DatasetId == e.Manifest.DatasetId))] };
        // Pages of 256. An empty list gives no pages.
        return [.. remaining.Chunk(256)];
    }

    private sealed record DatasetRecord(DatasetManifest Manifest, int Version);

    /// <summary>Moves saved discovery indexes aside so no index still lists removed datasets.</summary>
    private void QuarantineMaterializedIndexes(string batch)
    {
        // Grouped under the batch name, so indexes moved by different removals stay apart.
        var target = Path.Combine(lifecycle, "index-quarantine", batch);
        foreach (var path in new[] { IndexPath, IndexChangesPath, LegacyIndexPath })
        {
            CheckSafePath(path);
            if (!File.Exists(path)) continue;
            // The target folder is created only when there is an index to move.
            CreateSafeDirectory(target);
            // Overwrites a same-named file already in that batch folder.
            File.Move(path, Path.Combine(target, Path.GetFileName(path)), true);
        }
    }

    // ---- ref-struct states used by the stream helpers ----
    private ref struct GzipHeaderState(CancellationToken cancellationToken, Stream source)
    {
        public CancellationToken cancellationToken = cancellationToken;
        public Stream source = source;
        /// <summary>
        /// Starts a fresh CRC for each gzip header.
        /// </summary>
        public Crc32 headerCrc = new();
    }

    private ref struct PreviewState(MemoryStream line, List<DatasetPreviewRow> rows)
    {
        /// <summary>
        /// Holds the bytes of the current line and the rows gathered so far.
        /// </summary>
        public MemoryStream line = line;
        public List<DatasetPreviewRow> rows = rows;
    }

    /// <summary>
    /// These three wrappers are passed by ref, so the index writer can update cancellation, output
    /// and the byte budget in place.
    /// </summary>
    private ref struct IndexCancellationState(CancellationToken token) { public CancellationToken token = token; }
    private ref struct IndexWriterState(BinaryWriter writer) { public BinaryWriter writer = writer; }
    private ref struct IndexBudgetState(long expanded) { public long expanded = expanded; }
}
