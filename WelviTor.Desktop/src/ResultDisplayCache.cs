/*
 * Builds trimmed display copies of verified runs and caches them in three tiers: a small in-memory
 * list ordered by most recent use, per-run protected gzip files on disk, and a fresh rebuild
 * through the injected read delegate. Read and Summary both check the id, try memory first and
 * then the disk copy, and rebuild only when no copy survives the injected verify call. An
 * IOException or InvalidDataException from verify marks a cached copy stale. Save writes each
 * .view or .summary file through a temporary file and then trims the directory by total size. Load
 * reads files back under fixed byte limits and turns every read failure into a miss.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Workspace;
using WorkerOutcome = WelviTor.StrategyHost.WorkerOutcome;

namespace WelviTor.Desktop;

/// <summary>Immutable display-only projection of a verified run.</summary>
internal sealed record ResultDisplay(VerifiedRun Run, ResultsRunSummary Summary, ResultsRunSummary[] TrialStatistics, ResultParameterRow[] Parameters, bool DeferredTrades = true)
{
    /// <summary>Strips trade histories from every worker result when the run holds too many fills.</summary>
    public static ResultDisplay Create(VerifiedRun original)
    {
        // Adds the backtest's fills to every trial's fills. For example, 3000 backtest fills plus
        // two trials of 1500 gives 6000, which is above 5000, so trade histories are stripped.
        var defer = (original.Outcome.Backtest?.Response?.Result?.Fills ?? 0)
            + ResultsRunSummary.AllTrials(original.Outcome).Sum(t => t.Outcome.Response?.Result?.Fills ?? 0) > 5000L;
        // Trial statistics come from the original run before stripping, so they still see full
        // trade data.
        var statistics = ResultsRunSummary.AllTrials(original.Outcome).Select(t => ResultsRunSummary.ForTrial(original, t)).ToArray();
        // Keyed by reference, so a worker outcome reached twice, such as a search's Best and its
        // entry in Trials, is stripped once and stays one shared instance.
        var workers = new Dictionary<WorkerOutcome, WorkerOutcome>(ReferenceEqualityComparer.Instance);
        WorkerOutcome? Slim(WorkerOutcome? w)
        {
            // When fills stay at or under the limit, every outcome is returned unchanged and the
            // display keeps its trades.
            if (w == null || !defer) return w;
            if (workers.TryGetValue(w, out var hit)) return hit;
            var r = w.Response;
            return workers[w] = w with { Response = r == null ? null : r with { Result = r.Result == null ? null : r.Result with { TradeHistory = null, PositionExcursions = null } } };
        }
        TrialRecord? Trial(TrialRecord? t) => t == null ? null : t with { Outcome = Slim(t.Outcome)! };
        SearchResult? Search(SearchResult? s) => s == null ? null : s with { Trials = s.Trials.Select(Trial).Select(x => x!).ToArray(), Best = Trial(s.Best) };
        var o = original.Outcome with { Backtest = Slim(original.Outcome.Backtest), Search = Search(original.Outcome.Search) };
        o = o with { Research = original.Outcome.Research is { } r ? r with { Folds = r.Folds.Select(f => f with { Training = Search(f.Training), Validation = f.Validation.Select(Trial).Select(x => x!).ToArray(), Selected = Trial(f.Selected), OutOfSample = Trial(f.OutOfSample) }).ToArray() } : null };
        // The summary and parameter rows are also built from the original run; only the Run stored
        // in the display is the stripped copy.
        return new(original with { Outcome = o }, ResultsRunSummary.FromVerified(original), statistics, ResultParameters.FromVerified(original), defer);
    }
}

/// <summary>DPAPI-bound, byte-capped, atomically replaced result display cache.</summary>
internal sealed class ResultDisplayCache(string workspace, Func<string, VerifiedRun> read, Func<RunReceipt, long> verify)
{
    /// <summary>
    /// Caps decompressed JSON per file on load and per serialization on save, and also caps the
    /// total size held in memory.
    /// </summary>
    const int MaximumJsonBytes = 128 * 1024 * 1024;
    /// <summary>
    /// Save skips writing any file whose compressed size is above this, which keeps it under Load's
    /// 8 MiB file limit.
    /// </summary>
    const int MaximumDiskBytes = 7 * 1024 * 1024;
    readonly string root = Path.Combine(Path.GetFullPath(workspace), "result-display-cache-v1");
    /// <summary>
    /// Most recently used entries are first; each carries its JSON size, which Remember charges
    /// against MaximumJsonBytes.
    /// </summary>
    readonly LinkedList<(ResultDisplay Display, int Bytes)> memory = new();
    readonly Dictionary<string, SummaryEntry> summaries = new(StringComparer.Ordinal);
    /// <summary>
    /// Decompressed size of the last successful Load, which Read picks up right after loading a
    /// .view file.
    /// </summary>
    int lastLoadedBytes;

    public long Hits { get; private set; }
    /// <summary>
    /// Reset to null at the start of each Read, so it stays null if that Read throws.
    /// </summary>
    public ResultDisplay? Current { get; private set; }

    public ResultsRunSummary Summary(string id)
    {
        CheckId(id);
        var entry = summaries.GetValueOrDefault(id) ?? Load<SummaryEntry>(id, ".summary");
        // A missing, unreadable or mismatched entry falls through to a full rebuild. If verify
        // throws IOException or InvalidDataException, the cached summary is also dropped.
        if (entry?.Receipt.RunId == id)
        {
            try { verify(entry.Receipt); summaries[id] = entry; return entry.Summary; }
            catch (Exception exception) when (exception is IOException or InvalidDataException) { summaries.Remove(id); }
        }
        // Rebuilding goes through Read, so a missing summary also fills the display caches.
        var display = Read(id);
        var fresh = new SummaryEntry(display.Run.Receipt, display.Summary);
        Save(id, ".summary", fresh);
        summaries[id] = fresh;
        return display.Summary;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Ownership transfers to the memory cache or is returned to the caller.")]
    public ResultDisplay Read(string id)
    {
        CheckId(id);
        Current = null;
        var hit = memory.First;
        while (hit is not null && hit.Value.Display.Run.Receipt.RunId != id) hit = hit.Next;
        if (hit is not null)
        {
            // The node is unlinked before verifying. A stale entry stays dropped, while a valid
            // one goes back to the front as most recent.
            memory.Remove(hit);
            try { verify(hit.Value.Display.Run.Receipt); memory.AddFirst(hit); Hits++; return Current = hit.Value.Display; }
            catch (Exception exception) when (exception is IOException or InvalidDataException) { }
        }
        var cached = Load<ResultDisplay>(id, ".view");
        if (cached is not null && cached.Run.Receipt.RunId == id)
        {
            // A disk hit is charged at the JSON size Load just recorded.
            try { verify(cached.Run.Receipt); Hits++; Remember(cached, lastLoadedBytes); return Current = cached; }
            catch (Exception exception) when (exception is IOException or InvalidDataException) { }
        }
        // Errors from read, Create or verify are not caught here, so they reach the caller and
        // leave Current null.
        var display = ResultDisplay.Create(read(id));
        verify(display.Run.Receipt);
        // Save returns int.MaxValue on any failure, which makes Remember skip the display. A
        // display too large for disk still returns its JSON size and is kept in memory.
        var viewBytes = Save(id, ".view", display);
        var displaySummaryEntry = new SummaryEntry(display.Run.Receipt, display.Summary);
        Save(id, ".summary", displaySummaryEntry);
        summaries[id] = displaySummaryEntry;
        Remember(display, viewBytes);
        return Current = display;
    }

    void Remember(ResultDisplay display, int size)
    {
        if (size > MaximumJsonBytes) return;
        memory.AddFirst((display, size));
        while (memory.Count > 4 || memory.Sum(e => (long)e.Bytes) > MaximumJsonBytes) memory.RemoveLast();
    }

    static void CheckId(string id)
    {
        // Ids must be exactly 32 ASCII hex digits, so they cannot put separators or dots into a
        // cache file name.
        if (id.Length != 32 || id.Any(c => !char.IsAsciiHexDigit(c))) throw new InvalidDataException("Invalid result cache identifier.");
    }

    string PathFor(string id, string extension)
    {
        // Links are refused for the root and for the file. The IOException becomes a miss in Load
        // and a failure result in Save.
        if (Directory.Exists(root) && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("Result display cache may not be a link.");
        var path = Path.Combine(root, id + extension);
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Result display cache file may not be a link.");
        return path;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Memory streams transfer to the returned cache value.")]
    T? Load<T>(string id, string extension) where T : class
    {
        try
        {
            var path = PathFor(id, extension);
            // A file over 8 MiB is treated as absent and is never read.
            if (!File.Exists(path) || new FileInfo(path).Length > 8L * 1024 * 1024) return null;
            using var stored = new MemoryStream(CurrentUserProtection.Unprotect(File.ReadAllBytes(path)));
            using var gzip = new GZipStream(stored, CompressionMode.Decompress);
            using var json = new MemoryStream();
            var buffer = new byte[64 * 1024];
            // Decompresses in 64 KiB chunks and gives up once the JSON would pass 128 MiB.
            while (gzip.Read(buffer) is var count and > 0) { if (json.Length + count > MaximumJsonBytes) return null; json.Write(buffer, 0, count); }
            lastLoadedBytes = checked((int)json.Length);
            json.Position = 0;
            return JsonSerializer.Deserialize<T>(json, Protocol.JsonOptions);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or JsonException or NotSupportedException) { return null; }
    }

    sealed record SummaryEntry(RunReceipt Receipt, ResultsRunSummary Summary);

    /// <summary>
    /// Throws IOException when serialized JSON would pass MaximumJsonBytes; Save turns that into
    /// its int.MaxValue failure result.
    /// </summary>
    sealed class BoundedBuffer : MemoryStream
    {
        public override void Write(byte[] buffer, int offset, int count)
        { if (Length + count > MaximumJsonBytes) throw new IOException("Display cache budget exceeded."); base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer)
        { if (Length + buffer.Length > MaximumJsonBytes) throw new IOException("Display cache budget exceeded."); base.Write(buffer); }
    }

    int Save<T>(string id, string extension, T value)
    {
        string? temporary = null;
        try
        {
            var destination = PathFor(id, extension);
            // PathFor runs before the directory is created, and its link checks only apply to
            // items that already exist.
            Directory.CreateDirectory(root);
            using var buffered = new BoundedBuffer();
            byte[] json;
            {
                JsonSerializer.Serialize(buffered, value, Protocol.JsonOptions);
                // GetBuffer returns the whole backing array, which can be longer than the data, so
                // it is sliced to Length.
                json = buffered.GetBuffer().AsSpan(0, checked((int)buffered.Length)).ToArray();
            }
            using var modulation = new MemoryStream();
            // leaveOpen keeps modulation usable after gzip is disposed; the disposal flushes the
            // final compressed block.
            using (var gzip = new GZipStream(modulation, CompressionLevel.Fastest, true)) gzip.Write(json);
            if (modulation.Length > MaximumDiskBytes) return json.Length;
            temporary = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllBytes(temporary, CurrentUserProtection.Protect(modulation.ToArray()));
            // The random .tmp file replaces the destination in one move. Clearing temporary
            // afterwards stops finally from deleting the moved file.
            File.Move(temporary, destination, true); temporary = null;
            var files = new DirectoryInfo(root).GetFiles().Where(f => f.Extension is ".view" or ".summary").OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
            long cached = 0;
            foreach (var file in files)
            {
                cached += file.Length;
                // Sizes are added newest first, and every file from the point where the total
                // passes 256 MiB is deleted. For example, three 100 MiB files reach 300 MiB at the
                // oldest, so only that one goes.
                if (cached > 256L * 1024 * 1024 && (file.Attributes & FileAttributes.ReparsePoint) == 0) file.Delete();
            }
            return json.Length;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or JsonException or NotSupportedException) { return int.MaxValue; }
        finally { if (temporary != null) { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException) { } } }
    }
}
