/*
 * Holds the constants, limits and text conversions for downloading daily prices. Snapshot checks
 * and normalizes a caller's request. UriFor builds each page URI from that request and the
 * previous page's pagination key. Import describes the zipped bars.csv using the same column names
 * the normalizer writes, while Timestamp and Number produce that CSV's text forms and Error builds
 * the exceptions raised here and by the normalizer.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Providers;

/// <summary>Fixed J-Quants V2 daily contract, parser and bounded canonicalization.</summary>
public static class JQuantsProtocol
{
    public const string Endpoint = "https://api.jquants.com/v2/equities/bars/daily";
    public const string Provider = "JQuantsV2";
    public const string NormalizationVersion = "1";
    public const string SessionConvention = "tse-daily-research-v1";
    /// <summary>
    /// These cap the page count, the total stored days, the bytes per page and in total, and the
    /// receipt size. MaximumRows is also enforced by the normalizer after each page, and Import
    /// reuses MaximumRows, MaximumTotalBytes and MaximumReceiptBytes.
    /// </summary>
    public const int MaximumPages = 100;
    public const int MaximumRows = 20000;
    public const int MaximumPageBytes = 8 * 1024 * 1024;
    public const long MaximumTotalBytes = 64L * 1024 * 1024;
    public const int MaximumReceiptBytes = 1024 * 1024;
    /// <summary>Trade-archive bounds: 32 GiB per file, 48 GiB per request, 256 GiB expanded.</summary>
    public const long MaximumArchiveBytes = JQuantsHistoryProtocol.MaximumBulkFileBytes, MaximumCompressedBytes = JQuantsHistoryProtocol.MaximumBulkTotalBytes, MaximumTotalExpandedBytes = JQuantsHistoryProtocol.MaximumExpandedBytes;
    public static TimeSpan PageTimeout { get; } = TimeSpan.FromSeconds(60);
    public static TimeSpan OperationTimeout { get; } = TimeSpan.FromMinutes(5);
    public static JsonSerializerOptions JsonOptions { get; } = MakeJsonOptions();
    /// <summary>
    /// The earliest moment a ZIP entry's DOS-style timestamp can express, which gives a fixed,
    /// repeatable value.
    /// </summary>
    internal static readonly DateTimeOffset ZipTimestamp = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Returns a copy with the code trimmed, uppercased and padded to five characters; for example,
    /// " ab12 " becomes "AB120". The other fields pass through unchanged once checked, and each
    /// failed rule throws InvalidRequest.
    /// </summary>
    public static JQuantsDailyRequest Snapshot(JQuantsDailyRequest request)
    {
        if (request is null) throw Error("InvalidRequest", "A daily request is required.");
        var code = request.Code?.Trim().ToUpperInvariant() ?? "";
        if (code.Length is not (4 or 5) || code.Any(c => !char.IsAsciiLetterOrDigit(c))) throw Error("InvalidRequest", "Issue code must contain four or five ASCII letters or digits.");
        if (code.Length == 4) code += "0";
        // A single-day range where From equals Through is allowed.
        if (request.From < new DateOnly(2000, 1, 1) || request.Through < request.From) throw Error("InvalidRequest", "Trading dates must be ordered and start on or after 2000-01-01. Provider coverage depends on the plan.");
        if (request.PriceBasis is not (PriceBasis.Raw or PriceBasis.ProviderAdjusted)) throw Error("InvalidRequest", "Choose Raw or ProviderAdjusted prices.");
        if (!request.AcceptDailySessionConvention) throw Error("InvalidRequest", "Accept the TSE daily research session convention before downloading.");
        if (!request.ConfirmLicensedUse) throw Error("InvalidRequest", "Confirm use of your own eligible licensed personal account.");
        if (request.PriceTickSize <= 0m || request.QuantityStep <= 0m) throw Error("InvalidRequest", "Declared research price and quantity grids must be positive.");
        return request with { Code = code };
    }
    /// <summary>
    /// The pagination key is escaped and appended only when continuing, so the first page's URI has
    /// no pagination_key parameter.
    /// </summary>
    internal static string UriFor(JQuantsDailyRequest request, string? token) => Endpoint +
        "?code=" + Uri.EscapeDataString(request.Code) +
        "&from=" + request.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
        "&to=" + request.Through.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
        (token is null ? "" : "&pagination_key=" + Uri.EscapeDataString(token));
    /// <summary>
    /// The column mapping is one-to-one, matching the header Csv writes. Timestamps carry explicit
    /// offsets, and bars are stamped with explicit open and close times.
    /// </summary>
    internal static ImportRequest Import(string sourcePath, JQuantsDailyRequest request) => new(sourcePath, DataFormat.ZipCsv,
        new DatasetMetadata("J-Quants " + request.Code + " daily " + request.PriceBasis, "jq_" + request.Code, Provider, DataKind.Bar, new InstrumentConfig(request.Code, "JPY", ExecutionFeedMode.BarOpen, request.PriceTickSize, request.QuantityStep, 1m, InstrumentAccounting.CashEquity, null, null), request.PriceBasis, null),
        new CsvLayout(new Dictionary<string,string>(StringComparer.Ordinal){["timestamp"]="timestamp",["closeTimestamp"]="closeTimestamp",["open"]="open",["high"]="high",["low"]="low",["close"]="close",["volume"]="volume"},',',new TimestampRule(TimestampMode.ExplicitOffset,null,null),BarStamp.ExplicitOpenClose,null),"bars.csv",new ImportLimits(80L*1024*1024,16*1024*1024,MaximumTotalBytes,MaximumRows,MaximumReceiptBytes,128));
    internal static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    internal static JQuantsDownloadException Error(string code, string message) => new(code, message);
    /// <summary>
    /// Writes up to 28 fractional digits with trailing zeros dropped, in invariant culture; for
    /// example, 123.4500 becomes 123.45 and 100.0 becomes 100.
    /// </summary>
    internal static string Number(decimal value) => value.ToString("0.############################", CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads the wall time at a fixed +09:00 offset and emits UTC with seven fractional digits; for
    /// example, 15:30 becomes 06:30:00.0000000Z on the same day.
    /// </summary>
    internal static string Timestamp(DateOnly day, int hour, int minute) => new DateTimeOffset(day.ToDateTime(new TimeOnly(hour, minute)), TimeSpan.FromHours(9)).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
    /// <summary>
    /// Disallowing unmapped members makes deserialization reject unknown properties, and the enum
    /// converter refuses integer values. MakeReadOnly(true) fills in the default type resolver and
    /// freezes the shared instance against later changes.
    /// </summary>
    private static JsonSerializerOptions MakeJsonOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            MaxDepth = 64,
            Converters = { new JsonStringEnumConverter(null, false) }
        };
        options.MakeReadOnly(true);
        return options;
    }
}
