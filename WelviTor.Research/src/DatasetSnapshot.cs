/*
 * Builds a private, verified copy of a set of input event streams, cuts UTC time-window slices
 * from it, checks fold windows for data, and deletes everything it owns on Dispose. CreateAsync is
 * the only way to get an instance. It validates the stream descriptors and then links, leases or
 * copies each input into a fresh directory under the work root. SliceAsync filters every stream
 * into one window, either as files in a numbered slice directory or as entries from the
 * prepared-data cache. SliceAsync, ValidateResearchWindowsAsync and Dispose all hold _lifetime
 * while they run, so disposal cannot delete files while a slice or scan is using them.
 */
using System.Security.Cryptography;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Research;

/// <summary>Owned immutable copies of research input, sliced once for every candidate.</summary>
public sealed class DatasetSnapshot : IDisposable
{
    /// <summary>
    /// A unique dataset-&lt;guid&gt; directory under the work root. Copied inputs and every slice
    /// directory live inside it, and Dispose deletes it recursively.
    /// </summary>
    private readonly string _ownedDirectory;
    /// <summary>
    /// One descriptor per input. Its Path points into the owned directory, at a replay pin's link,
    /// or at a cache lease path, and each of those stays valid until Dispose.
    /// </summary>
    private readonly StreamFile[] _streams;
    /// <summary>
    /// Read and written only while _lifetime is held.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// When set, SliceAsync stores slices through the cache instead of writing them under the owned
    /// directory.
    /// </summary>
    private readonly PreparedDataCache? cache;
    /// <summary>
    /// Holds the raw leases from CreateAsync plus one lease per stream for each cached slice.
    /// Parallel callbacks add to it under a lock. It is released only in Dispose, so it grows with
    /// every slice.
    /// </summary>
    private readonly List<PreparedDataCache.Lease> cachedInputs;
    /// <summary>
    /// Incremented under _lifetime, so each call gets its own directory: slice-00000001,
    /// slice-00000002, and so on.
    /// </summary>
    private long _sliceNumber;
    /// <summary>
    /// A single-count semaphore used as an async-compatible lock for slicing, validation and
    /// disposal.
    /// </summary>
    private readonly SemaphoreSlim _lifetime = new(1, 1);
    /// <summary>
    /// Pins for inputs that carry imported evidence, kept alive so their linked files stay
    /// readable.
    /// </summary>
    private readonly List<ReplayFileLease> replayPins = new();

    private DatasetSnapshot(string ownedDirectory, StreamFile[] streams, PreparedDataCache? cache,
                            List<PreparedDataCache.Lease> leases)
    {
        _ownedDirectory = ownedDirectory;
        _streams = streams;
        this.cache = cache;
        cachedInputs = leases;
    }

    /// <summary>
    /// Returns a new array of copied descriptors, so callers cannot replace entries in the internal
    /// array.
    /// </summary>
    public StreamFile[] Streams => _streams.Select(stream => stream with { }).ToArray();

    /// <summary>Copies once with exact hash verification. The result owns and later deletes its files.</summary>
    public static async Task<DatasetSnapshot> CreateAsync(
        IReadOnlyList<StreamFile> streams, string workRoot, CancellationToken cancellationToken = default,
        Action<int, int>? progress = null, PreparedDataCache? inputCache = null)
    {
        ArgumentNullException.ThrowIfNull(streams);
        ArgumentException.ThrowIfNullOrWhiteSpace(workRoot);
        if (!Path.IsPathFullyQualified(workRoot)) throw new ArgumentException("A fully qualified work root is required.", nameof(workRoot));
        // Counts of 0 or 257 are rejected before any disk work.
        if (streams.Count is < 1 or > 256) throw new ArgumentException("There must be between 1 and 256 input streams.", nameof(streams));
        // A null element throws while ToArray runs. Each descriptor is copied once so that
        // validation and copying see the same values.
        var originals = streams.Select(stream => stream is null ? throw new ArgumentException("An input stream cannot be null.", nameof(streams)) : stream with { }).ToArray();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var stream in originals)
        {
            // " a" fails the trim check and a repeated "a" fails the uniqueness check, while "A"
            // and "a" may both appear because the comparison is ordinal.
            if (string.IsNullOrWhiteSpace(stream.Id) || stream.Id != stream.Id.Trim() || !ids.Add(stream.Id))
                throw new ArgumentException("Stream IDs must be nonempty, trimmed and ordinally unique.", nameof(streams));
            if (string.IsNullOrWhiteSpace(stream.Path) || !Path.IsPathFullyQualified(stream.Path))
                throw new ArgumentException("Input file paths must be fully qualified.", nameof(streams));
            // Uppercase hex is rejected because the digest check compares ordinally against
            // Convert.ToHexStringLower output.
            if (stream.Sha256 is not { Length: 64 } || stream.Sha256.Any(value => value is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
                throw new ArgumentException("Input SHA256 must be 64 lowercase hexadecimal characters.", nameof(streams));
        }
        cancellationToken.ThrowIfCancellationRequested();

        string directory;
        var root = Path.GetFullPath(workRoot);
        Directory.CreateDirectory(root);
        // Keeps drawing GUID names until neither a file nor a directory exists at that path.
        do directory = Path.Combine(root, "dataset-" + Guid.NewGuid().ToString("N"));
        while (Directory.Exists(directory) || File.Exists(directory));
        Directory.CreateDirectory(directory);

        // Both lists live outside the try so the catch can release whatever was acquired before a
        // failure.
        var leases = new List<PreparedDataCache.Lease>();
        var pins = new List<ReplayFileLease>();
        try
        {
            var copies = new StreamFile[originals.Length];
            // The locks around the shared lists and the per-index writes to copies let the
            // callbacks run concurrently.
            await InputPreparation.ForEachAsync(originals.Length, async (index, stop) =>
            {
                stop.ThrowIfCancellationRequested();
                var original = originals[index];
                if (original.ImportedEvidence is not null)
                {
                    // The pin is recorded before LinkOrCopyAsync, so a failed link still disposes
                    // it in the catch.
                    var pin = new ReplayFileLease(original);
                    lock (pins) pins.Add(pin);
                    var linked = Path.Combine(directory, $"source-{index:D8}.ndjson");
                    await pin.LinkOrCopyAsync(linked, original.Sha256!, stop).ConfigureAwait(false);
                    copies[index] = original with { Path = linked };
                }
                else if (inputCache is not null)
                {
                    // The verified copy lives in the cache rather than the owned directory. Only
                    // the path is replaced.
                    var raw = await inputCache.AcquireRawAsync(original, stop).ConfigureAwait(false);
                    lock (leases) leases.Add(raw);
                    copies[index] = original with { Path = raw.Path };
                }
                else
                {
                    // FileMode.CreateNew means an existing file at the destination fails the copy
                    // instead of being overwritten.
                    var destination = Path.Combine(directory, $"source-{index:D8}.ndjson");
                    await using (var source = new FileStream(original.Path, FileMode.Open, FileAccess.Read,
                         FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write,
                         FileShare.None, 64 * 1024, FileOptions.Asynchronous))
                        await source.CopyToAsync(output, stop).ConfigureAwait(false);
                    // Hashes the written copy, not the source, so a mismatch means the bytes this
                    // snapshot owns differ from the declared SHA-256.
                    await using (var source = new FileStream(destination, FileMode.Open, FileAccess.Read,
                         FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    {
                        var digest = Convert.ToHexStringLower(
                            await SHA256.HashDataAsync(source, stop).ConfigureAwait(false));
                        if (!string.Equals(digest, original.Sha256, StringComparison.Ordinal))
                            throw new InvalidDataException($"SHA256 mismatch for copied stream '{original.Id}'.");
                    }
                    // Drains the copy through EventMerger.Merge and discards the events, so any
                    // read or merge exception fails creation now rather than during a later slice.
                    foreach (var _ in EventMerger.Merge([new NamedEventStream(original.Id, EventFiles.Read(destination))], stop))
                        stop.ThrowIfCancellationRequested();
                    copies[index] = original with { Path = destination };
                }
            }, cancellationToken, progress).ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();
            // The pins are handed over only after construction succeeds. Before that, the catch
            // owns them.
            var snapshot = new DatasetSnapshot(directory, copies, inputCache, leases); snapshot.replayPins.AddRange(pins); return snapshot;
        }
        catch (Exception exception)
        {
            foreach (var lease in leases) lease.Dispose();
            foreach (var pin in pins) pin.Dispose();
            // If deleting the directory also fails, both exceptions are reported together.
            // Otherwise the original exception is rethrown unchanged.
            try { Directory.Delete(directory, recursive: true); }
            catch (Exception cleanup) { throw new AggregateException("Input snapshot failed and its owned directory could not be removed.", exception, cleanup); }
            throw;
        }
    }

    /// <summary>Materializes one half-open UTC window in every immutable snapshot stream.</summary>
    public async Task<SliceDescriptor> SliceAsync(
        string label, TimeWindow window, CancellationToken cancellationToken = default,
        bool includeWarmup = false, Action<int, int>? progress = null)
    {
        // "a1_" passes, while "1a", "a-b" and a 65-character label fail. Letters are ASCII only.
        if (label is not { Length: >= 1 and <= 64 } || !IdentifierStart(label[0])
            || label.Skip(1).Any(value => !IdentifierStart(value) && value is not (>= '0' and <= '9')))
            throw new ArgumentException("Slice labels must be ASCII identifiers with 1 to 64 characters.", nameof(label));
        ArgumentNullException.ThrowIfNull(window);
        // Both ends need a zero offset, and Start == End counts as empty and is rejected.
        if (window.Start.Offset != TimeSpan.Zero || window.End.Offset != TimeSpan.Zero
            || window.Start >= window.End)
            throw new ArgumentException("A slice requires a nonempty UTC half-open time window.", nameof(window));
        // The copy gives the lazily run Events iterator fixed window values.
        var ownedWindow = window with { };

        // Waiting here, before the disposed check, stops Dispose from deleting the directory while
        // this slice runs.
        await _lifetime.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        // checked makes overflow throw instead of wrapping to a name that was already used.
        var sliceDirectory = Path.Combine(_ownedDirectory, $"slice-{checked(++_sliceNumber):D8}");
        Directory.CreateDirectory(sliceDirectory);
        try
        {
            var eventCounts = new long[_streams.Length];
            var warmupCounts = new long[_streams.Length];
            var outputs = new StreamFile[_streams.Length];
            await InputPreparation.ForEachAsync(_streams.Length, async (index, stop) =>
            {
                var source = _streams[index];
                if (cache is not null)
                {
                    // The key joins the content hash, start and end UTC ticks, and the warmup
                    // flag. Equal inputs and windows therefore map to one entry, even across
                    // snapshots.
                    var key = "slice-v1:" + source.Sha256 + ":" + ownedWindow.Start.UtcTicks + ":"
                        + ownedWindow.End.UtcTicks + ":" + includeWarmup;
                    // C# evaluates arguments left to right, so EventFiles.Write finishes
                    // enumerating Events before eventCounts and warmupCounts are read into
                    // PreparedFileInfo.
                    var lease = await cache.AcquireAsync(key, (path, inner) =>
                        Task.FromResult(new PreparedFileInfo(EventFiles.Write(path, Events(source, index, inner)),
                            eventCounts[index], warmupCounts[index])), stop).ConfigureAwait(false);
                    lock (cachedInputs) cachedInputs.Add(lease);
                    // The file length fills both size fields, and the event total is selected plus
                    // warmup events.
                    outputs[index] = new StreamFile(source.Id, lease.Path, lease.Info.Sha256)
                    { ImportedEvidence = new ReplayDataEvidence(lease.Info.Sha256, new FileInfo(lease.Path).Length, new FileInfo(lease.Path).Length, lease.Info.Events + lease.Info.WarmupEvents) };
                    // Takes the counts from the stored entry, so they are correct whether or not
                    // the factory ran in this call.
                    eventCounts[index] = lease.Info.Events; warmupCounts[index] = lease.Info.WarmupEvents;
                    return;
                }
                var destination = Path.Combine(sliceDirectory, $"stream-{index:D8}.ndjson");
                var sha = EventFiles.Write(destination, Events(source, index, stop));
                // As in the cached path, Write consumes Events before the counts are read later in
                // the same statement.
                outputs[index] = new StreamFile(source.Id, destination, sha) { ImportedEvidence = new ReplayDataEvidence(sha, new FileInfo(destination).Length, new FileInfo(destination).Length, eventCounts[index] + warmupCounts[index]) };

                IEnumerable<MarketEvent> Events(StreamFile source, int index, CancellationToken stop)
                {
                    // Inputs with imported evidence are read through StreamingReplayInput, and all
                    // others straight from their file.
                    var imported = source.ImportedEvidence is null ? null : new StreamingReplayInput(source);
                    foreach (var value in imported?.Read(stop) ?? EventFiles.Read(source.Path))
                    {
                        stop.ThrowIfCancellationRequested();
                        // For the window [10:00, 11:00), an event at 10:00 is kept and one at
                        // 11:00 is dropped. With includeWarmup, a Trade at 09:59 counts as warmup,
                        // but other event types before Start are dropped.
                        if (value.Timestamp >= ownedWindow.Start && value.Timestamp < ownedWindow.End)
                        { checked { eventCounts[index]++; } yield return value; }
                        else if (includeWarmup && value.Timestamp < ownedWindow.Start
                            && value is Trade or Quote or BarOpen or BarClose)
                        { checked { warmupCounts[index]++; } yield return value; }
                    }
                }
            }, cancellationToken, progress).ConfigureAwait(false);
            var selected = eventCounts.Sum();
            var priorReplay = warmupCounts.Sum();
            cancellationToken.ThrowIfCancellationRequested();
            // A window with only warmup events still fails here. The catch then removes this
            // slice's directory.
            if (selected == 0) throw new InvalidDataException($"Research segment '{label}' contains no observations in its UTC half-open window.");
            var identity = ResearchProtocol.SliceIdentity(ownedWindow, outputs, selected);
            cancellationToken.ThrowIfCancellationRequested();
            return new SliceDescriptor(ownedWindow, outputs, selected, identity) { WarmupEvents = priorReplay };
        }
        catch (Exception exception)
        {
            // Cache leases already acquired stay in cachedInputs until Dispose.
            try { Directory.Delete(sliceDirectory, recursive: true); }
            catch (Exception cleanup) { throw new AggregateException("Slice materialization failed and its owned directory could not be removed.", exception, cleanup); }
            throw;
        }
        }
        finally
        {
            _lifetime.Release();
        }
    }

    public void Dispose()
    {
        // A synchronous wait, so the calling thread blocks until any running slice or validation
        // finishes.
        _lifetime.Wait();
        try
        {
            // A second call returns without doing anything.
            if (_disposed) return;
            _disposed = true;
            // Leases and pins are released before the directory tree, with all its slices, is
            // deleted.
            foreach (var lease in cachedInputs) lease.Dispose();
            cachedInputs.Clear();
            foreach (var pin in replayPins) pin.Dispose();
            replayPins.Clear();
            Directory.Delete(_ownedDirectory, recursive: true);
        }
        finally
        {
            _lifetime.Release();
        }
    }


    /// <summary>
    /// Allows ASCII letters and underscore. Digits are allowed only after the first character.
    /// </summary>
    private static bool IdentifierStart(char value) =>
        value is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or '_';

    /// <summary>Bounded stream-order scan that fails before search evidence when a time range is empty.</summary>
    public async Task ValidateResearchWindowsAsync(FoldPlan[] folds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(folds);
        // Each fold contributes three windows, so two folds give six entries.
        var windows = folds.SelectMany(f => new[] { (f.Id, "Training", f.Train), (f.Id, "Validation", f.Validation),
                                                    (f.Id, "OOS", f.OutOfSample) }).ToArray();
        // found holds a 0/1 flag per window, and remaining counts the windows still unseen, which
        // lets every stream stop early once it reaches zero.
        var found = new int[windows.Length];
        var remaining = windows.Length;
        await _lifetime.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await InputPreparation.ForEachAsync(_streams.Length, (index, stop) =>
        {
            if (Volatile.Read(in remaining) == 0) return Task.CompletedTask;
            foreach (var value in EventFiles.Read(_streams[index].Path))
            {
                stop.ThrowIfCancellationRequested();
                if (Volatile.Read(in remaining) == 0) break;
                for (var i = 0; i < windows.Length; i++)
                    if (Volatile.Read(in found[i]) == 0 && value.Timestamp >= windows[i].Item3.Start && value.Timestamp < windows[i].Item3.End
                        && Interlocked.Exchange(ref found[i], 1) == 0) Interlocked.Decrement(ref remaining);
            }
            return Task.CompletedTask;
        }, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // With eight empty windows, all eight are listed, but the message shows only the first
        // six.
        var empty = windows.Where((_, i) => found[i] == 0)
            .Select(w => $"Fold '{w.Id}', {w.Item2}: no observations in [{w.Item3.Start:O}, {w.Item3.End:O}) UTC.")
            .ToArray();
        if (empty.Length != 0) throw new InvalidDataException(string.Join(" ", empty.Take(6))
            + " No training was started. Adjust these dates or use Suggest folds from selected data.");
        }
        finally
        {
            _lifetime.Release();
        }
    }
}
