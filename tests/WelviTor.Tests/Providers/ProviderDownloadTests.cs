/*
 * Runs the FMP, news and J-Quants download services against providers that read JSON and gzip
 * files from a per-test data folder and check the API key they are given. Each test writes its
 * provider data with Data, downloads into a workspace under the same temp root, then checks page
 * counts, row counts, verification and the stored source. A recurring rule is that the key never
 * reaches results, stored files or the dataset catalog. Refused requests must leave no dataset
 * behind. The temp root is removed on Dispose.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using WelviTor.Data;
using WelviTor.Providers;
using WelviTor.ProvidersServer;

namespace WelviTor.Tests.Providers;

public sealed class ProviderDownloadTests : IDisposable
{
    /// <summary>
    /// The tests search serialized results and archive entries for this exact string, so it must be
    /// distinctive.
    /// </summary>
    private const string Key = "key-7f3a-secret";
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temp root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("welvitor-providers-").FullName;
    private string Workspace => Path.Combine(root, "ws");
    private string DataFolder => Path.Combine(root, "data");

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Byte arrays are written as-is (the gzip archive); anything else is serialized to JSON.
    /// </summary>
    private void Data(string file, object rows)
    {
        var path = Path.Combine(DataFolder, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (rows is byte[] bytes) File.WriteAllBytes(path, bytes); else File.WriteAllText(path, JsonSerializer.Serialize(rows));
    }

    /// <summary>
    /// Passing a different key builds a provider that expects another key than the one the download
    /// sends.
    /// </summary>
    private HistoryDownloadService History(string key = Key) => new(Workspace, new ProviderStandIn(DataFolder, key));
    /// <summary>
    /// Page size 2 makes three rows span two pages.
    /// </summary>
    private JQuantsDownloadService JQuants() => new(Workspace, new ProviderStandIn(DataFolder, Key, pageSize: 2));

    /// <summary>
    /// High, low and close sit at open +2, -1 and +1, and the adjusted fields equal the raw ones.
    /// </summary>
    private static object Bar(string symbol, string date, decimal open) => new { symbol, date, open, high = open + 2, low = open - 1, close = open + 1, adjOpen = open, adjHigh = open + 2, adjLow = open - 1, adjClose = open + 1, volume = 1000 };

    [Fact]
    public async Task FmpPricesOverTwoDateChunksAndAStatementLandAndVerify()
    {
        // For AAPL between 2023-01-03 and 2024-03-01 only the 2023-03-01 and 2024-02-01 bars
        // qualify; MSFT is another symbol and 2024-06-03 is past the end, giving two rows.
        Data("fmp/historical-price-eod_full.json", new[] { Bar("AAPL", "2023-03-01", 150), Bar("AAPL", "2024-02-01", 180), Bar("MSFT", "2024-02-01", 400), Bar("AAPL", "2024-06-03", 190) });
        Data("fmp/income-statement.json", new[] { new { symbol = "AAPL", date = "2023-09-30", period = "Q4", reportedCurrency = "USD", filingDate = "2023-11-03", acceptedDate = "2023-11-02 18:08:27", revenue = 89498000000m, netIncome = 22956000000m } });
        using var service = History();

        // The lowercase symbol still matches AAPL rows, as the two-row result shows.
        var prices = await service.DownloadFmpAsync(new("aapl", new(2023, 1, 3), new(2024, 3, 1), FmpHistoryKind.DailyPrices, ConfirmLicensedUse: true, AcceptResearchConventions: true), Key);
        var statement = await service.DownloadFmpAsync(new("AAPL", new(2023, 1, 1), new(2023, 12, 31), FmpHistoryKind.IncomeStatement, PriceBasis.Raw, ConfirmLicensedUse: true, AcceptResearchConventions: true), Key);

        Assert.Equal(2, prices.Receipt.Pages.Length);
        Assert.Equal(2, prices.Dataset!.Events.Rows);
        Assert.Equal(1, statement.Dataset!.Events.Rows);
        Assert.DoesNotContain(Key, JsonSerializer.Serialize(prices) + JsonSerializer.Serialize(statement));
        // Verifying recomputes the stored dataset and must give the same CSV hash as the download
        // receipt.
        Assert.Equal(prices.Receipt.CsvSha256, (await service.VerifyDownloadAsync(prices.Dataset.DatasetId)).Receipt.CsvSha256);
        var stored = Path.Combine(root, "source.zip");
        await new DataCatalog(Workspace).ExportSourceAsync(prices.Dataset.DatasetId, stored);
        using var zip = ZipFile.OpenRead(stored);
        // The exported source keeps both raw pages, then the CSV, then the receipt, in that order.
        Assert.Equal(["pages/0001.json", "pages/0002.json", "data.csv", "receipt.json"], zip.Entries.Select(entry => entry.FullName));
        Assert.All(zip.Entries, entry => Assert.DoesNotContain(Key, new StreamReader(entry.Open()).ReadToEnd()));
    }

    [Fact]
    public async Task NewsPagesLandAndAnEchoedKeyIsRefused()
    {
        // 101 articles one minute apart all fall on 2024-01-02, inside the requested range, and
        // fill two pages.
        var articles = Enumerable.Range(0, 101).Select(i => new Dictionary<string, object>
        {
            ["uri"] = "a" + i, ["title"] = "Apple story " + i, ["url"] = "https://news.example/" + i, ["lang"] = "eng", ["sentiment"] = 0.25m,
            ["dateTimePub"] = new DateTime(2024, 1, 2, 9, 0, 0).AddMinutes(i).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
        }).ToList();
        Data("news/articles.json", articles);
        using var service = History();
        var request = new NewsHistoryRequest("AAPL", "apple", new(2024, 1, 2), new(2024, 1, 3), ConfirmLicensedUse: true, AcceptResearchConventions: true);

        var result = await service.DownloadNewsAsync(request, Key);

        Assert.Equal(2, result.Receipt.Pages.Length);
        Assert.Equal(101, result.Dataset!.Events.Rows);
        // Placing the key inside a title imitates a provider echoing the key back in its data.
        articles[5]["title"] = "Apple leak " + Key;
        Data("news/articles.json", articles);
        Assert.Equal("SecretEcho", (await Assert.ThrowsAsync<HistoryDownloadException>(() => service.DownloadNewsAsync(request, Key))).Code);
        // Only the first download is in the catalog, so the refused one stored nothing.
        Assert.Single(new DataCatalog(Workspace).List());
    }

    [Fact]
    public async Task JQuantsDailyBarsLandOverPagesAndVerify()
    {
        // The provider codes are five digits (72030) while the request uses 7203; all three rows
        // land, across two pages of two.
        Data("jquants/equities_bars_daily.json", new[] { "2024-01-04", "2024-01-05", "2024-01-09" }.Select(date => new { Date = date, Code = "72030", O = 2500, H = 2550, L = 2490, C = 2530, Vo = 1000, Va = 2520000 }));
        using var service = JQuants();

        var result = await service.DownloadAsync(new("7203", new(2024, 1, 1), new(2024, 1, 31), PriceBasis.Raw, true, true), Key);

        Assert.Equal(2, result.Receipt.Pages.Length);
        Assert.Equal(3, result.Dataset!.Events.Rows);
        Assert.Equal(result.Dataset.DatasetId, (await service.VerifyDownloadAsync(result.Dataset.DatasetId)).DatasetId);
    }

    [Fact]
    public async Task JQuantsMinuteStatementAndTradeHistoryLand()
    {
        Data("jquants/equities_bars_minute.json", new[] { "09:00", "09:01", "09:02" }.Select(time => new { Date = "2024-01-04", Time = time, Code = "72030", O = 2500, H = 2502, L = 2499, C = 2501, Vo = 300 }));
        // FS holds two fields, but only NetSales comes out as a metric label.
        Data("jquants/fins_details.json", new[] { new { Code = "72030", DiscDate = "2024-01-05", DiscTime = "15:00", DiscNo = "20240105001", DocType = "FYFinancialStatements", FS = new Dictionary<string, string> { ["NetSales"] = "45000000", ["Profit, DEI"] = "1" } } });
        // Of three trades, the 99840 row is another code, so two rows land and one is counted as
        // excluded.
        var trades = "Code,Date,Time,TransactionId,Price,TradingVolume,SessionDistinction\n72030,2024-01-04,09:00:00.100000,0001,2500,100,01\n99840,2024-01-04,09:00:00.200000,0002,8000,10,01\n72030,2024-01-04,09:00:01.000000,0003,2501.5,200,01\n";
        using (var gz = new MemoryStream())
        {
            // The GZipStream is disposed before ToArray so its compressed data is flushed; ToArray
            // still works on the closed MemoryStream.
            using (var zip = new GZipStream(gz, CompressionLevel.Fastest)) zip.Write(Encoding.UTF8.GetBytes(trades));
            Data("jquants/files/2024-01-04-trades.csv.gz", gz.ToArray());
        }
        using var service = JQuants();
        // All three kinds use the same one-week window that covers the 2024-01-04 data.
        JQuantsHistoryRequest Request(JQuantsHistoryKind kind) => new("7203", new(2024, 1, 4), new(2024, 1, 10), kind, true, true);

        var minutes = await service.DownloadHistoryAsync(Request(JQuantsHistoryKind.MinuteBars), Key);
        var statements = await service.DownloadHistoryAsync(Request(JQuantsHistoryKind.FinancialStatements), Key);
        var ticks = await service.DownloadHistoryAsync(Request(JQuantsHistoryKind.TradeTicks), Key);

        Assert.Equal(3, minutes.Dataset!.Events.Rows);
        Assert.Equal((1L, "NetSales"), (statements.Dataset!.Events.Rows, statements.Receipt.MetricLabels.Values.Single()));
        Assert.Equal((2, 1L), (ticks.Dataset!.Events.Rows, ticks.Receipt.ExcludedRows));
        // The last file record shows its archive size was checked against a declared size.
        Assert.Equal("DeclaredSizeMatched", ticks.Receipt.Files[^1].ArchiveSize!.Verification);
        Assert.Equal(ticks.Dataset.DatasetId, (await service.VerifyDownloadAsync(ticks.Dataset.DatasetId)).DatasetId);
    }

    [Fact]
    public async Task RequestChecksAndProviderRefusalsStopBeforeImport()
    {
        using var service = History();
        var daily = new FmpHistoryRequest("AAPL", new(2024, 1, 2), new(2024, 1, 5), FmpHistoryKind.DailyPrices, ConfirmLicensedUse: true, AcceptResearchConventions: true);
        // Without licensed-use confirmation the request is refused before any download.
        Assert.Equal("InvalidRequest", (await Assert.ThrowsAsync<HistoryDownloadException>(() => service.DownloadFmpAsync(daily with { ConfirmLicensedUse = false }, Key))).Code);
        // CashFlow is refused as an invalid request for this service.
        Assert.Equal("InvalidRequest", (await Assert.ThrowsAsync<HistoryDownloadException>(() => service.DownloadFmpAsync(daily with { Kind = FmpHistoryKind.CashFlow }, Key))).Code);
        using var wrongKey = History("another-key");
        // The provider expects another key, so the call fails as an HTTP error.
        Assert.Equal("Http", (await Assert.ThrowsAsync<HistoryDownloadException>(() => wrongKey.DownloadFmpAsync(daily, Key))).Code);
        using var jquants = JQuants();
        // A trade-tick range of about six weeks hits the service's limit.
        var trades = new JQuantsHistoryRequest("7203", new(2024, 1, 1), new(2024, 2, 15), JQuantsHistoryKind.TradeTicks, true, true);
        Assert.Equal("Limit", (await Assert.ThrowsAsync<JQuantsDownloadException>(() => jquants.DownloadHistoryAsync(trades, Key))).Code);
        // Either the datasets folder was never made or it is empty after every refusal.
        Assert.False(Directory.Exists(Path.Combine(Workspace, "datasets")) && Directory.EnumerateFileSystemEntries(Path.Combine(Workspace, "datasets")).Any());
    }
}
