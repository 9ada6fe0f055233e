/*
 * Keeps prepared event files in a private directory, builds each key at most once, and hands out
 * leases that pin a file and count its users. AcquireAsync makes builds of the same key wait for
 * one another, checks each output's SHA256 against the value its builder returns, and registers
 * the output under its key and under "raw:" plus that hash. AcquireRawAsync first proves a source
 * file's hash and remembers that proof per path, then builds a replay-checked copy through
 * AcquireAsync. The dictionaries, use counts and clock are shared under one lock. Disposing a
 * lease lowers its count and lets Trim evict the least recently used idle entries.
 */
using System.Security.Cryptography;
using WelviTor.Engine;

namespace WelviTor.StrategyHost;

/// <summary>Shares finite prepared inputs with reference counts and a byte budget.</summary>
public sealed class PreparedDataCache
{
    private readonly object gate = new();
    /// <summary>
    /// A key always hashes to the same one of these 256 semaphores, so two builds of one key run
    /// one after another while different stripes proceed in parallel.
    /// </summary>
    private readonly SemaphoreSlim[] stripes = Enumerable.Range(0, 256)
        .Select(_ => new SemaphoreSlim(1, 1))
        .ToArray();
    /// <summary>
    /// One Entry can sit under several keys, such as its build key and its "raw:" hash key, so Trim
    /// and ForgetSource work on distinct values.
    /// </summary>
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    private readonly HashSet<Lease> activeLeases = [];
    /// <summary>
    /// Maps a source path to the hash it was proven to have and the ProtectedFile opened before
    /// that hash was read. At most 256 are kept.
    /// </summary>
    private readonly Dictionary<string, (string Sha256, ProtectedFile Witness)> sources = new(StringComparer.Ordinal);
    private readonly string directory;
    /// <summary>
    /// Never read after construction; keeping it open holds the lock file for this cache.
    /// </summary>
    private readonly FileStream owner;
    private readonly long maximumBytes;
    /// <summary>
    /// Increases on each Retain and is stored in Entry.Used, so the lowest stamp is evicted first.
    /// </summary>
    private long clock;
    private long hits;
    private long builds;
    public long Hits => Interlocked.Read(ref hits);
    public long Builds => Interlocked.Read(ref builds);

    /// <summary>
    /// Prepared files are kept in the directory, which the cache owns through an exclusively held
    /// lock file, so two caches never share it.
    /// </summary>
    public PreparedDataCache(string directory, long maximumBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBytes);
        this.directory = Path.GetFullPath(directory);
        this.maximumBytes = maximumBytes;
        Directory.CreateDirectory(this.directory);
        // Because of FileShare.None, a second cache opened on the same directory gets an
        // IOException while this stream stays open.
        owner = new FileStream(Path.Combine(this.directory, "cache.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>Drops the verified proof for a source path and the unused entries built from it.</summary>
    public void ForgetSource(string path)
    {
        lock (gate)
        {
            if (!sources.Remove(path, out var source)) return;
            source.Witness.Dispose();
            // Matches the raw copy and every "slice-v1:" key for that hash. Entries that are still
            // leased are left in place.
            foreach (var dependent in entries
                .Where(p => p.Key == "raw:" + source.Sha256 || p.Key.StartsWith("slice-v1:" + source.Sha256 + ":", StringComparison.Ordinal))
                .Select(p => p.Value)
                .Distinct()
                .Where(e => e.Users == 0)
                .ToArray())
                Remove(dependent);
        }
    }

    /// <summary>Verifies a source file against its SHA256 and caches a replay-checked copy of it.</summary>
    public async Task<Lease> AcquireRawAsync(StreamFile source, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        lock (gate)
        {
            // Matches an entry whose stored file path equals the source path, ignoring case, with
            // the same hash and a guard that is still current.
            var cached = entries.Values.FirstOrDefault(e => string.Equals(e.Path, source.Path, StringComparison.OrdinalIgnoreCase) && e.Info.Sha256 == source.Sha256 && e.Guard.IsCurrent());
            if (cached is not null)
            {
                Interlocked.Increment(ref hits);
                return Retain(cached);
            }
        }
        using var pin = new ProtectedFile(source.Path, false);
        bool verified;
        lock (gate)
            verified = sources.TryGetValue(source.Path, out var seen) && seen.Sha256 == source.Sha256 && seen.Witness.IsCurrent();
        if (!verified)
        {
            ProtectedFile? witness = new ProtectedFile(source.Path, true);
            try
            {
                await using (var input = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous))
                    if (Convert.ToHexStringLower(await SHA256.HashDataAsync(input, token).ConfigureAwait(false)) != source.Sha256)
                        throw new InvalidDataException("Source SHA256 differs from the requested prepared input.");
                // The witness was opened before hashing, so a change made during the read is
                // caught here.
                if (!witness.IsCurrent()) throw new InvalidDataException("Source changed while checking cached input.");
                lock (gate)
                {
                    if (sources.Remove(source.Path, out var previous)) previous.Witness.Dispose();
                    // Makes room by removing whichever proofs enumerate first until fewer than 256
                    // remain, and disposes their witnesses.
                    while (sources.Count >= 256)
                    {
                        var oldest = sources.First();
                        sources.Remove(oldest.Key);
                        oldest.Value.Witness.Dispose();
                    }
                    sources[source.Path] = (source.Sha256, witness);
                    // The dictionary now owns the witness; clearing the local keeps the finally
                    // block from disposing it.
                    witness = null;
                }
            }
            finally { witness?.Dispose(); }
        }
        return await AcquireAsync("raw:" + source.Sha256, async (path, stop) =>
        {
            await using (var input = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous))
            await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
                await input.CopyToAsync(output, stop).ConfigureAwait(false);
            // Reads the copy to its end through EventMerger, so any exception from reading it
            // fails the build before the copy is cached.
            foreach (var _ in EventMerger.Merge([new NamedEventStream(source.Id, EventFiles.Read(path))], stop)) stop.ThrowIfCancellationRequested();
            // Reports the source's hash; AcquireAsync then rehashes the copy and rejects it if its
            // bytes differ.
            return new PreparedFileInfo(source.Sha256, 0, 0);
        }, token).ConfigureAwait(false);
    }

    /// <summary>Builds a prepared file exactly once and returns a protected lease.</summary>
    public async Task<Lease> AcquireAsync(string key, Func<string, CancellationToken, Task<PreparedFileInfo>> create, CancellationToken token)
    {
        // Casting to uint before the modulo keeps negative hashes in range: a hash of -1 becomes
        // 4294967295, which is stripe 255.
        var stripe = stripes[unchecked((int)((uint)StringComparer.Ordinal.GetHashCode(key) % (uint)stripes.Length))];
        await stripe.WaitAsync(token).ConfigureAwait(false);
        try
        {
            lock (gate)
                if (entries.TryGetValue(key, out var cached))
                {
                    if (cached.Guard.IsCurrent())
                    {
                        Interlocked.Increment(ref hits);
                        return Retain(cached);
                    }
                    // A stale entry that is still leased is not rebuilt under its key, so the call
                    // fails instead.
                    if (cached.Users != 0) throw new InvalidDataException("An active prepared input was replaced.");
                    Remove(cached);
                }
            token.ThrowIfCancellationRequested();
            // Each attempt gets a fresh random name, and the builder must write its output at this
            // path.
            string path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".ndjson");
            ProtectedFile? guard = null;
            try
            {
                var info = await create(path, token).ConfigureAwait(false);
                // The guard is opened before hashing, so a change after that point shows in the
                // IsCurrent check below.
                guard = new ProtectedFile(path, true);
                await using (var check = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous))
                    if (Convert.ToHexStringLower(await SHA256.HashDataAsync(check, token).ConfigureAwait(false)) != info.Sha256) throw new InvalidDataException("Prepared input SHA256 differs from its source.");
                if (!guard.IsCurrent()) throw new InvalidDataException("Prepared input changed while caching.");
                token.ThrowIfCancellationRequested();
                lock (gate)
                {
                    var entry = new Entry(path, info, guard);
                    guard = null;
                    entries[key] = entry;
                    // TryAdd leaves in place any entry already stored for this content hash.
                    entries.TryAdd("raw:" + info.Sha256, entry);
                    Interlocked.Increment(ref builds);
                    // The entry is retained before Trim runs, so it has a user and the trim it
                    // triggers cannot evict it.
                    var lease = Retain(entry);
                    Trim();
                    return lease;
                }
            }
            catch
            {
                guard?.Dispose();
                // A failed build never leaves its output behind.
                File.Delete(path);
                throw;
            }
        }
        finally { stripe.Release(); GC.KeepAlive(owner); }
    }

    /// <summary>
    /// Every caller holds gate. Each lease gets its own ProtectedFile on the cached file.
    /// </summary>
    private Lease Retain(Entry entry)
    {
        var pin = new ProtectedFile(entry.Path, true);
        entry.Users++;
        entry.Used = ++clock;
        Lease? lease = null;
        // The callback refers to the lease itself, so the variable is declared before it is
        // assigned.
        lease = new Lease(entry.Path, entry.Info, pin, () =>
        {
            lock (gate)
            {
                activeLeases.Remove(lease!);
                entry.Users--;
                Trim();
            }
        });
        activeLeases.Add(lease);
        return lease;
    }

    private void Trim()
    {
        // Evicts idle entries, lowest Used first, until total length is at most maximumBytes and
        // at most 256 entries remain. Leased entries are never evicted, so both limits can stay
        // exceeded. Example: with a limit of 100, idle entries of 60 and 50 bytes stamped 1 and 2,
        // and a leased 30, the total of 140 drops the 60 first, leaving 80, and the loop stops.
        var values = entries.Values.Distinct().ToArray();
        long inUse = values.Sum(entry => entry.Guard.Length);
        int count = values.Length;
        foreach (var entry in values.Where(e => e.Users == 0).OrderBy(e => e.Used))
        {
            if (inUse <= maximumBytes && count <= 256) return;
            inUse -= entry.Guard.Length; count--; Remove(entry);
        }
    }

    private void Remove(Entry entry)
    {
        // The keys are collected first because the dictionary cannot change while it is being
        // enumerated.
        foreach (var key in entries.Where(p => p.Value == entry).Select(p => p.Key).ToArray()) entries.Remove(key);
        if (sources.Remove(entry.Path, out var source)) source.Witness.Dispose();
        entry.Guard.Dispose();
        File.Delete(entry.Path);
    }

    private sealed class Entry(string path, PreparedFileInfo info, ProtectedFile guard)
    {
        public string Path = path; public PreparedFileInfo Info = info; public ProtectedFile Guard = guard; public int Users; public long Used;
    }

    /// <summary>Pinned prepared file. Dispose releases the pin and the cache reference.</summary>
    public sealed class Lease(string path, PreparedFileInfo info, ProtectedFile protection, Action release) : IDisposable
    {
        private string path = path; private PreparedFileInfo info = info; private ProtectedFile protection = protection; private Action? onDispose = release;
        public string Path => path;
        public PreparedFileInfo Info => info;
        public bool IsCurrent => protection.IsCurrent();
        public bool Matches(string path) => protection.Matches(path);
        public void Dispose()
        {
            // The exchange lets only the first Dispose call, from any thread, run the release.
            var release = Interlocked.Exchange(ref onDispose, null);
            if (release is null) return;
            // The pin is released before the count is lowered, so this lease's pin is already gone
            // when Trim may delete the file.
            protection.Dispose(); release();
        }
    }
}
