/*
 * Validates and normalizes FMP and news history requests, builds the outbound HTTP requests for
 * them, and describes how the downloaded rows are imported. Snapshot is meant to run first: it
 * returns a copy with trimmed, case-normalized symbol, currency, period, keyword and language, and
 * FmpRequests and NewsRequest put those fields straight into URLs and JSON. Import turns either
 * request into a ZIP-CSV import description, treating a null FMP request as news. Invariant
 * formatting, SHA-256 hashing and New York time conversion are shared helpers, and every rejection
 * is a HistoryDownloadException carrying a short code such as InvalidRequest, Limit or Response.
 */
namespace WelviTor.Providers;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.StrategyHost;

/// <summary>Explicit request parsing and unambiguous research conversion.</summary>
public static class HistoryProtocol
{
    /// <summary>FMP stable HTTPS endpoint family.</summary>
    public const string FmpBase = "https://financialmodelingprep.com/stable/";
    /// <summary>EventRegistry news search endpoint.</summary>
    public const string NewsEndpoint = "https://eventregistry.org/api/v1/article/getArticles";
    public const string NormalizationVersion = "1";
    /// <summary>
    /// MaximumPages caps the daily-price chunk list built by FmpRequests, and MaximumRows is handed
    /// to Import as the row limit.
    /// </summary>
    public const int MaximumPages = 100, MaximumRows = 20_000, MaximumNewsRows = 10_000;
    public const int MaximumPageBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Passed to Import as one of the import byte limits.
    /// </summary>
    public const long MaximumTotalBytes = 64L * 1024 * 1024;
    public const int MaximumReceiptBytes = 1 << 20;
    public const int MaximumCsvBytes = 64 * 1024 * 1024;
    /// <summary>News articles requested per provider page.</summary>
    public const int NewsPageSize = 100;
    /// <summary>
    /// Sent as the limit query parameter on every financial-statement request.
    /// </summary>
    public const int FinancialLimit = 1_000;
    /// <summary>Wall-clock limit for all page work including body transfer.</summary>
    public static TimeSpan PageTimeout { get; } = TimeSpan.FromSeconds(60);
    /// <summary>Wall-clock limit for the entire download operation.</summary>
    public static TimeSpan OperationTimeout { get; } = TimeSpan.FromMinutes(5);
    /// <summary>Shared deterministic provider-history JSON serialization options.</summary>
    public static JsonSerializerOptions JsonOptions => JQuantsProtocol.JsonOptions;
    /// <summary>Fixed ZIP entry timestamp; the fetch time belongs only in provenance, not bytes.</summary>
    internal static readonly DateTimeOffset ZipTimestamp = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Validates one request and snapshots its strictly typed bounds.</summary>
    public static FmpHistoryRequest Snapshot(FmpHistoryRequest request)
    {
        if (request is null)
        {
            throw Error("InvalidRequest", "An FMP request is required.");
        }
        var symbol = Symbol(request.Symbol);
        var currency = Currency(request.Currency);
        // Date range, availability mode, both confirmations and both grids are checked before any
        // kind-specific rule.
        ValidateCommon(request.From, request.Through, request.Availability,
            request.ConfirmLicensedUse, request.AcceptResearchConventions,
            request.PriceTickSize, request.QuantityStep);
        // Rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(request.Kind))
        {
            throw Error("InvalidRequest", "Unknown FMP history kind.");
        }
        // DailyPrices accepts Raw or SplitAdjusted, and every other kind accepts only Raw, so
        // IncomeStatement with SplitAdjusted throws.
        if (request.PriceBasis is not (PriceBasis.Raw or PriceBasis.SplitAdjusted) ||
            (request.Kind != FmpHistoryKind.DailyPrices && request.PriceBasis != PriceBasis.Raw))
        {
            throw Error("InvalidRequest", "Daily prices support Raw or SplitAdjusted; financial requests require Raw.");
        }
        // The period is required for every kind, including DailyPrices. An input of " Quarter "
        // normalizes to "quarter".
        var period = request.FinancialPeriod?.Trim().ToLowerInvariant();
        if (period is not ("annual" or "quarter"))
        {
            throw Error("InvalidRequest", "Financial period must be annual or quarter.");
        }
        // Returns a copy, so the caller's request is never changed.
        return request with { Symbol = symbol, Currency = currency, FinancialPeriod = period };
    }

    /// <inheritdoc cref="Snapshot(FmpHistoryRequest)" />
    public static NewsHistoryRequest Snapshot(NewsHistoryRequest request)
    {
        if (request is null)
        {
            throw Error("InvalidRequest", "A news request is required.");
        }
        var symbol = Symbol(request.Symbol);
        var currency = Currency(request.Currency);
        ValidateCommon(request.From, request.Through, request.Availability,
            request.ConfirmLicensedUse, request.AcceptResearchConventions,
            request.PriceTickSize, request.QuantityStep);
        // The keyword is trimmed before the 1–256 length and control-character checks.
        var keyword = request.Keyword?.Trim();
        var language = request.Language?.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(keyword) || keyword.Length > 256 || keyword.Any(char.IsControl))
        {
            throw Error("InvalidRequest", "A search keyword of 1–256 characters without controls is required.");
        }
        // The check runs after lowercasing, so "ENG" becomes "eng" and passes, while "en" or "e1g"
        // is rejected.
        if (language is null || language.Length != 3 || language.Any(c => c is < 'a' or > 'z'))
        {
            throw Error("InvalidRequest", "Language must be a three-letter lowercase ISO language code.");
        }
        return request with
        {
            Symbol = symbol,
            Currency = currency,
            Keyword = keyword,
            Language = language,
        };
    }

    /// <summary>
    /// A null FMP request is taken to mean a news request, and Convention and Coverage follow the
    /// same rule.
    /// </summary>
    internal static string Provider(FmpHistoryRequest? fmp) => fmp is null ? "NewsAPIai" : "FMPStable";
    /// <summary>
    /// DailyPrices is tested first. Otherwise a null request selects the news convention and any
    /// FMP financial kind selects the financial one.
    /// </summary>
    internal static string Convention(FmpHistoryRequest? fmp) => fmp?.Kind == FmpHistoryKind.DailyPrices
        ? "declared-us-0930-1600-new-york-v1"
        : fmp is null ? "news-publication-or-capture-v1" : "financial-accepted-new-york-or-capture-v1";
    internal static string Coverage(FmpHistoryRequest? fmp) => fmp is null
        ? "CompleteReportedPagination;ProviderCoverageAndOriginalAvailabilityNotGuaranteed"
        : fmp.Kind == FmpHistoryKind.DailyPrices
            ? "CompleteRequestedDateChunks;ProviderCoverageNotGuaranteed"
            : "BelowProviderLimitReturnedSnapshot;FiscalRangeFiltered;ProviderCoverageAndOriginalAvailabilityNotGuaranteed";

    /// <summary>Builds fixed FMP GETs without user-controlled host, URL, header or proxy routing.</summary>
    internal static List<HistoryHttpRequest> FmpRequests(FmpHistoryRequest request)
    {
        var requests = new List<HistoryHttpRequest>();
        // Financial kinds produce exactly one request, with no from or to dates in the URL.
        if (request.Kind != FmpHistoryKind.DailyPrices)
        {
            var path = request.Kind switch
            {
                FmpHistoryKind.IncomeStatement => "income-statement",
                FmpHistoryKind.BalanceSheet => "balance-sheet-statement",
                FmpHistoryKind.CashFlow => "cash-flow-statement",
                _ => throw Error("InvalidRequest", "Unknown financial endpoint."),
            };
            // Only the symbol is escaped. The period needs no escaping because Snapshot limits it
            // to "annual" or "quarter".
            requests.Add(new("GET", FmpBase + path + "?symbol=" + Uri.EscapeDataString(request.Symbol)
                + "&period=" + request.FinancialPeriod + "&limit=" + FinancialLimit, null));
            return requests;
        }
        // Raw prices use the non-split-adjusted path, and SplitAdjusted uses "full".
        var endpoint = request.PriceBasis == PriceBasis.Raw
            ? "non-split-adjusted" : "full";
        var start = request.From;
        // Each chunk covers at most 366 inclusive days, from start through start + 365. For
        // example, 2020-01-01 through 2021-06-30 yields 2020-01-01..2020-12-31 and then
        // 2021-01-01..2021-06-30.
        while (start <= request.Through)
        {
            var end = System.DateOnly.FromDayNumber(Math.Min(
                request.Through.DayNumber, checked(start.DayNumber + 365)));
            requests.Add(new("GET", FmpBase + "historical-price-eod/" + endpoint
                + "?symbol=" + Uri.EscapeDataString(request.Symbol)
                + "&from=" + Date(start) + "&to=" + Date(end), null, From: start, Through: end));
            // Stopping when the last chunk ends on Through keeps start from moving past the range.
            if (end == request.Through)
            {
                break;
            }
            start = end.AddDays(1);
        }
        // ValidateCommon allows at most 36,600 inclusive days, which equals 100 × 366, so a
        // validated request produces no more than 100 chunks.
        if (requests.Count > MaximumPages)
        {
            throw Error("Limit", "The date range exceeds 100 bounded daily-price requests.");
        }
        return requests;
    }

    /// <summary>
    /// Every page asks for the whole From–Through range, sorted ascending by date with zero body
    /// length. The caller chooses the page number.
    /// </summary>
    internal static HistoryHttpRequest NewsRequest(NewsHistoryRequest request, int page)
    {
        var json = JsonSerializer.Serialize(new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["action"] = "getArticles",
            ["keyword"] = request.Keyword,
            ["lang"] = request.Language,
            ["dateStart"] = Date(request.From),
            ["dateEnd"] = Date(request.Through),
            ["articlesPage"] = page,
            ["articlesCount"] = NewsPageSize,
            ["articlesSortBy"] = "date",
            ["articlesSortByAsc"] = true,
            ["articlesArticleBodyLen"] = 0,
            ["includeArticleSentiment"] = true,
            ["resultType"] = "articles",
        }, JsonOptions);
        return new("POST", NewsEndpoint, json);
    }

    /// <summary>Creates one normal daily-price or event import request.</summary>
    internal static ImportRequest Import(
        string sourcePath, FmpHistoryRequest? fmp, NewsHistoryRequest? news)
    {
        // True only for FMP DailyPrices. Financial statements and news both use the event columns.
        var daily = fmp?.Kind == FmpHistoryKind.DailyPrices;
        // When fmp is null, news must be non-null, otherwise the dereference throws.
        var symbol = fmp?.Symbol ?? news!.Symbol;
        var provider = Provider(fmp);
        var kind = fmp is null ? "news" : fmp.Kind.ToString().ToLowerInvariant();
        var columns = daily
            ? new[] { "timestamp", "closeTimestamp", "open", "high", "low", "close", "volume" }
            : new[] { "timestamp", "provider", "eventId", "category", "headline", "sourceUrl", "publishedUtc", "snapshotFetchedUtc", "timingBasis", "metricsJson" };
        // Maps each column to its CSV header name. For event data the "timestamp" column is read
        // from a "time" header.
        var headers = columns.ToDictionary(
            name => name, name => name == "timestamp" && !daily ? "time" : name,
            StringComparer.Ordinal);
        // The dataset id is "history_", the lowercased kind and the first 16 hex characters of the
        // symbol's SHA-256, for example "history_dailyprices_" followed by 16 hex characters.
        return new(sourcePath, DataFormat.ZipCsv, new(
            provider + " " + symbol + " " + kind,
            "history_" + kind + "_" + Hash(Encoding.UTF8.GetBytes(symbol))[..16],
            provider, daily ? DataKind.Bar : DataKind.Information,
            new(symbol, fmp?.Currency ?? news!.Currency, daily ? ExecutionFeedMode.BarOpen : ExecutionFeedMode.Trade,
                fmp?.PriceTickSize ?? news!.PriceTickSize, fmp?.QuantityStep ?? news!.QuantityStep),
            daily ? fmp!.PriceBasis : PriceBasis.Unspecified),
            new(headers, ',', new(TimestampMode.ExplicitOffset), daily ? BarStamp.ExplicitOpenClose : null),
            "data.csv", new(160L * 1024 * 1024, MaximumTotalBytes, 128L * 1024 * 1024,
                MaximumRows, MaximumReceiptBytes, 128));
    }

    /// <summary>Converts a New York local date and time to UTC, rejecting daylight-saving gaps and overlaps.</summary>
    internal static DateTimeOffset NewYork(DateOnly day, TimeOnly time)
    {
        // Unspecified kind makes the conversion interpret the value in the New York zone rather
        // than local or UTC.
        var local = day.ToDateTime(time, DateTimeKind.Unspecified);
        var zone = NewYorkZone();
        // An invalid time falls in the spring-forward gap and an ambiguous time falls in the
        // fall-back overlap. Both are refused rather than guessed.
        if (zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local))
        {
            throw Error("Response", "An assumed New York timestamp is ambiguous or invalid at a daylight-saving transition.");
        }
        return new(TimeZoneInfo.ConvertTimeToUtc(local, zone), TimeSpan.Zero);
    }

    /// <summary>
    /// Tries the IANA identifier first, then the Windows identifier when the first is not found.
    /// </summary>
    internal static TimeZoneInfo NewYorkZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
        }
        catch (TimeZoneNotFoundException)
        {
            // Fall back to the Windows zone identifier.
            return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
        }
    }

    /// <summary>
    /// Returns 64 lowercase hex characters.
    /// </summary>
    internal static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>ISO 8601 date with fixed invariant formatting.</summary>
    internal static string Date(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>UTC instant with seven fractional-second digits and suffix.</summary>
    internal static string Timestamp(DateTimeOffset time) => time.ToUniversalTime()
        .ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
    /// <summary>
    /// Writes up to 28 fraction digits with no trailing zeros and no exponent, so 1.500m becomes
    /// "1.5" and 100m becomes "100".
    /// </summary>
    internal static string Number(decimal value) => value.ToString("0.############################", CultureInfo.InvariantCulture);
    internal static HistoryDownloadException Error(string code, string message) => new(code, message);

    private static string Symbol(string? value)
    {
        // A null value becomes empty and fails the length check. Only ASCII letters, digits and
        // the four listed punctuation marks pass.
        var symbol = value?.Trim().ToUpperInvariant() ?? "";
        if (symbol.Length is < 1 or > 32 || symbol.Any(c => !char.IsAsciiLetterOrDigit(c) &&
            c is not ('-' or '.' or '^' or '_')))
        {
            throw Error("InvalidRequest", "Declare one symbol of at most 32 ASCII letters, digits, dot, dash, caret or underscore.");
        }
        return symbol;
    }

    private static string Currency(string? value)
    {
        // A null value becomes empty and fails. Exactly three letters A–Z are required after
        // uppercasing.
        var currency = value?.Trim().ToUpperInvariant() ?? "";
        if (currency.Length != 3 || currency.Any(c => c is < 'A' or > 'Z'))
        {
            throw Error("InvalidRequest", "Declare a three-letter currency.");
        }
        return currency;
    }

    private static void ValidateCommon(
        DateOnly from, DateOnly through, HistoryAvailabilityMode availability,
        bool licensed, bool conventions, decimal priceGrid, decimal quantityGrid)
    {
        // A span of through − from ≥ 36,600 is rejected. Starting 2000-01-01, the latest allowed
        // Through is 36,599 days later.
        if (from < new DateOnly(2000, 1, 1) || through < from || through.DayNumber - from.DayNumber >= 36_600)
        {
            throw Error("InvalidRequest", "Dates must be ordered, start in 2000 or later, and span at most 36,600 days.");
        }
        if (!Enum.IsDefined(availability))
        {
            throw Error("InvalidRequest", "Unknown information-availability mode.");
        }
        // Both confirmation flags must be true.
        if (!licensed || !conventions)
        {
            throw Error("InvalidRequest", "Confirm licensed use and the stated research timestamp, coverage and revision assumptions.");
        }
        // Zero or negative grids are rejected.
        if (priceGrid <= 0 || quantityGrid <= 0)
        {
            throw Error("InvalidRequest", "Research price and quantity grids must be positive.");
        }
    }
}
