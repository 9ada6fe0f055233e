/*
 * Turns raw provider history pages (daily prices, financial statements or news search results)
 * into validated rows, then writes them out as a fully quoted CSV. The caller passes each response
 * body to ReadPage one page at a time. A null fmpRequest selects the news path; otherwise the FMP
 * kind picks the price or financial reader. Each row is checked against the request, and its
 * identity goes into one set shared by all pages. Csv then sorts the collected rows and checks
 * them against the capture time. Any inconsistency throws a protocol error instead of keeping
 * partial data.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using WelviTor.Data;
using WelviTor.Engine;

namespace WelviTor.Providers;

internal sealed class HistoryNormalizer(FmpHistoryRequest fmp, NewsHistoryRequest news)
{
    /// <summary>
    /// Only the null state of fmpRequest chooses between the FMP and news paths in ReadPage and
    /// Csv; on the news path newsRequest is dereferenced with the null-forgiving operator.
    /// </summary>
    private FmpHistoryRequest? fmpRequest = fmp;
    private NewsHistoryRequest? newsRequest = news;
    private readonly List<PriceRow> prices = [];
    private readonly List<InfoRow> information = [];
    /// <summary>
    /// Identity keys such as "price:&lt;date&gt;",
    /// "fmp:&lt;kind&gt;:&lt;symbol&gt;:&lt;date&gt;:&lt;period&gt;" and "newsapi:&lt;uri&gt;" live
    /// here for the life of the instance, so a repeat on a later page is rejected too.
    /// </summary>
    private readonly HashSet<string> identities = new(StringComparer.Ordinal);
    /// <summary>
    /// These lists give the only metric names copied into financial rows, one list per statement
    /// kind; names that are missing or null in a row are skipped.
    /// </summary>
    private static readonly string[] IncomeMetrics = ["revenue", "grossProfit", "operatingIncome", "netIncome", "eps", "epsDiluted", "ebitda", "weightedAverageShsOut", "weightedAverageShsOutDil", "operatingExpenses", "incomeBeforeTax", "incomeTaxExpense"];
    private static readonly string[] BalanceMetrics = ["totalAssets", "totalLiabilities", "totalStockholdersEquity", "cashAndCashEquivalents", "totalDebt", "netDebt", "totalCurrentAssets", "totalCurrentLiabilities", "inventory", "netReceivables"];
    private static readonly string[] CashMetrics = ["netIncome", "operatingCashFlow", "capitalExpenditure", "freeCashFlow", "netCashProvidedByOperatingActivities", "netCashProvidedByInvestingActivities", "netCashProvidedByFinancingActivities", "cashAtEndOfPeriod", "netChangeInCash"];
    /// <summary>
    /// Holds the total from the first news page; every later page must report the same total.
    /// </summary>
    private int? newsTotal;

    internal int SourceRows { get; private set; }
    internal int ExcludedRows { get; private set; }
    internal int ImportedRows => prices.Count + information.Count;
    internal int LastPageRows { get; private set; }
    /// <summary>
    /// Every news page overwrites this with its computed page count, which is at least 1; FMP pages
    /// leave it at 1.
    /// </summary>
    internal int NewsPages { get; private set; } = 1;

    /// <summary>
    /// Parses one page, checks its shape and pagination, adds its row count to the totals and hands
    /// each row to a reader. Pages must arrive in order, with page starting at 1, because the news
    /// checks compare the echoed page number with it.
    /// </summary>
    internal void ReadPage(byte[] body, string secret, HistoryHttpRequest query, int page, CancellationToken token)
    {
        try
        {
            using var document = HistoryJson.Parse(body, secret, token);
            var root = document.RootElement;
            JsonElement rows;
            if (fmpRequest is not null)
            {
                if (root.ValueKind != JsonValueKind.Array) throw HistoryProtocol.Error("Response", "FMP history must be a JSON array.");
                rows = root;
                // A financial response with as many rows as the provider limit may have been cut
                // off, so it is rejected rather than kept.
                if (fmpRequest.Kind != FmpHistoryKind.DailyPrices && rows.GetArrayLength() >= HistoryProtocol.FinancialLimit) throw HistoryProtocol.Error("Limit", "Financial history reached the provider limit; no possibly truncated dataset was published.");
            }
            else
            {
                var articles = HistoryJson.Required(root, "articles");
                rows = HistoryJson.Required(articles, "results");
                if (rows.ValueKind != JsonValueKind.Array) throw HistoryProtocol.Error("Response", "News results must be an array.");
                int total = HistoryJson.Integer(articles, "totalResults"), actualPage = HistoryJson.Integer(articles, "page"), count = HistoryJson.Integer(articles, "count"), pages = HistoryJson.Integer(articles, "pages");
                if (total is < 0 or > HistoryProtocol.MaximumNewsRows) throw HistoryProtocol.Error("Limit", "News search exceeds 10,000 articles; narrow the query.");
                // Worked example with a page size of 100 and total 250: expectedPages is 3, page 2
                // expects 100 rows and page 3 expects 250 - 200 = 50. The Math.Max keeps expected
                // at 0 for pages past the end.
                int expectedPages = (total + HistoryProtocol.NewsPageSize - 1) / HistoryProtocol.NewsPageSize, expected = Math.Min(HistoryProtocol.NewsPageSize, Math.Max(0, total - ((page - 1) * HistoryProtocol.NewsPageSize)));
                // The page number must match, and the page count must equal the computed one,
                // except that an empty search may report 1 page. The page must not lie past the
                // last page, and the row count must equal the expected count. The declared count
                // may be either the page size or the expected count. The total must not change
                // between pages.
                if (actualPage != page || pages != expectedPages && !(total == 0 && pages == 1) || page > Math.Max(1, expectedPages) || rows.GetArrayLength() != expected || count != HistoryProtocol.NewsPageSize && count != expected || newsTotal is not null and { } discovered && discovered != total) throw HistoryProtocol.Error("Response", "News pagination changed, is incomplete or has inconsistent page metadata.");
                newsTotal = total;
                NewsPages = Math.Max(1, expectedPages);
            }
            LastPageRows = rows.GetArrayLength();
            // Checked arithmetic turns overflow into an OverflowException, which the catch below
            // reports as malformed input.
            SourceRows = checked(SourceRows + LastPageRows);
            // The cumulative limit is enforced before any row of this page is parsed.
            if (SourceRows > HistoryProtocol.MaximumRows) throw HistoryProtocol.Error("Limit", "History exceeds 20,000 source rows.");
            foreach (var row in rows.EnumerateArray())
            {
                token.ThrowIfCancellationRequested();
                if (row.ValueKind != JsonValueKind.Object) throw HistoryProtocol.Error("Response", "Every history row must be an object.");
                if (fmpRequest is null) ReadNews(row);
                else if (fmpRequest.Kind == FmpHistoryKind.DailyPrices) ReadPrice(row, query);
                else ReadFinancial(row);
            }
        }
        catch (Exception error) when (error is JsonException or DecoderFallbackException or FormatException or OverflowException or InvalidOperationException or ArgumentException)
        {
            // Parsing, decoding and conversion failures of the listed types all come out as this
            // single response error.
            throw HistoryProtocol.Error("Response", "History contains malformed JSON, timestamps or exact decimal values.");
        }
    }

    /// <summary>
    /// Renders the collected rows once all pages are read; fetchedUtc is the observed capture time
    /// against which completeness is judged.
    /// </summary>
    internal byte[] Csv(DateTimeOffset fetchedUtc, CancellationToken token)
    {
        if (fetchedUtc.Offset != TimeSpan.Zero) throw HistoryProtocol.Error("Response", "Capture time must be UTC.");
        var dailyPrices = fmpRequest?.Kind == FmpHistoryKind.DailyPrices;
        var builder = new StringBuilder(dailyPrices ? "timestamp,closeTimestamp,open,high,low,close,volume\n" : "time,provider,eventId,category,headline,sourceUrl,publishedUtc,snapshotFetchedUtc,timingBasis,metricsJson\n");
        if (dailyPrices)
        {
            foreach (var row in prices.OrderBy(row => row.Date))
            {
                token.ThrowIfCancellationRequested();
                // Each daily row becomes a bar from 09:30 to 16:00 New York time on its date. A
                // bar whose close falls after the fetch time is treated as incomplete and fails
                // the whole output.
                var open = HistoryProtocol.NewYork(row.Date, new TimeOnly(9, 30));
                var close = HistoryProtocol.NewYork(row.Date, new TimeOnly(16, 0));
                if (close > fetchedUtc) throw HistoryProtocol.Error("Response", "A daily row is not yet complete under the declared research convention.");
                Add(builder, HistoryProtocol.Timestamp(open), HistoryProtocol.Timestamp(close), HistoryProtocol.Number(row.Open), HistoryProtocol.Number(row.High), HistoryProtocol.Number(row.Low), HistoryProtocol.Number(row.Close), HistoryProtocol.Number(row.Volume));
            }
        }
        else
        {
            var availability = fmpRequest?.Availability ?? newsRequest!.Availability;
            // In snapshot mode every row has the same availability time, so order falls back to
            // the ordinal EventId; in publication mode rows sort by publish time, then EventId.
            foreach (var row in information.OrderBy(row => availability == HistoryAvailabilityMode.SnapshotFetchedUtc ? fetchedUtc : row.PublishedUtc).ThenBy(row => row.EventId, StringComparer.Ordinal))
            {
                token.ThrowIfCancellationRequested();
                // This check applies in both modes, so no row may claim a publication after the
                // capture.
                if (row.PublishedUtc > fetchedUtc) throw HistoryProtocol.Error("Response", "A publication timestamp is after this capture's observed fetch time.");
                var available = availability == HistoryAvailabilityMode.SnapshotFetchedUtc ? fetchedUtc : row.PublishedUtc;
                var timing = availability == HistoryAvailabilityMode.SnapshotFetchedUtc ? InformationTimingBasis.SnapshotFetched : InformationTimingBasis.PublicationApproximation;
                Add(builder, HistoryProtocol.Timestamp(available), HistoryProtocol.Provider(fmpRequest), row.EventId, fmpRequest is null ? "News" : "Financial", row.Headline, row.SourceUrl ?? "", HistoryProtocol.Timestamp(row.PublishedUtc), HistoryProtocol.Timestamp(fetchedUtc), timing.ToString(), JsonSerializer.Serialize(row.Metrics, HistoryProtocol.JsonOptions));
            }
        }
        // UTF-8 is written without a byte order mark and throws on invalid characters; the byte
        // limit is checked after encoding.
        var bytes = new UTF8Encoding(false, true).GetBytes(builder.ToString());
        return bytes.Length <= HistoryProtocol.MaximumCsvBytes ? bytes : throw HistoryProtocol.Error("Limit", "Normalized history exceeds 64 MiB.");
    }

    private void ReadPrice(JsonElement row, HistoryHttpRequest query)
    {
        RequireSymbol(row);
        var date = HistoryJson.Date(row, "date");
        // Price requests must carry From and Through dates; each row must lie inside that chunk.
        if (date < query.From!.Value || date > query.Through!.Value) throw HistoryProtocol.Error("Response", "A daily row lies outside its requested date chunk.");
        // Dates are keyed without the symbol, so two rows for one date fail even across pages.
        Unique("price:" + HistoryProtocol.Date(date));
        var adjusted = fmpRequest!.PriceBasis == PriceBasis.SplitAdjusted;
        var open = HistoryJson.Decimal(row, adjusted ? "adjOpen" : "open"); var high = HistoryJson.Decimal(row, adjusted ? "adjHigh" : "high");
        var low = HistoryJson.Decimal(row, adjusted ? "adjLow" : "low"); var close = HistoryJson.Decimal(row, adjusted ? "adjClose" : "close");
        var volume = HistoryJson.Decimal(row, "volume");
        // Rejects any bar whose low exceeds open, close or high, whose high is below open or
        // close, or whose price is not positive. For example open 10, high 12, low 9, close 11
        // passes, while high 10.5 with close 11 fails.
        if (open <= 0 || high <= 0 || low <= 0 || close <= 0 || volume < 0 || low > high || low > open || low > close || high < open || high < close) throw HistoryProtocol.Error("Response", "Daily prices violate OHLC or nonnegative-volume invariants.");
        prices.Add(new(date, open, high, low, close, volume));
    }

    private void ReadFinancial(JsonElement row)
    {
        RequireSymbol(row);
        var fiscal = HistoryJson.Date(row, "date"); var filing = HistoryJson.Date(row, "filingDate");
        var period = HistoryJson.String(row, "period", 2);
        // "annual" accepts only FY; any other period setting accepts Q1 to Q4.
        var periodMatches = fmpRequest!.FinancialPeriod == "annual" ? period == "FY" : period is "Q1" or "Q2" or "Q3" or "Q4";
        if (!periodMatches) throw HistoryProtocol.Error("Response", "A financial row disagrees with the requested annual or quarterly period.");
        if (HistoryJson.String(row, "reportedCurrency", 3) != fmpRequest.Currency) throw HistoryProtocol.Error("Response", "Reported financial currency differs from the declared research currency.");
        var accepted = HistoryJson.String(row, "acceptedDate", 40); DateTimeOffset published;
        // An accepted date in "yyyy-MM-dd HH:mm:ss" form is read as New York wall-clock time; any
        // other form must parse as a UTC timestamp.
        if (DateTime.TryParseExact(accepted, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var localStamp)) published = HistoryProtocol.NewYork(DateOnly.FromDateTime(localStamp), TimeOnly.FromDateTime(localStamp));
        else published = HistoryJson.UtcTimestamp(accepted);
        // Neither the filing date nor the UTC date of publication may fall before the fiscal
        // period date.
        if (filing < fiscal || DateOnly.FromDateTime(published.UtcDateTime) < fiscal) throw HistoryProtocol.Error("Response", "Financial publication or filing cannot precede the fiscal period.");
        var id = "fmp:" + fmpRequest.Kind.ToString().ToLowerInvariant() + ":" + fmpRequest.Symbol + ":" + HistoryProtocol.Date(fiscal) + ":" + period;
        Unique(id);
        var names = fmpRequest.Kind switch { FmpHistoryKind.IncomeStatement => IncomeMetrics, FmpHistoryKind.BalanceSheet => BalanceMetrics, FmpHistoryKind.CashFlow => CashMetrics, _ => throw HistoryProtocol.Error("Response", "Unknown financial kind.") };
        var metrics = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var name in names) if (row.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null) metrics.Add(name, HistoryJson.Decimal(value));
        if (metrics.Count == 0) throw HistoryProtocol.Error("Response", "A financial row has no supported non-null metrics.");
        // Out-of-range rows are still fully validated and their identity recorded before being
        // counted as excluded, so duplicates among them are still caught.
        if (fiscal < fmpRequest.From || fiscal > fmpRequest.Through) { ExcludedRows++; return; }
        information.Add(new(id, fmpRequest.Kind + " " + fmpRequest.Symbol + " " + HistoryProtocol.Date(fiscal) + " " + period, null, published, metrics));
    }

    private void ReadNews(JsonElement row)
    {
        // The uri is the article's identity; the same key is stored again as the row's EventId.
        var uri = HistoryJson.String(row, "uri", 248); Unique("newsapi:" + uri);
        var headline = HistoryJson.String(row, "title", 4096); var source = HistoryJson.String(row, "url", 4096);
        // Only absolute http or https URLs pass, and any user-info part is rejected.
        if (!Uri.TryCreate(source, UriKind.Absolute, out var parsed) || parsed.Scheme is not ("http" or "https") || parsed.UserInfo.Length != 0) throw HistoryProtocol.Error("Response", "An article source must be an absolute HTTP or HTTPS URL without credentials.");
        var published = HistoryJson.UtcTimestamp(HistoryJson.String(row, "dateTimePub", 40)); var day = DateOnly.FromDateTime(published.UtcDateTime);
        // The publication date is taken as a UTC day and must lie in the requested range; the
        // language must match exactly.
        if (day < newsRequest!.From || day > newsRequest.Through || HistoryJson.String(row, "lang", 3) != newsRequest.Language) throw HistoryProtocol.Error("Response", "An article does not match the requested UTC publication dates or language.");
        var metrics = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        // Sentiment is optional, but when present it must lie between -1 and +1 inclusive and is
        // stored as the only metric.
        if (row.TryGetProperty("sentiment", out var value) && value.ValueKind != JsonValueKind.Null) { var sentiment = HistoryJson.Decimal(value); if (sentiment is < -1 or > 1) throw HistoryProtocol.Error("Response", "Article sentiment is outside -1 to +1."); metrics.Add("sentiment", sentiment); }
        information.Add(new("newsapi:" + uri, headline, source, published, metrics));
    }

    private void RequireSymbol(JsonElement row) { if (HistoryJson.String(row, "symbol", 32) != fmpRequest!.Symbol) throw HistoryProtocol.Error("Response", "An FMP row does not match the requested symbol."); }
    private void Unique(string id) { if (!identities.Add(id)) throw HistoryProtocol.Error("Response", "A provider identity was repeated within or across pages."); }

    /// <summary>
    /// Every cell is quoted and embedded quotes are doubled, so a"b is written as "a""b". The
    /// character bound checked here is 64 × 1024 × 1024, and it halts growth before encoding.
    /// </summary>
    private static void Add(StringBuilder builder, params string[] cells)
    {
        builder.AppendJoin(',', cells.Select(value => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""));
        builder.Append('\n');
        if (builder.Length > 67_108_864) throw HistoryProtocol.Error("Limit", "Normalized history exceeds its character bound.");
    }
    private sealed record PriceRow(DateOnly Date, decimal Open, decimal High, decimal Low, decimal Close, decimal Volume);
    private sealed record InfoRow(string EventId, string Headline, string? SourceUrl, DateTimeOffset PublishedUtc, SortedDictionary<string, decimal> Metrics);
}
