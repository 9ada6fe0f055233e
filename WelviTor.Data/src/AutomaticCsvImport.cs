/*
 * Builds an import request for a CSV or gzip CSV file and refuses to guess whenever a required
 * setting cannot be inferred. PrepareAsync opens the file once to check its size, then either
 * hands `.jpx.csv` files to their own preparer or runs inference, fills a missing time zone and
 * currency from validated defaults, and gathers every unresolved point into one review error. The
 * SHA-256 of the raw file bytes becomes both the expected source hash and part of the dataset id.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using WelviTor.Engine;
using WelviTor.StrategyHost;
namespace WelviTor.Data;

/// <summary>
/// Deterministic table inference for ordinary text files. The original source is never
/// altered; when an evidence-driven issue remains, the caller must ask the user instead
/// of guessing a convention or silently accepting an unsound default.
/// </summary>
public static class AutomaticCsvImport
{
    /// <summary>
    /// Only the suffix is checked, ignoring case, so `data.CSV.GZ` qualifies.
    /// </summary>
    public static bool Supports(string path) => path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".csv.gz", StringComparison.OrdinalIgnoreCase);
    public static async Task<ImportRequest> PrepareAsync(string path, CancellationToken token = default, CsvImportDefaults? defaults = null)
    {
        path = Path.GetFullPath(path);
        if (!Supports(path)) throw new ArgumentException("Automatic text import requires CSV or CSV.GZ.");
        await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // 1L << 36 is 68,719,476,736 bytes (64 GiB), compared against the on-disk length, which is
        // the compressed size for `.gz`.
        const long maximumSourceBytes = 1L << 36;
        if (source.Length > maximumSourceBytes) throw new InvalidDataException($"Source contains {source.Length:N0} bytes, exceeding the configured import size limit of {maximumSourceBytes:N0} bytes.");
        var format = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ? DataFormat.CsvGzip : DataFormat.Csv;
        if (path.EndsWith(".jpx.csv", StringComparison.OrdinalIgnoreCase))
        {
            var request = JpxAuctionImport.Prepare(path);
            // The open stream has not been read yet, so the hash covers the whole file.
            return request with { ExpectedSourceSha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(source, token).ConfigureAwait(false)) };
        }
        var inferred = await ImportInference.InspectAsync(path, format, null, token).ConfigureAwait(false);
        // Defaults are validated only when supplied; a null stays null.
        defaults = defaults?.Validated();
        var time = inferred.Time;
        // A default zone is applied only when inference produced no time rule and the timestamp
        // text carries no offset of its own.
        if (time is null && CanSupplyZone(inferred) && defaults?.SourceTimeZone is { } sourceZone)
            time = new TimestampRule(TimestampMode.TimeZone, sourceZone)
            { TextFormat = inferred.TimestampFormat!.Format, AllowDateOnly = inferred.TimestampFormat.DateOnly };
        // Every missing or ambiguous setting is collected first, so a single exception reports
        // them together.
        var unresolved = inferred.Issues.ToList();
        if (inferred.Kind is not (DataKind.Bar or DataKind.Quote or DataKind.Trade)) unresolved.Add("Data type is missing or ambiguous.");
        if (inferred.Symbol is null) unresolved.Add("Symbol is missing or ambiguous. Check the Symbol column or filename.");
        if (inferred.Delimiter is not ('\t' or ',')) unresolved.Add("Column delimiter is missing or ambiguous.");
        if (time is null) unresolved.Add("Source time zone is missing or ambiguous. Set a source time zone in Settings or Review file.");
        var currency = SourceCurrency(inferred) ?? defaults?.Currency;
        if (currency is null) unresolved.Add("Source currency is missing. Set a price currency in Settings or Review file.");
        // Duplicates are removed with ordinal comparison before the first six messages are kept.
        if (unresolved.Count > 0) throw new InvalidDataException("Review file: " + string.Join(" ", unresolved.Distinct(StringComparer.Ordinal).Take(6)));
        // The keyword must sit between separators or path ends, so `/data/ES_FUTURES.csv` matches
        // but `FUTURESET.csv` does not.
        if (Regex.IsMatch(path, @"(?:^|[\\/_. -])(?:FUTURES?|OPTIONS?|CFD)(?:[\\/_. -]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            throw new InvalidDataException("Review file: this derivative source needs its contract multiplier and accounting settings.");
        // `&&` binds tighter than `||`: this throws when the stamp is null, or when it is not
        // ExplicitOpenClose and no interval was found.
        if (inferred.Kind == DataKind.Bar && (inferred.BarStamp is null || inferred.BarStamp != BarStamp.ExplicitOpenClose && inferred.BarIntervalTicks is null))
            throw new InvalidDataException("Review file: bar opening/closing convention or interval is missing.");
        // Inference opened the path on its own, so this stream is still at its start and the hash
        // is of the raw bytes, compressed ones for `.gz`.
        var digest = Convert.ToHexStringLower(await SHA256.HashDataAsync(source, token).ConfigureAwait(false));
        var executionFeed = inferred.Kind switch { DataKind.Quote => ExecutionFeedMode.Quote, DataKind.Bar => ExecutionFeedMode.BarOpen, _ => ExecutionFeedMode.Trade };
        // The id joins the first 16 hex digits of the digest with the kind, so identical content
        // always gets the same id.
        var metadata = new DatasetMetadata(Path.GetFileName(path), "import_" + digest[..16] + "_" + inferred.Kind, inferred.Vendor ?? "Unknown", inferred.Kind!.Value, new InstrumentConfig(inferred.Symbol!, currency!, ExecutionFeedMode: executionFeed));
        var layout = new CsvLayout(new Dictionary<string, string>(inferred.Mapping, StringComparer.Ordinal), inferred.Delimiter!.Value, time, inferred.BarStamp,
            inferred.BarStamp.GetValueOrDefault() == BarStamp.ExplicitOpenClose ? null : inferred.BarIntervalTicks)
        { SourceIdentifiers = inferred.SourceIdentifiers, SkipInvalidRows = true };
        return DataProtocol.Snapshot(new ImportRequest(path, format, metadata, layout) { ExpectedSourceSha256 = digest });
    }
    public static bool CanSupplyZone(ImportInferenceResult source) =>
        source.Time is null && source.TimestampFormat is { Format: not null, HasExplicitOffset: false, Issue: null } &&
        !source.Fields.Any(x => x.Field == "Time" && x.Confidence == ImportInferenceConfidence.Ambiguous);
    public static string? SourceCurrency(ImportInferenceResult source)
    {
        // Backslashes are turned into slashes so Windows paths match the same separator set.
        bool isTse = Regex.IsMatch(source.SourcePath.Replace('\\', '/'), @"(?:^|[/_. -])(?:TSE|XTKS)(?:[/_. -]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // A TSE or XTKS token forces JPY, and any other inferred currency is rejected instead of
        // overridden.
        if (isTse && source.Currency is not null and not "JPY") throw new InvalidDataException("Review file: TSE path and source currency disagree.");
        return isTse ? "JPY" : source.Currency;
    }
}
public sealed record BinaryConversionEvidence(
    string BridgeVersion, string BridgeSha256, string ReaderVersions,
    string TimestampPolicy, uint? DbnInstrumentId)
{
    /// <summary>
    /// TimestampSource is left out of JSON output when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? TimestampSource { get; init; }
}
public sealed record BinaryImportOptions(string PythonPath = "", string BridgePath = "", string BridgeSha256 = "", uint? DbnInstrumentId = null, bool AllowSubTickNormalization = false)
{
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? TimestampSource { get; init; }
}
