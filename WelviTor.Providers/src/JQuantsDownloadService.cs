/*
 * Fetches J-Quants provider data through paginated, key-authenticated API calls and stages every
 * raw page or archive in a private directory. It normalizes the rows into one CSV and packs pages,
 * CSV and a JSON receipt into a capture ZIP that the data catalog imports. Daily downloads run
 * under one overall timeout and a cumulative byte cap. History downloads shrink a byte budget
 * across pages; for trade ticks they follow a listing of public gzip archives, stream each to disk
 * and filter it row by row. A result with no rows returns the receipt and no dataset, and
 * verification checks a stored ZIP against its receipt.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelviTor.Data;

namespace WelviTor.Providers;

/// <summary>
/// Downloads J-Quants V2 daily bars and history (minute bars, statements, trade archives), keeps the
/// pages or archives, the normalized CSV and a receipt in one capture ZIP and imports it into the
/// workspace catalog. The key travels only in the x-api-key header of API calls; listed archive
/// URLs are public sources and get no key.
/// </summary>
public sealed class JQuantsDownloadService : IDisposable
{
    /// <summary>
    /// Adapts the protocol's error factory to the delegate shape that the shared capture helpers
    /// take.
    /// </summary>
    private static readonly Func<string, string, Exception> Fail = (code, message) => JQuantsProtocol.Error(code, message);
    private readonly string root;
    private readonly HttpClient client;
    private readonly TimeProvider time;

    public JQuantsDownloadService(string root, HttpMessageHandler? handler = null, TimeProvider? time = null)
    {
        this.root = Path.GetFullPath(root);
        // With the default handler, redirects and proxies are off, so each request goes to the
        // exact URL given. A supplied handler is not disposed with the client, so its owner keeps
        // control of it.
        client = handler is null ? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false }) : new HttpClient(handler, false);
        // The client never times out by itself. Each call instead gets a CancellationTokenSource
        // tied to the injected TimeProvider, so tests can advance time.
        client.Timeout = Timeout.InfiniteTimeSpan;
        this.time = time ?? TimeProvider.System;
    }

    public async Task<JQuantsDownloadResult> DownloadAsync(JQuantsDailyRequest request, string apiKey, CancellationToken token = default)
    {
        // Validates and copies the request first, so later changes by the caller cannot affect the
        // pages, the receipt or the import.
        request = JQuantsProtocol.Snapshot(request);
        RequireKey(apiKey);
        // One deadline covers the whole download, pages and import included, measured on the
        // injected clock.
        using var operation = new CancellationTokenSource(JQuantsProtocol.OperationTimeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, operation.Token);
        var stage = ProviderCapture.NewStage(root);
        try
        {
            var normalizer = new JQuantsNormalizer(request);
            var pages = new List<JQuantsPageReceipt>();
            string? next = null;
            long total = 0;
            // Each pass fetches one page, checks the running byte total, parses the page to get
            // the next pagination key, then stores it. A page that fails to parse is never
            // written.
            for (var number = 1; ; number++)
            {
                if (number > JQuantsProtocol.MaximumPages) throw JQuantsProtocol.Error("Limit", "Daily history exceeds 100 provider pages.");
                var uri = JQuantsProtocol.UriFor(request, next);
                var body = await GetAsync(uri, apiKey, JQuantsProtocol.MaximumPageBytes, linked.Token).ConfigureAwait(false);
                // The total counts every page so far, so many small pages still reach the
                // cumulative cap even when each one passes the per-page limit.
                if ((total += body.Length) > JQuantsProtocol.MaximumTotalBytes) throw JQuantsProtocol.Error("Limit", "Daily responses exceed 64 MiB.");
                next = normalizer.ReadPage(body, apiKey, linked.Token);
                var entry = Page(number);
                ProviderCapture.Write(stage, entry, body);
                // The receipt records the exact request URI, hash, length and row count of each
                // page. Verification later rebuilds the URI chain from these.
                pages.Add(new(number, entry, uri, JQuantsProtocol.Hash(body), body.Length, normalizer.LastPageRows));
                if (next is null) break;
            }
            var csv = normalizer.Csv(linked.Token);
            var receipt = new JQuantsDownloadReceipt(1, JQuantsProtocol.Provider, JQuantsProtocol.NormalizationVersion, JQuantsProtocol.SessionConvention,
                time.GetUtcNow().ToUniversalTime(), request, [.. pages], normalizer.SourceRows, normalizer.ImportedRows, normalizer.SkippedDates, JQuantsProtocol.Hash(csv), csv.Length);
            // With no imported rows nothing is zipped or imported. The caller gets a null dataset
            // and the receipt that accounts for the rows read and skipped.
            if (normalizer.ImportedRows == 0) return new(null, receipt);
            ProviderCapture.Write(stage, "bars.csv", csv);
            ProviderCapture.Write(stage, "receipt.json", ProviderCapture.Receipt(receipt, JQuantsProtocol.MaximumReceiptBytes, Fail));
            // Entries go in a fixed order: pages by number, then bars.csv, then receipt.json.
            var zip = ProviderCapture.Zip(stage, [.. pages.Select(page => page.EntryName), "bars.csv", "receipt.json"], linked.Token);
            return new(await new DataCatalog(root, time).ImportAsync(JQuantsProtocol.Import(zip, request), linked.Token).ConfigureAwait(false), receipt);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested && !token.IsCancellationRequested)
        {
            // Only the service's own deadline becomes a Timeout error. A cancellation requested by
            // the caller passes through as OperationCanceledException.
            throw JQuantsProtocol.Error("Timeout", "The download exceeded its five-minute limit.");
        }
        finally { ProviderCapture.Delete(stage); }
    }

    public async Task<JQuantsHistoryResult> DownloadHistoryAsync(JQuantsHistoryRequest request, string apiKey, CancellationToken token = default,
        IProgress<JQuantsHistoryProgress>? progress = null)
    {
        request = JQuantsHistoryProtocol.Snapshot(request);
        RequireKey(apiKey);
        var stage = ProviderCapture.NewStage(root);
        try
        {
            // One fetch time is taken before any request and reused in both the capture and the
            // receipt.
            var fetched = time.GetUtcNow().ToUniversalTime();
            var trades = request.Kind == JQuantsHistoryKind.TradeTicks;
            // Only trade-tick requests get a spool. Its callbacks check free disk space for
            // spooled bytes and report merge progress.
            var spool = trades ? new JQuantsTradeSpool(stage, [], bytes => JQuantsArchiveBudget.RequireSpace(stage, bytes),
                merged => progress?.Report(new("Writing selected trades", 0, null, 0, merged))) : null;
            var capture = new JQuantsHistoryCapture(request, fetched, spool);
            var files = new List<JQuantsCaptureFile>();
            var archives = new List<(string Url, long? Size)>();
            string? next = null;
            long total = 0;
            for (var number = 1; ; number++)
            {
                if (number > JQuantsHistoryProtocol.MaximumPages) throw JQuantsProtocol.Error("Limit", "History exceeds 500 provider pages.");
                var uri = JQuantsHistoryProtocol.UriFor(request, next);
                // The per-page limit is whatever remains of the JSON budget: if the budget were
                // 100 bytes and earlier pages took 70, this page may have at most 30. Unlike daily
                // downloads, there is no overall deadline here; only the caller's token and the
                // page timeouts apply.
                var body = await GetAsync(uri, apiKey, JQuantsHistoryProtocol.MaximumJsonBytes - total, token).ConfigureAwait(false);
                total += body.Length;
                // Trade-tick pages are archive listings that only collect URLs. Pages of other
                // kinds parse their rows straight into the capture.
                next = trades ? ReadListing(body, apiKey, request, archives) : capture.ReadPage(body, apiKey);
                var entry = Page(number);
                ProviderCapture.Write(stage, entry, body);
                files.Add(new(entry, uri, JQuantsProtocol.Hash(body), body.Length));
                progress?.Report(new("Downloading pages", total, null, capture.SourceRows, capture.ImportedRows));
                if (next is null) break;
            }
            long captured = 0, listed = 0;
            // Sums the listed sizes through the budget's admission step. Archives without a listed
            // size add nothing here and are measured while they stream.
            foreach (var archive in archives) if (archive.Size is { } size) listed = JQuantsArchiveBudget.AdmitFile(size, listed);
            // Checks disk space for all listed archives once, before any archive is downloaded.
            if (archives.Count > 0) JQuantsArchiveBudget.RequireSpace(stage, JQuantsArchiveBudget.InitialSpaceBytes(listed));
            for (var index = 0; index < archives.Count; index++)
            {
                // Entries are numbered from one in listing order; the third archive, for example,
                // becomes trades/0003.csv.gz.
                var entry = "trades/" + (index + 1).ToString("D4", CultureInfo.InvariantCulture) + ".csv.gz";
                // captured holds the bytes already on disk. listed still includes this archive,
                // and CaptureArchiveAsync subtracts it to budget the archives that are still to
                // come.
                var file = await CaptureArchiveAsync(archives[index].Url, archives[index].Size, captured, Path.Combine(stage, entry), entry, listed, progress, token).ConfigureAwait(false);
                files.Add(file);
                captured += file.Bytes;
                listed -= archives[index].Size ?? 0;
                // Each archive is filtered right after it lands, so trade selection sees the
                // archives in listing order.
                SelectTrades(Path.Combine(stage, entry), capture, apiKey, token);
                progress?.Report(new("Selecting trades", captured, null, capture.SourceRows, capture.ImportedRows));
            }
            var csvPath = Path.Combine(stage, "data.csv");
            // An empty data.csv is still written when no rows were kept, so the receipt always has
            // a CSV hash and length.
            if (capture.ImportedRows > 0) await capture.WriteCsvAsync(csvPath, token).ConfigureAwait(false);
            else File.WriteAllBytes(csvPath, []);
            var csvBytes = new FileInfo(csvPath).Length;
            string csvHash;
            // Hashes the CSV as a stream instead of loading it into memory.
            using (var csv = File.OpenRead(csvPath)) csvHash = Convert.ToHexStringLower(await SHA256.HashDataAsync(csv, token).ConfigureAwait(false));
            // The timing convention depends on the kind. Minute bars are keyed by their JST minute
            // start and trades by their JST execution time, both as UTC. Disclosures are keyed by
            // fetch time or by JST publication time, depending on the availability mode.
            var receipt = new JQuantsHistoryReceipt(1, JQuantsProtocol.Provider, JQuantsProtocol.NormalizationVersion, fetched, request,
                request.Kind switch
                {
                    JQuantsHistoryKind.MinuteBars => "jst-minute-start-utc-v1",
                    JQuantsHistoryKind.TradeTicks => "jst-execution-time-utc-v1",
                    _ => request.Availability == HistoryAvailabilityMode.SnapshotFetchedUtc ? "disclosure-snapshot-fetch-v1" : "disclosure-publication-jst-v1",
                },
                trades ? "ListedArchivesInRange;ProviderCoverageNotGuaranteed" : "CompleteReportedPagination;ProviderCoverageNotGuaranteed",
                [.. files], capture.SourceRows, capture.ImportedRows, capture.ExcludedRows, capture.MetricLabels, csvHash, csvBytes);
            // Returns before the space check and the receipt write, so an empty result uses no
            // further disk.
            if (capture.ImportedRows == 0) return new(null, receipt);
            // Checks for room for the ZIP, which copies every captured file plus the CSV, before
            // it is written.
            JQuantsArchiveBudget.RequireSpace(stage, JQuantsArchiveBudget.PublicationSpaceBytes(captured, csvBytes, capture.ImportedRows));
            ProviderCapture.Write(stage, "receipt.json", ProviderCapture.Receipt(receipt, JQuantsProtocol.MaximumReceiptBytes, Fail));
            progress?.Report(new("Importing", captured, null, capture.SourceRows, capture.ImportedRows));
            // Captured files keep their order (pages, then archives), followed by data.csv and
            // receipt.json.
            var zip = ProviderCapture.Zip(stage, [.. files.Select(file => file.EntryName), "data.csv", "receipt.json"], token);
            return new(await new DataCatalog(root, time).ImportAsync(JQuantsHistoryProtocol.Import(zip, request), token).ConfigureAwait(false), receipt);
        }
        finally { ProviderCapture.Delete(stage); }
    }

    /// <summary>
    /// Re-verifies the catalog dataset and its capture: daily pages must match their receipt and still
    /// normalize to bars.csv; history files and data.csv must match their receipt hashes.
    /// </summary>
    public async Task<DatasetManifest> VerifyDownloadAsync(string id, CancellationToken token = default)
    {
        var catalog = new DataCatalog(root, time);
        DatasetManifest manifest;
        // The verified lease is held only long enough to read the manifest.
        using (var lease = await catalog.AcquireVerifiedAsync(id, token).ConfigureAwait(false)) manifest = lease.Dataset.Manifest;
        if (manifest.Metadata.Vendor != JQuantsProtocol.Provider) throw JQuantsProtocol.Error("Verification", "The dataset is not a J-Quants capture.");
        // The callback runs on the exported ZIP, which ReadSourceAsync deletes afterwards.
        return await ProviderCapture.ReadSourceAsync(catalog, root, id, archive =>
        {
            var receiptBytes = ProviderCapture.Entry(archive, "receipt.json", Fail);
            // A daily capture's dataset entry is bars.csv. Any other entry is treated as a history
            // capture.
            if (manifest.ArchiveEntry == "bars.csv")
            {
                var receipt = JsonSerializer.Deserialize<JQuantsDownloadReceipt>(receiptBytes, JQuantsProtocol.JsonOptions)!;
                var normalizer = new JQuantsNormalizer(receipt.Request);
                string? next = null;
                // Pages are replayed in receipt order through a fresh normalizer. The recorded URI
                // of each page must equal the one rebuilt from the request and the previous page's
                // pagination key, so a reordered or swapped page fails.
                foreach (var page in receipt.Pages)
                {
                    var body = ProviderCapture.Entry(archive, page.EntryName, Fail);
                    if (JQuantsProtocol.Hash(body) != page.Sha256 || body.Length != page.Bytes || JQuantsProtocol.UriFor(receipt.Request, next) != page.RequestUri)
                        throw JQuantsProtocol.Error("Verification", "A stored page differs from its receipt.");
                    // ReadPage is given null in place of a key here.
                    next = normalizer.ReadPage(body, null, token);
                }
                var csv = normalizer.Csv(token);
                // The re-normalized CSV must match both the receipt hash and the stored bytes
                // exactly.
                if (JQuantsProtocol.Hash(csv) != receipt.CsvSha256 || !csv.AsSpan().SequenceEqual(ProviderCapture.Entry(archive, "bars.csv", Fail)))
                    throw JQuantsProtocol.Error("Verification", "The stored pages no longer normalize to the stored bars.csv.");
            }
            else
            {
                var receipt = JsonSerializer.Deserialize<JQuantsHistoryReceipt>(receiptBytes, JQuantsProtocol.JsonOptions)!;
                // History captures are not re-normalized. Each stored file, and data.csv, must
                // only match its recorded SHA-256 and length.
                foreach (var (name, sha, bytes) in receipt.Files.Select(file => (file.EntryName, file.Sha256, file.Bytes)).Append(("data.csv", receipt.CsvSha256, receipt.CsvBytes)))
                    if (ProviderCapture.Hash(archive, name, Fail) != (sha, bytes)) throw JQuantsProtocol.Error("Verification", "A stored file differs from its receipt: " + name + ".");
            }
            return manifest;
        }, token).ConfigureAwait(false);
    }

    public void Dispose() => client.Dispose();

    /// <summary>
    /// The key goes on this message only. The client has no default headers, so archive requests
    /// built elsewhere carry none.
    /// </summary>
    private async Task<byte[]> GetAsync(string uri, string apiKey, long maximum, CancellationToken token)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, uri);
        message.Headers.Add("x-api-key", apiKey);
        return await ProviderCapture.FetchAsync(client, message, time, JQuantsProtocol.PageTimeout, maximum, Fail, token).ConfigureAwait(false);
    }

    /// <summary>Reads one archive listing page: each entry names its trading Date, public Url and listed Size.</summary>
    private static string? ReadListing(byte[] body, string apiKey, JQuantsHistoryRequest request, List<(string Url, long? Size)> archives)
    {
        using var document = JQuantsHistoryCapture.Parse(body, apiKey);
        if (!document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            throw JQuantsProtocol.Error("Response", "The provider did not return an archive list.");
        foreach (var entry in data.EnumerateArray())
        {
            var size = JQuantsArchiveSize.ReadListed(entry);
            var day = JQuantsHistoryCapture.Day(JQuantsHistoryCapture.Text(entry, "Date", 10));
            var url = JQuantsHistoryCapture.Text(entry, "Url", 4096);
            // Every listed entry is validated, including entries dated outside the requested
            // range.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || parsed.Scheme != Uri.UriSchemeHttps || parsed.UserInfo.Length != 0)
                throw JQuantsProtocol.Error("Response", "A listed archive must have an absolute HTTPS URL without credentials.");
            // The date range is inclusive at both ends.
            if (day >= request.From && day <= request.Through) archives.Add((url, size));
        }
        // A missing or null pagination key ends the listing.
        if (!document.RootElement.TryGetProperty("pagination_key", out var key) || key.ValueKind == JsonValueKind.Null) return null;
        // A string key must be at most 4096 characters with no control characters. An empty string
        // also ends pagination, and any other JSON kind is refused.
        return key.ValueKind == JsonValueKind.String && key.GetString()!.Length <= 4096 && !key.GetString()!.Any(char.IsControl)
            ? key.GetString() is { Length: > 0 } value ? value : null
            : throw JQuantsProtocol.Error("Response", "Invalid pagination token.");
    }

    /// <summary>Streams one listed archive to disk, holding it to its listed size, Content-Length and the byte budgets.</summary>
    private async Task<JQuantsCaptureFile> CaptureArchiveAsync(string url, long? listedSize, long prior, string path, string entry, long futureListed,
        IProgress<JQuantsHistoryProgress>? progress, CancellationToken token)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, url);
        // The page time limit covers only the wait for response headers. The body loop below runs
        // under the caller's token alone.
        using var response = await ProviderCapture.SendAsync(client, message, time, JQuantsProtocol.PageTimeout, Fail, token).ConfigureAwait(false);
        var contentLength = response.Content.Headers.ContentLength;
        // expected is the reconciled declared length. When it is null, the stream is taken at
        // whatever length it turns out to have.
        var expected = JQuantsArchiveSize.Reconcile(listedSize, contentLength, prior);
        // Space is checked for this archive plus the listed sizes of later archives, with Math.Max
        // keeping that remainder from going negative. Example: with 500 bytes still listed and
        // this archive listed at 200, 300 bytes are reserved for later archives.
        JQuantsArchiveBudget.RequireSpace(path, JQuantsArchiveSize.StreamingSpaceBytes(prior, 0, expected, Math.Max(0, futureListed - (listedSize ?? 0))));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long current = 0;
        // CreateNew throws if the entry file already exists, so an archive never overwrites an
        // earlier one.
        await using (var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
        await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            var chunk = new byte[81920];
            int read;
            while ((read = await input.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
            {
                // Each chunk passes through CountBytes, with the prior total and the expected
                // size, before it is hashed or written.
                current = JQuantsArchiveSize.CountBytes(current, read, prior, expected);
                hash.AppendData(chunk, 0, read);
                await output.WriteAsync(chunk.AsMemory(0, read), token).ConfigureAwait(false);
                progress?.Report(new("Downloading archives", prior + current, null));
            }
        }
        // An early end of stream is refused only when a size was declared.
        if (expected is { } size && current != size) throw JQuantsProtocol.Error("Response", "An archive ended before its declared size.");
        return new(entry, url, Convert.ToHexStringLower(hash.GetHashAndReset()), current)
        {
            // Records the listed size, the header length and the actual byte count, and whether a
            // declared size was enforced.
            ArchiveSize = new(listedSize, contentLength, current, expected is null ? "StreamedWithoutDeclaredSize" : "DeclaredSizeMatched"),
        };
    }

    /// <summary>Reads a captured gzip CSV archive of all issues and hands each row to the capture's trade selection.</summary>
    private static void SelectTrades(string path, JQuantsHistoryCapture capture, string apiKey, CancellationToken token)
    {
        // The decoder throws on invalid UTF-8 instead of substituting characters.
        using var reader = new StreamReader(new GZipStream(File.OpenRead(path), CompressionMode.Decompress), new UTF8Encoding(false, true));
        var header = reader.ReadLine() ?? throw JQuantsProtocol.Error("Response", "A trade archive is empty.");
        var columns = new Dictionary<string, int>(StringComparer.Ordinal);
        // A byte order mark is stripped from the header so the first column name matches exactly.
        var names = JQuantsHistoryCapture.SplitCsv(header.TrimStart('\uFEFF'));
        for (var index = 0; index < names.Length; index++)
            if (!columns.TryAdd(names[index], index)) throw JQuantsProtocol.Error("Response", "A trade archive header repeats a column.");
        if (!columns.ContainsKey("Code")) throw JQuantsProtocol.Error("Response", "A trade archive header has no Code column.");
        // Counts the decompressed bytes of each line plus one for its line break. Because ReadLine
        // drops a CRLF pair, such a line counts one byte fewer than it takes in the file.
        long expanded = JQuantsArchiveBudget.CountExpandedBytes(0, Encoding.UTF8.GetByteCount(header) + 1);
        while (reader.ReadLine() is { } line)
        {
            expanded = JQuantsArchiveBudget.CountExpandedBytes(expanded, Encoding.UTF8.GetByteCount(line) + 1);
            // Blank lines still count toward the expanded budget but are not passed to selection.
            if (line.Length != 0) capture.ReadTrade(line, columns, apiKey, token);
        }
    }

    private static string Page(int number) => "pages/" + number.ToString("D4", CultureInfo.InvariantCulture) + ".json";

    private static void RequireKey(string apiKey)
    {
        // Refuses null, empty, whitespace-only and control-character keys before any request is
        // made.
        if (string.IsNullOrWhiteSpace(apiKey) || apiKey.Any(char.IsControl)) throw JQuantsProtocol.Error("InvalidRequest", "Set your own J-Quants API key.");
    }
}
