/*
 * Downloads FMP or news history, stores it as a verifiable capture, and checks such a capture
 * again later. Both download methods snapshot their request and pass it to DownloadAsync.
 * DownloadAsync fetches the pages one by one, writes each to a staging directory, feeds it to
 * HistoryNormalizer and records its hash in a receipt. It then writes data.csv and receipt.json,
 * zips them and imports the ZIP into the DataCatalog. VerifyDownloadAsync reads the receipt from
 * the stored ZIP, rebuilds each page's request, checks each page against the receipt and checks
 * that the pages normalize to the same bytes. The staging directory is deleted on every path.
 */
using System.Text;
using System.Text.Json;
using WelviTor.Data;

namespace WelviTor.Providers;

/// <summary>
/// Downloads FMP and NewsAPI.ai history page by page, keeps the pages, the normalized data.csv and a
/// receipt in one capture ZIP, and imports that ZIP into the workspace catalog. The key is sent only
/// in a header (FMP) or the POST body (news) and never stored.
/// </summary>
public sealed class HistoryDownloadService : IDisposable
{
    /// <summary>
    /// Passed into ProviderCapture so its failures come out as history protocol errors.
    /// </summary>
    private static readonly Func<string, string, Exception> Fail = (code, message) => HistoryProtocol.Error(code, message);
    private readonly string root;
    private readonly HttpClient client;
    private readonly TimeProvider time;

    public HistoryDownloadService(string root, HttpMessageHandler? handler = null, TimeProvider? time = null)
    {
        this.root = Path.GetFullPath(root);
        // An injected handler stays owned by its caller; the default follows no redirects and no proxy.
        client = handler is null ? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false }) : new HttpClient(handler, false);
        // There is no client-wide timeout; each page gets PageTimeout and the whole run
        // OperationTimeout.
        client.Timeout = Timeout.InfiniteTimeSpan;
        this.time = time ?? TimeProvider.System;
    }

    public Task<HistoryDownloadResult> DownloadFmpAsync(FmpHistoryRequest request, string apiKey, CancellationToken token = default)
    {
        // The snapshot keeps later changes by the caller out of the download.
        var snapshot = HistoryProtocol.Snapshot(request);
        return DownloadAsync(snapshot, null, apiKey, token);
    }

    public Task<HistoryDownloadResult> DownloadNewsAsync(NewsHistoryRequest request, string apiKey, CancellationToken token = default)
    {
        var snapshot = HistoryProtocol.Snapshot(request);
        return DownloadAsync(null, snapshot, apiKey, token);
    }

    /// <summary>Re-verifies the catalog dataset, the stored pages against the receipt, and that the pages still normalize to data.csv.</summary>
    public async Task<HistoryDownloadResult> VerifyDownloadAsync(string id, CancellationToken token = default)
    {
        var catalog = new DataCatalog(root, time);
        DatasetManifest manifest;
        // The lease is held only while the manifest is read.
        using (var lease = await catalog.AcquireVerifiedAsync(id, token).ConfigureAwait(false)) manifest = lease.Dataset.Manifest;
        if (manifest.Metadata.Vendor is not ("FMPStable" or "NewsAPIai") || manifest.ArchiveEntry != "data.csv")
            throw HistoryProtocol.Error("Verification", "The dataset is not an FMP or news history capture.");
        var receipt = await ProviderCapture.ReadSourceAsync(catalog, root, id, archive =>
        {
            var receipt = JsonSerializer.Deserialize<HistoryDownloadReceipt>(ProviderCapture.Entry(archive, "receipt.json", Fail), HistoryProtocol.JsonOptions)
                ?? throw HistoryProtocol.Error("Verification", "The capture receipt is empty.");
            var normalizer = new HistoryNormalizer(receipt.FmpRequest, receipt.NewsRequest);
            // FMP queries are rebuilt from the stored request; a news query is rebuilt for each
            // page number.
            var fmpQueries = receipt.FmpRequest is null ? null : HistoryProtocol.FmpRequests(receipt.FmpRequest);
            foreach (var page in receipt.Pages)
            {
                var body = ProviderCapture.Entry(archive, page.EntryName, Fail);
                var query = fmpQueries is null ? HistoryProtocol.NewsRequest(receipt.NewsRequest, page.Number) : fmpQueries[page.Number - 1];
                // Each page must match the receipt's hash, byte count, URI and request JSON; a
                // request without JSON was stored as "", so null matches it.
                if (HistoryProtocol.Hash(body) != page.Sha256 || body.Length != page.Bytes || query.Uri != page.RequestUri || (query.Json ?? "") != page.RequestJson)
                    throw HistoryProtocol.Error("Verification", "A stored page differs from its receipt.");
                normalizer.ReadPage(body, null!, query, page.Number, token);
            }
            // Using the stored FetchedUtc lets the regenerated CSV come out byte for byte like the
            // original.
            var csv = normalizer.Csv(receipt.FetchedUtc, token);
            if (HistoryProtocol.Hash(csv) != receipt.CsvSha256 || !csv.AsSpan().SequenceEqual(ProviderCapture.Entry(archive, "data.csv", Fail)))
                throw HistoryProtocol.Error("Verification", "The stored pages no longer normalize to the stored data.csv.");
            return receipt;
        }, token).ConfigureAwait(false);
        return new(manifest, receipt);
    }

    private async Task<HistoryDownloadResult> DownloadAsync(FmpHistoryRequest? fmp, NewsHistoryRequest? news, string apiKey, CancellationToken token)
    {
        // A blank key or one with control characters is refused before any request.
        if (string.IsNullOrWhiteSpace(apiKey) || apiKey.Any(char.IsControl)) throw HistoryProtocol.Error("InvalidRequest", "An API key is required.");
        using var operation = new CancellationTokenSource(HistoryProtocol.OperationTimeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, operation.Token);
        var stage = ProviderCapture.NewStage(root);
        try
        {
            // The two public callers pass exactly one non-null request, so one of these arguments
            // is always null.
            var normalizer = new HistoryNormalizer(fmp!, news!);
            var pages = new List<HistoryPageReceipt>();
            var queries = fmp is null ? null : HistoryProtocol.FmpRequests(fmp);
            long total = 0;
            // The bound is evaluated on every pass, so for news a NewsPages value that changes
            // after ReadPage takes effect on the next check.
            for (var number = 1; number <= (queries?.Count ?? normalizer.NewsPages); number++)
            {
                // Exceeding MaximumPages stops the download before any further request is sent.
                if (number > HistoryProtocol.MaximumPages) throw HistoryProtocol.Error("Limit", "History exceeds 100 provider pages.");
                var query = queries is null ? HistoryProtocol.NewsRequest(news!, number) : queries[number - 1];
                // The URI and JSON are checked for the key before it is added, so the stored
                // request never contains it.
                HistoryJson.CheckSecret(query.Uri + query.Json, apiKey);
                using var message = new HttpRequestMessage(new HttpMethod(query.Method), query.Uri);
                // A query without JSON (FMP) carries the key as a header; a news query carries it
                // in the POST body only.
                if (query.Json is null) message.Headers.Add("apikey", apiKey);
                else message.Content = new StringContent(WithKey(query.Json, apiKey), Encoding.UTF8, "application/json");
                var body = await ProviderCapture.FetchAsync(client, message, time, HistoryProtocol.PageTimeout, HistoryProtocol.MaximumPageBytes, Fail, linked.Token).ConfigureAwait(false);
                // The running total includes this page; once it passes the limit the download
                // stops.
                if ((total += body.Length) > HistoryProtocol.MaximumTotalBytes) throw HistoryProtocol.Error("Limit", "History responses exceed 64 MiB.");
                normalizer.ReadPage(body, apiKey, query, number, linked.Token);
                // Page 7 is stored as "pages/0007.json".
                var entry = "pages/" + number.ToString("D4", System.Globalization.CultureInfo.InvariantCulture) + ".json";
                ProviderCapture.Write(stage, entry, body);
                pages.Add(new(number, entry, query.Method, query.Uri, query.Json ?? "", HistoryProtocol.Hash(body), body.Length, normalizer.LastPageRows));
            }
            // This one timestamp is written into the CSV and the receipt, which lets verification
            // regenerate the same CSV.
            var fetched = time.GetUtcNow().ToUniversalTime();
            var csv = normalizer.Csv(fetched, linked.Token);
            var receipt = new HistoryDownloadReceipt(1, HistoryProtocol.Provider(fmp), HistoryProtocol.NormalizationVersion, HistoryProtocol.Convention(fmp), fetched,
                fmp!, news!, [.. pages], normalizer.SourceRows, normalizer.ImportedRows, normalizer.ExcludedRows, HistoryProtocol.Coverage(fmp), HistoryProtocol.Hash(csv), csv.Length);
            // With no imported rows nothing is written or imported; the receipt is still returned
            // with a null dataset.
            if (normalizer.ImportedRows == 0) return new(null, receipt);
            ProviderCapture.Write(stage, "data.csv", csv);
            ProviderCapture.Write(stage, "receipt.json", ProviderCapture.Receipt(receipt, HistoryProtocol.MaximumReceiptBytes, Fail));
            var zip = ProviderCapture.Zip(stage, [.. pages.Select(page => page.EntryName), "data.csv", "receipt.json"], linked.Token);
            var dataset = await new DataCatalog(root, time).ImportAsync(HistoryProtocol.Import(zip, fmp, news), linked.Token).ConfigureAwait(false);
            return new(dataset, receipt);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested && !token.IsCancellationRequested)
        {
            throw HistoryProtocol.Error("Timeout", "The download exceeded its five-minute limit.");
        }
        finally { ProviderCapture.Delete(stage); }
    }

    /// <summary>Adds the key to the POST body that is sent; the stored request JSON stays without it.</summary>
    private static string WithKey(string json, string apiKey)
    {
        var body = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;
        // An existing apiKey property in the JSON is overwritten.
        body["apiKey"] = JsonSerializer.SerializeToElement(apiKey);
        return JsonSerializer.Serialize(body);
    }

    public void Dispose() => client.Dispose();
}
