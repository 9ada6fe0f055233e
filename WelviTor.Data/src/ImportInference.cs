/*
 * Infers import settings from a bounded sample of a local delimited text source: plain,
 * gzip-compressed, or one CSV member of a ZIP archive. InspectAsync and InspectPayloadAsync record
 * the file's length and last-write time, read at most MaximumSampleBytes through Prefix, and
 * compare the stamp again before handing the bytes to Decode. Decode strictly decodes UTF-8, tries
 * four separators with Records, and passes the single consistent table to Analyze. Analyze maps
 * headers to target keys, derives event kind, symbol, currency, vendor, delimiter, timestamp rule,
 * bar stamp and interval, and grades each with a confidence. Most doubts become issue strings on
 * the result, while bad encoding, bad headers or a changing source throw.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WelviTor.Data;

/// <summary>
/// All members are static, and the lookup tables are only read, so each inspection call works on
/// its own locals.
/// </summary>
public static class ImportInference
{
    /// <summary>
    /// Caps the bytes Prefix reads. Decode treats a sample of exactly this length as possibly cut
    /// off mid-record or mid-character.
    /// </summary>
    public const int MaximumSampleBytes = 128 * 1024;
    /// <summary>
    /// Header plus this many rows is 65 records, the count at which Records stops.
    /// </summary>
    public const int MaximumSampleRows = 64;
    /// <summary>
    /// Codes accepted on either side of a pair by CurrencyPair.
    /// </summary>
    private static readonly HashSet<string> Currencies = new(
        "USD EUR JPY GBP CHF AUD CAD NZD SEK NOK DKK SGD HKD CNY CNH KRW INR ZAR MXN BRL TRY PLN CZK HUF RUB THB TWD ILS AED SAR".Split(' '),
        StringComparer.Ordinal);
    /// <summary>
    /// Accepted only as the base side of a pair, never as the quote currency.
    /// </summary>
    private static readonly HashSet<string> PreciousMetals = new(["XAU", "XAG", "XPT", "XPD"], StringComparer.Ordinal);
    /// <summary>
    /// Keys are mapping targets and values are header spellings after Normalize. One spelling can
    /// sit under several keys: "time" under timestamp and timeOfDay, and "closetime" under
    /// timestamp and closeTimestamp. Analyze settles these overlaps after matching.
    /// </summary>
    private static readonly Dictionary<string, string[]> Aliases = new(StringComparer.Ordinal)
    {
        ["timestamp"] = ["timestamp", "datetime", "dateandtime", "ts", "tsevent", "timestampns", "timestampus", "timestampms", "timestamps", "epochns", "epochus", "epochms", "epochs", "opentimestamp", "timestampopen", "opentime", "baropentime", "starttime", "closetimestamp", "timestampclose", "closetime", "barclosetime", "endtime", "date", "time"],
        ["timeOfDay"] = ["timeofday", "time"],
        ["closeTimestamp"] = ["closetimestamp", "timestampclose", "closetime", "barclosetime", "endtime", "closedate"],
        ["closeTimeOfDay"] = ["closetimeofday"],
        ["open"] = ["open", "openprice", "o"],
        ["high"] = ["high", "highprice", "h"],
        ["low"] = ["low", "lowprice", "l"],
        ["close"] = ["close", "closeprice", "c"],
        ["volume"] = ["volume", "vol", "tickvolume", "tickvol", "quantity", "size", "v"],
        ["price"] = ["price", "tradeprice", "lastprice", "last"],
        ["rate"] = ["rate", "fxrate", "exchangerate"],
        ["bid"] = ["bid", "bidprice", "bidpx00"],
        ["ask"] = ["ask", "askprice", "askpx00"],
        ["bidSize"] = ["bidsize", "bidvolume", "bidsz00"],
        ["askSize"] = ["asksize", "askvolume", "asksz00"],
        ["provider"] = ["provider"],
        ["eventId"] = ["eventid"],
        ["category"] = ["category"],
        ["headline"] = ["headline"],
        ["publishedUtc"] = ["publishedutc"],
        ["snapshotFetchedUtc"] = ["snapshotfetchedutc"],
        ["timingBasis"] = ["timingbasis"],
        ["sourceUrl"] = ["sourceurl"],
        ["metricsJson"] = ["metricsjson"],
        ["actionId"] = ["actionid"],
        ["ratio"] = ["ratio", "splitratio"],
        ["amountPerUnit"] = ["amountperunit"],
        ["payableAtUtc"] = ["payableatutc"],
    };
    /// <summary>
    /// Normalized headers that mark the timestamp as bar open. When present, they win the timestamp
    /// key and set BarStamp.Open or ExplicitOpenClose.
    /// </summary>
    private static readonly HashSet<string> OpenHeaders = new(["opentimestamp", "timestampopen", "opentime", "baropentime", "starttime"], StringComparer.Ordinal);
    /// <summary>
    /// Normalized headers that make a bar's timestamp mean bar close, when one of them is the
    /// chosen timestamp column.
    /// </summary>
    private static readonly HashSet<string> CloseHeaders = new(["closetimestamp", "timestampclose", "closetime", "barclosetime", "endtime"], StringComparer.Ordinal);

    /// <summary>
    /// Builds the result from headers and sampled rows, which all share the header's width. Headers
    /// and rows are empty when Decode or InspectAsync could not use the sample, and initialIssues
    /// then carries the reason.
    /// </summary>
    private static ImportInferenceResult Analyze(
        string path, long length, DateTimeOffset write, byte[] bytes, string[] headers,
        char? delimiter, string[][] rows, IReadOnlyList<string> initialIssues)
    {
        var fields = new List<ImportInferenceField>();
        var issues = new List<string>(initialIssues);
        var mapping = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each target maps only when exactly one header matches it. Several matches leave the
        // target unmapped and add an issue naming the candidates.
        foreach (var aliasPair in Aliases)
        {
            var matches = headers.Where(header => aliasPair.Value.Contains(Normalize(header), StringComparer.Ordinal)).ToArray();
            // Resolves timestamp overlaps. With headers "Open Time" and "Close Time", only the
            // open header is kept. With "Date" and "Time", "Date" is kept so the time column can
            // join through timeOfDay.
            if (aliasPair.Key == "timestamp")
            {
                if (matches.Any(header => OpenHeaders.Contains(Normalize(header))))
                    matches = matches.Where(header => OpenHeaders.Contains(Normalize(header))).ToArray();
                else if (matches.Any(header => Normalize(header) == "date") && matches.Any(header => Normalize(header) == "time"))
                    matches = matches.Where(header => Normalize(header) != "time").ToArray();
            }
            if (matches.Length == 1) mapping[aliasPair.Key] = matches[0];
            else if (matches.Length > 1) issues.Add($"Several columns could mean {aliasPair.Key}: {string.Join(", ", matches)}. Choose the intended column.");
        }
        // timeOfDay survives only beside a bare "date" timestamp. Headers "Time" and "Price" map
        // "Time" to both timestamp and timeOfDay; removing timeOfDay here stops Values from
        // appending the same cell twice.
        if (!mapping.TryGetValue("timestamp", out var timestampHeader) || Normalize(timestampHeader) != "date")
            mapping.Remove("timeOfDay");
        // A lone "Close Time" header maps to both timestamp and closeTimestamp. The duplicate
        // close mapping is dropped so the column counts once.
        if (timestampHeader is not null && mapping.GetValueOrDefault("closeTimestamp") == timestampHeader)
            mapping.Remove("closeTimestamp");

        // A kind becomes a candidate when all its key columns are mapped. Kind is set only for
        // exactly one candidate, so bid, ask and price together give Quote and Trade and an
        // Ambiguous result.
        var candidates = new List<DataKind>();
        if (new[] { "open", "high", "low", "close" }.All(mapping.ContainsKey)) candidates.Add(DataKind.Bar);
        if (mapping.ContainsKey("bid") && mapping.ContainsKey("ask")) candidates.Add(DataKind.Quote);
        if (mapping.ContainsKey("price")) candidates.Add(DataKind.Trade);
        if (mapping.ContainsKey("rate")) candidates.Add(DataKind.FxRate);
        if (new[] { "provider", "eventId", "category", "headline", "publishedUtc", "snapshotFetchedUtc", "timingBasis" }.All(mapping.ContainsKey))
            candidates.Add(DataKind.Information);
        if (mapping.ContainsKey("actionId") && mapping.ContainsKey("ratio")) candidates.Add(DataKind.StockSplit);
        if (mapping.ContainsKey("actionId") && mapping.ContainsKey("amountPerUnit") && mapping.ContainsKey("payableAtUtc"))
            candidates.Add(DataKind.DividendEntitlement);
        var inferredKind = candidates.Count == 1 ? candidates[0] : (DataKind?)null;
        fields.Add(new("Kind", inferredKind is null ? candidates.Count > 1 ? ImportInferenceConfidence.Ambiguous : ImportInferenceConfidence.Missing : ImportInferenceConfidence.Certain,
            inferredKind is not null ? $"Column schema identifies {inferredKind}; the filename's currency pair does not select a data type." :
            candidates.Count > 1 ? "Columns support multiple event types: " + string.Join(", ", candidates) + ". Choose the intended event type." :
            "Column schema does not identify one supported event type. Select it explicitly."));

        // Takes the last path segment, with either slash style treated as a separator.
        var filename = FilenameSymbol(path.Replace('\\', '/').Split('/').Last());
        // A "symbol" header excludes ticker, securitycode and code from identifier sampling.
        var symbolAliases = headers.Any(header => Normalize(header) == "symbol") ? new[] { "symbol" } : new[] { "ticker", "securitycode", "code" };
        var hasIdentifierColumn = headers.Any(header => symbolAliases.Contains(Normalize(header), StringComparer.Ordinal));
        // When an identifier column exists, its sampled value replaces the filename token. With no
        // sampled rows it yields null without an issue, so symbol is then null.
        var sampled = Uniform(headers, rows, symbolAliases, out var identifierIssue);
        var symbol = identifierIssue is null ? hasIdentifierColumn ? sampled : filename : null;
        if (identifierIssue is not null) issues.Add(identifierIssue);
        fields.Add(new("Symbol", identifierIssue is not null ? ImportInferenceConfidence.Ambiguous : symbol is null ? ImportInferenceConfidence.Missing : ImportInferenceConfidence.Suggested,
            identifierIssue ?? (sampled is not null ? $"Sampled identifier column contains {sampled}; it takes precedence over the filename. Full-file identity is checked during import." : filename is not null ? $"Filename starts with instrument token {filename}." : "No unambiguous source symbol was found.")));

        // Example: symbol "EUR/USD" gives base EUR and quote USD. A symbol that is not a
        // recognized pair gives null.
        var pair = symbol is null ? null : CurrencyPair(symbol);
        // Currency columns are pooled and uppercased. A column value wins when it agrees with the
        // pair's quote. Without a column, the pair's quote is used; for EURUSD that is USD. A
        // value such as JPY against EURUSD becomes an issue and leaves currency null.
        var currency = Uniform(headers, rows, ["currency", "currencycode", "quotecurrency"], out var currencyIssue)?.ToUpperInvariant();
        if (currency is not null && pair is not null && currency != pair.Value.Quote)
        {
            currencyIssue = $"Currency column says {currency}, but pair {symbol} quotes {pair.Value.Quote}. Confirm source currency.";
            currency = null;
        }
        else if (currencyIssue is null && currency is null) currency = pair?.Quote;
        if (currencyIssue is not null) issues.Add(currencyIssue);
        fields.Add(new("Currency", currencyIssue is not null ? ImportInferenceConfidence.Ambiguous : currency is null ? ImportInferenceConfidence.Missing : ImportInferenceConfidence.Suggested,
            currencyIssue ?? (currency is null ? "Declare the price currency; portfolio base currency is not source evidence." :
            pair is not null ? $"Recognized price pair {symbol} uses quote currency {currency}." : "Sampled source currency column contains " + currency + ".")));
        // Clears the symbol for conversion rates but keeps the currency derived from the pair
        // quote.
        if (inferredKind == DataKind.FxRate && pair is not null)
        {
            // Conversion-rate files are not a pair-ordering protocol. Evaluate the
            // declared base currency against this currency rather than inferring a
            // reverse orientation from a tradable symbol such as EURUSD.
            symbol = null;
            fields.RemoveAll(field => field.Field == "Symbol");
            fields.Add(new("Symbol", ImportInferenceConfidence.Ambiguous,
                "Conversion-rate events require the converted currency symbol and an explicit base currency."));
            issues.Add("FX conversion-rate events use the converted currency as symbol and require an explicit base currency. A tradable currency-pair symbol is not a conversion convention.");
        }

        // Matches vendor tokens inside the normalized whole path, so a folder named "Tick-Data"
        // also yields "tickdata". More than one hit leaves vendor null and marks the field
        // Ambiguous.
        var vendors = new[] { ("ctrader", "cTrader"), ("jquants", "JQuants"), ("databento", "Databento"), ("tickdata", "TickData.com") }
            .Where(item => Normalize(path).Contains(item.Item1, StringComparison.Ordinal)).Select(item => item.Item2).ToArray();
        var vendor = vendors.Length == 1 ? vendors[0] : null;
        fields.Add(new("Vendor", vendors.Length > 1 ? ImportInferenceConfidence.Ambiguous : vendor is null ? ImportInferenceConfidence.Missing : ImportInferenceConfidence.Suggested,
            vendor is not null ? $"Source path contains a {vendor} clue; this is provenance supplied by the path, not provider authentication." :
            vendors.Length > 1 ? "Source path contains several vendor clues. Confirm provenance." : "No vendor clue; Unknown remains appropriate unless you know the source."));
        // Delimiter is null whenever Decode passed no usable table, which covers every
        // early-return path.
        fields.Add(new("Delimiter", delimiter is null ? ImportInferenceConfidence.Missing : ImportInferenceConfidence.Certain,
            delimiter is null ? "Choose a supported comma or tab delimiter." :
            $"Header and {rows.Length} complete sampled rows consistently use {(delimiter == ',' ? "comma" : "tab")}."));

        // When timeOfDay is mapped, each value is the date cell and the time cell joined by one
        // space.
        var times = timestampHeader is null ? Array.Empty<string>() : Values(headers, rows, timestampHeader, mapping.GetValueOrDefault("timeOfDay"));
        TimestampFormatInference? syntax = times.Length == 0 ? null : TimestampSyntax.Infer(times);
        // A header such as "timestamp_ms" fixes the unit. Every sampled value must then parse as
        // UTC in that unit; success replaces the inferred syntax, and failure keeps the unit but
        // records the parse message as an issue.
        var explicitFormat = timestampHeader is null ? null : EpochFormat(Normalize(timestampHeader));
        if (explicitFormat is not null && times.Length > 0)
        {
            try
            {
                var semantic = new TimestampRule(TimestampMode.Utc) { TextFormat = explicitFormat };
                foreach (var value in times) DataProtocol.Timestamp(value, semantic);
                syntax = new TimestampFormatInference(explicitFormat, false, false);
            }
            catch (Exception error) when (error is FormatException or ArgumentException or OverflowException)
            {
                syntax = new TimestampFormatInference(explicitFormat, false, false, "Timestamp unit header conflicts with sampled values: " + error.Message);
            }
        }
        // Outside bars, a date-only sample cannot give event instants, so an issue blocks a
        // timestamp rule.
        if (syntax?.DateOnly == true && inferredKind != DataKind.Bar)
            syntax = syntax with { Issue = "Date-only timestamps need an explicit daily-or-longer bar convention; they do not establish intraday event instants." };
        TimestampRule? timestampRule = null;
        var zoneClues = ZoneHints(path, timestampHeader);
        // Rule priority: a declared epoch unit means UTC; an offset in every value means
        // ExplicitOffset; otherwise exactly one zone clue selects UTC or Asia/Tokyo. With no clue
        // or conflicting clues, the rule stays null.
        if (syntax?.Format is { } format && syntax.Issue is null)
        {
            if (explicitFormat is not null) timestampRule = new TimestampRule(TimestampMode.Utc) { TextFormat = format, AllowDateOnly = false };
            else if (syntax.HasExplicitOffset == true) timestampRule = new TimestampRule(TimestampMode.ExplicitOffset) { TextFormat = format, AllowDateOnly = syntax.DateOnly };
            else if (zoneClues.Length == 1) timestampRule = new TimestampRule(zoneClues[0] == "UTC" ? TimestampMode.Utc : TimestampMode.TimeZone, zoneClues[0] == "UTC" ? null : zoneClues[0]) { TextFormat = format, AllowDateOnly = syntax.DateOnly };
        }
        // This text always becomes the Time field's evidence. It joins the issue list only for a
        // syntax issue or conflicting zone clues, as the next lines decide.
        var timestampIssue = syntax?.Issue ?? (timestampRule is null ? zoneClues.Length > 1 ? "Source path/header contains conflicting timezone clues. Choose the actual source timezone." :
            "Timestamps do not establish a source timezone. Choose it explicitly; the computer and display timezone are not used." :
            timestampRule.Mode == TimestampMode.ExplicitOffset ? "Every sampled timestamp contains its own offset; preserve those instants." :
            explicitFormat is not null ? $"Timestamp header explicitly declares {explicitFormat}; numeric magnitude is not used to choose epoch units." :
            $"Path/header explicitly names {zoneClues[0]}; parsed calendar format is {syntax!.Format}.");
        fields.Add(new("Time", timestampRule is not null ? timestampRule.Mode == TimestampMode.ExplicitOffset ? ImportInferenceConfidence.Certain : ImportInferenceConfidence.Suggested :
            syntax?.Issue is not null || zoneClues.Length > 1 ? ImportInferenceConfidence.Ambiguous : ImportInferenceConfidence.Missing, timestampIssue));
        if (syntax?.Issue is not null) issues.Add(syntax.Issue);
        if (zoneClues.Length > 1 && timestampRule?.Mode != TimestampMode.ExplicitOffset) issues.Add(timestampIssue);

        BarStamp? stamp = null;
        long? interval = null;
        // Header names fix the stamp when they can. "Open Time" with "Close Time" gives
        // ExplicitOpenClose, and a lone "Bar Close Time" gives Close. The cTrader profile is a
        // fallback used only when headers left the stamp undecided.
        if (inferredKind == DataKind.Bar)
        {
            if (timestampHeader is not null && OpenHeaders.Contains(Normalize(timestampHeader))) stamp = mapping.ContainsKey("closeTimestamp") ? BarStamp.ExplicitOpenClose : BarStamp.Open;
            else if (timestampHeader is not null && CloseHeaders.Contains(Normalize(timestampHeader))) stamp = BarStamp.Close;
            bool cTraderProfile = stamp is null && vendor == "cTrader" && IsCTraderBarProfile(path, headers, timestampHeader);
            if (cTraderProfile) stamp = BarStamp.Open;
            fields.Add(new("BarStamp", cTraderProfile ? ImportInferenceConfidence.Suggested : stamp is null ? ImportInferenceConfidence.Missing : ImportInferenceConfidence.Certain,
                cTraderProfile ? "cTrader OHLCV export profile: Timestamp uses the bar opening time (Bars.OpenTimes). Review file can override this convention." :
                stamp is not null ? $"Header explicitly identifies {stamp} bar timestamps." :
                "OHLC columns and minute spacing do not say whether timestamps mean bar open or bar close. Select the source convention."));
            // Uses the same merged timestamp values as the syntax inference, so the spacing
            // reflects date plus time-of-day.
            interval = InferInterval(path, times, syntax, out var intervalEvidence, out var ambiguous);
            fields.Add(new("BarIntervalTicks", interval is not null ? ImportInferenceConfidence.Suggested :
                ambiguous ? ImportInferenceConfidence.Ambiguous : ImportInferenceConfidence.Missing, intervalEvidence));
            if (ambiguous) issues.Add(intervalEvidence);
        }

        // Drops mapped keys the inferred kind does not use. For Trade only timestamp, timeOfDay,
        // price and volume remain, so a mapped bid or rate column disappears here.
        var allowed = inferredKind is null ? null : Allowed(inferredKind.Value, stamp).ToHashSet(StringComparer.Ordinal);
        if (allowed is not null)
        {
            foreach (var key in mapping.Keys.Where(key => !allowed.Contains(key)).ToArray()) mapping.Remove(key);
        }
        // With no inferred kind, nothing counts as required, so Mapping is Certain whenever any
        // column was mapped.
        var required = inferredKind is null ? Array.Empty<string>() : Required(inferredKind.Value).Where(key => !mapping.ContainsKey(key)).ToArray();
        if (required.Length > 0) issues.Add("Map required source columns: " + string.Join(", ", required) + ". Missing values are not fabricated.");
        fields.Add(new("Mapping", required.Length == 0 && mapping.Count > 0 ? ImportInferenceConfidence.Certain : ImportInferenceConfidence.Missing,
            mapping.Count > 0 ? string.Join("; ", mapping.Select(pair => pair.Key + " ← " + pair.Value)) : "No unambiguous column mapping is available."));
        if (rows.Length == 0) issues.Add("No complete data rows were available in the bounded sample. Header suggestions still require an event preview.");

        // Every identifier-like header must hold one nonblank value across the sample. Values here
        // are compared untrimmed, unlike in Uniform, and zero rows always fail this check.
        var identifiers = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var header in headers.Where(x => Normalize(x) is "symbol" or "ticker" or "instrumentid" or "securitycode" or "code" or "issuecode" or "localcode" or "stocksymbol"))
        {
            var distinct = rows.Select(row => row[Array.IndexOf(headers, header)]).Distinct(StringComparer.Ordinal).ToArray();
            if (distinct.Length == 1 && !string.IsNullOrWhiteSpace(distinct[0])) identifiers.Add(header, distinct[0]);
            else issues.Add("Source identifier " + header + " is mixed or missing. Review the source mapping.");
        }
        // The hash covers only the sampled bytes, not the whole file. Issues are deduplicated by
        // ordinal text, keeping the first occurrence.
        return new ImportInferenceResult(path, length, write, bytes.Length, rows.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)),
            headers.ToArray(), new ReadOnlyDictionary<string, string>(mapping), symbol, currency, inferredKind, vendor, timestampRule, syntax,
            interval, stamp, delimiter, fields.ToArray(), issues.Distinct(StringComparer.Ordinal).ToArray())
        { SourceIdentifiers = identifiers.Count == 0 ? null : identifiers };
    }

    /// <summary>
    /// Keeps ASCII letters and digits, lowercased: "Bid_Px_00" becomes "bidpx00" and "Open Time"
    /// becomes "opentime". All other characters are dropped.
    /// </summary>
    private static string Normalize(string value) =>
        new(value.Where(char.IsAsciiLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Pools trimmed values from every matching column. It returns a value only when exactly one
    /// distinct nonempty value appears. No matching column or no rows yields null without an issue;
    /// anything else yields null plus an issue.
    /// </summary>
    private static string? Uniform(string[] headers, string[][] rows, string[] aliases, out string? issue)
    {
        issue = null;
        var columns = headers.Select((header, index) => (header, index)).Where(pair => aliases.Contains(Normalize(pair.header), StringComparer.Ordinal)).ToArray();
        if (columns.Length == 0 || rows.Length == 0) return null;
        var values = columns.SelectMany(pair => rows.Select(row => row[pair.index].Trim())).Distinct(StringComparer.Ordinal).ToArray();
        if (values.Length == 1 && values[0].Length > 0) return values[0];
        issue = "Sampled " + string.Join(", ", columns.Select(pair => pair.header)) + " values conflict or are missing. Split mixed sources or declare the intended source mapping explicitly.";
        return null;
    }

    /// <summary>
    /// Strips a known extension, then takes a leading token of up to 12 letters or digits,
    /// optionally followed by "/" or "." and three letters. Example: "EURUSD_M1.csv" gives
    /// "EURUSD". Generic words such as "DATA" or "SAMPLE" give null.
    /// </summary>
    private static string? FilenameSymbol(string filename)
    {
        filename = Regex.Replace(filename, @"\.(csv(?:\.gz)?|zip|parquet|dbn\.zst)$", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var match = Regex.Match(filename, @"^(?<symbol>[A-Za-z0-9]{1,12}(?:[/.][A-Za-z]{3})?)(?=[ _.\-]|$)", RegexOptions.CultureInvariant);
        if (!match.Success) return null;
        var symbol = match.Groups["symbol"].Value.ToUpperInvariant();
        return new[] { "DATA", "TICKS", "TRADES", "QUOTES", "BARS", "HISTORY", "PRICES", "EXPORT", "JQUANTS", "DATABENTO", "TIMESTAMP", "SAMPLE" }.Contains(symbol, StringComparer.Ordinal) ? null : symbol;
    }

    /// <summary>
    /// True only for a header normalizing to "timestamp", a path with "ctrader" as a separated
    /// token, and exactly the six OHLCV-plus-timestamp headers in any order.
    /// </summary>
    private static bool IsCTraderBarProfile(string path, string[] headers, string? timestampHeader) =>
        timestampHeader is not null && Normalize(timestampHeader) == "timestamp" &&
        Regex.IsMatch(path.Replace('\\', '/'), @"(?:^|[/_. -])ctrader(?:[/_. -]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) &&
        headers.Select(Normalize).Order(StringComparer.Ordinal).SequenceEqual(new[] { "close", "high", "low", "open", "timestamp", "volume" }, StringComparer.Ordinal);

    /// <summary>
    /// Removes "/" and "_" before checking. "xau_usd" gives (XAU, USD). "USDUSD", "USDXAU" and
    /// seven-letter values give null.
    /// </summary>
    private static (string Base, string Quote)? CurrencyPair(string symbol)
    {
        var value = symbol.Replace("/", "", StringComparison.Ordinal).Replace("_", "", StringComparison.Ordinal).ToUpperInvariant();
        if (value.Length != 6 || !Currencies.Contains(value[..3]) && !PreciousMetals.Contains(value[..3]) || !Currencies.Contains(value[3..]) || value[..3] == value[3..]) return null;
        return (value[..3], value[3..]);
    }

    /// <summary>
    /// Appends the time cell only when a time header is given; an index of -1 marks its absence.
    /// </summary>
    private static string[] Values(string[] headers, string[][] rows, string header, string? timeHeader)
    {
        var index = Array.IndexOf(headers, header);
        var timeIndex = timeHeader is null ? -1 : Array.IndexOf(headers, timeHeader);
        return rows.Select(row => row[index].Trim() + (timeIndex < 0 ? "" : " " + row[timeIndex].Trim())).ToArray();
    }

    /// <summary>
    /// Takes a header already passed through Normalize, so "epoch_us" arrives as "epochus". The
    /// plural-looking "timestamps" means seconds here.
    /// </summary>
    private static TimestampTextFormat? EpochFormat(string header) => header switch
    {
        "timestampns" or "epochns" => TimestampTextFormat.UnixNanoseconds,
        "timestampus" or "epochus" => TimestampTextFormat.UnixMicroseconds,
        "timestampms" or "epochms" => TimestampTextFormat.UnixMilliseconds,
        "timestamps" or "epochs" => TimestampTextFormat.UnixSeconds,
        _ => null,
    };

    /// <summary>
    /// Tokens are letter runs from the path and the header. For example, "USDJPY_JST.csv" yields
    /// the token "JST". The literal "Asia/Tokyo" is searched only in the path. Finding both a Tokyo
    /// clue and a UTC or GMT clue returns two zones, which callers treat as a conflict.
    /// </summary>
    private static string[] ZoneHints(string path, string? header)
    {
        var tokens = Regex.Split(path + " " + header, @"[^A-Za-z]+", RegexOptions.CultureInvariant);
        var zones = new List<string>();
        if (tokens.Contains("JST", StringComparer.OrdinalIgnoreCase) || path.Contains("Asia/Tokyo", StringComparison.OrdinalIgnoreCase)) zones.Add("Asia/Tokyo");
        if (tokens.Contains("UTC", StringComparer.OrdinalIgnoreCase) || tokens.Contains("GMT", StringComparer.OrdinalIgnoreCase)) zones.Add("UTC");
        return zones.ToArray();
    }

    /// <summary>
    /// Collects interval clues from the path, then checks them against sampled spacing. "_15m" adds
    /// 15 minutes, "1h" one hour and "30s" thirty seconds. A number preceded by a letter, as in
    /// "M1", is ignored.
    /// </summary>
    private static long? InferInterval(string path, string[] values, TimestampFormatInference? syntax, out string evidence, out bool ambiguous)
    {
        ambiguous = false;
        var hints = new List<long>();
        foreach (Match match in Regex.Matches(path, @"(?<![A-Za-z0-9])(?<n>[1-9][0-9]{0,4})\s*(?<u>min(?:ute)?s?|hours?|hrs?|seconds?|secs?|s|m|h)(?![A-Za-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            var n = long.Parse(match.Groups["n"].Value, CultureInfo.InvariantCulture);
            var u = match.Groups["u"].Value.ToLowerInvariant();
            hints.Add(n * (u.StartsWith('h') ? TimeSpan.TicksPerHour : u.StartsWith('m') ? TimeSpan.TicksPerMinute : TimeSpan.TicksPerSecond));
        }
        // The words minute, daily and hourly add one minute, one day or one hour.
        if (Regex.IsMatch(path, @"(?<![A-Za-z0-9])(minute|daily|hourly)(?![A-Za-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            foreach (Match match in Regex.Matches(path, @"(?<![A-Za-z0-9])(minute|daily|hourly)(?![A-Za-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                hints.Add(match.Value.Equals("daily", StringComparison.OrdinalIgnoreCase) ? TimeSpan.TicksPerDay : match.Value.Equals("hourly", StringComparison.OrdinalIgnoreCase) ? TimeSpan.TicksPerHour : TimeSpan.TicksPerMinute);
        // Repeated identical clues count once, so "1h" together with "hourly" is not a conflict.
        hints = hints.Distinct().ToList();
        var gaps = Array.Empty<long>();
        // Only the spacing matters here, so offset or UTC parsing is used without the source zone.
        // Gaps are the tick differences between consecutive sampled values.
        if (syntax?.Format is { } format && syntax.Issue is null && values.Length >= 2)
        {
            var spacingRule = new TimestampRule(syntax.HasExplicitOffset is true ? TimestampMode.ExplicitOffset : TimestampMode.Utc)
                { TextFormat = format, AllowDateOnly = syntax.DateOnly };
            try
            {
                var parsed = values.Select(value => DataProtocol.Timestamp(value, spacingRule)).ToArray();
                gaps = parsed.Skip(1).Select((value, index) => (value - parsed[index]).Ticks).ToArray();
            }
            catch (Exception error) when (error is ArgumentException or FormatException or OverflowException)
            {
                evidence = "Sample timestamps cannot establish a bar interval: " + error.Message;
                return null;
            }
        }
        // Conflict cases: two distinct clues, any gap of zero or less, or a clue that does not
        // divide every gap. With a 15-minute clue, gaps of 15 and 30 minutes pass, while a
        // 20-minute gap fails.
        if (hints.Count > 1 || gaps.Any(delta => delta <= 0) || (hints.Count == 1 && gaps.Any(delta => delta % hints[0] != 0)))
        {
            ambiguous = true; evidence = "Interval clues conflict with each other or with sampled timestamp spacing. Declare the true source interval."; return null;
        }
        // A single clue is accepted even when no gaps could be measured.
        if (hints.Count == 1)
        {
            evidence = $"Filename/path declares {TimeSpan.FromTicks(hints[0])}; {gaps.Length} sampled positive gaps are compatible. Confirm source interval; missing bars can enlarge observed gaps.";
            return hints[0];
        }
        // Without clues, at least three gaps are needed, the smallest must occur twice, and every
        // gap must be a multiple of it. Gaps of 60, 60 and 120 seconds give 60 seconds; gaps of
        // 60, 120 and 180 give null.
        if (gaps.Length >= 3 && gaps.Min() is var minimum && gaps.Count(delta => delta == minimum) >= 2 && gaps.All(delta => delta % minimum == 0))
        {
            evidence = $"Smallest repeated sampled spacing is {TimeSpan.FromTicks(minimum)}. This is a suggestion; sparse data can conceal a shorter native interval.";
            return minimum;
        }
        evidence = "No reliable source interval clue; enter the native bar duration. Observed sparse gaps alone are insufficient.";
        return null;
    }

    /// <summary>
    /// Required keys plus timeOfDay, plus extras for each kind. Close-time keys are allowed only
    /// for bars stamped ExplicitOpenClose.
    /// </summary>
    private static IEnumerable<string> Allowed(DataKind kind, BarStamp? stamp)
    {
        IEnumerable<string> value = Required(kind).Concat(["timeOfDay"]);
        return kind switch
        {
            DataKind.Bar when stamp == BarStamp.ExplicitOpenClose => value.Concat(["closeTimestamp", "closeTimeOfDay"]),
            DataKind.Trade => value.Append("volume"),
            DataKind.Quote => value.Concat(["bidSize", "askSize"]),
            DataKind.Information => value.Concat(["sourceUrl", "metricsJson"]),
            _ => value,
        };
    }

    private static string[] Required(DataKind kind) => kind switch
    {
        DataKind.Bar => ["timestamp", "open", "high", "low", "close", "volume"],
        DataKind.Quote => ["timestamp", "bid", "ask"],
        DataKind.Trade => ["timestamp", "price"],
        DataKind.FxRate => ["timestamp", "rate"],
        DataKind.Information => ["timestamp", "provider", "eventId", "category", "headline", "publishedUtc", "snapshotFetchedUtc", "timingBasis"],
        DataKind.StockSplit => ["timestamp", "actionId", "ratio"],
        DataKind.DividendEntitlement => ["timestamp", "actionId", "amountPerUnit", "payableAtUtc"],
        _ => ["timestamp"],
    };

    /// <summary>
    /// Binary DBN sources are not read at all; they return a result that carries only a single
    /// issue. A ZIP with exactly one CSV member selects it, and otherwise the caller must name a
    /// member from the listing exactly.
    /// </summary>
    public static Task<ImportInferenceResult> InspectAsync(
        string sourcePath, DataFormat format, string? archiveEntry = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            var source = Absolute(sourcePath);
            cancellationToken.ThrowIfCancellationRequested();
            var beforeLocal = Stamp(source);
            if (format is DataFormat.DbnZstd)
                return Analyze(source, beforeLocal.Length, beforeLocal.Write, [], [], null, [],
                    ["Read the pinned local decoder's preview to infer binary columns; filename hints alone do not define its schema."]);
            if (format == DataFormat.ZipCsv)
            {
                var entries = DataCatalog.ListCsvArchiveEntries(source, cancellationToken);
                if (archiveEntry is null && entries.Length == 1) archiveEntry = entries[0];
                if (archiveEntry is null || !entries.Contains(archiveEntry, StringComparer.Ordinal))
                    throw new InvalidDataException("Choose one exact CSV member before inspecting a ZIP archive.");
            }
            using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan);
            // The gzip and ZIP readers leave input open, so the outer using statement alone
            // disposes the file stream.
            byte[] bytes = format switch
            {
                DataFormat.Csv => Prefix(input, cancellationToken),
                DataFormat.CsvGzip => WithGzip(),
                DataFormat.ZipCsv => WithZip(),
                _ => throw new ArgumentOutOfRangeException(nameof(format)),
            };
            byte[] WithGzip()
            {
                using var gzip = new GZipStream(input, CompressionMode.Decompress, true);
                return Prefix(gzip, cancellationToken);
            }
            byte[] WithZip()
            {
                using var archive = new ZipArchive(input, ZipArchiveMode.Read, true);
                using var member = archive.GetEntry(archiveEntry!)!.Open();
                return Prefix(member, cancellationToken);
            }
            // A different length or write time after reading throws, so the sample and its stamp
            // describe the same file state.
            var local = Stamp(source);
            if (local.Length != beforeLocal.Length || local.Write != beforeLocal.Write) throw new IOException("Source changed during bounded inspection. Choose or inspect it again.");
            return Decode(source, beforeLocal.Length, beforeLocal.Write, bytes);
        }, cancellationToken);
    }

    /// <summary>
    /// Reads the payload file as plain bytes and checks that it stays unchanged. The result then
    /// carries the source path with the source's own length and write time.
    /// </summary>
    public static Task<ImportInferenceResult> InspectPayloadAsync(
        string payloadPath, string sourcePath, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            var payload = Absolute(payloadPath);
            var source = Absolute(sourcePath);
            var sourceBefore = Stamp(payload);
            using var input = new FileStream(payload, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan);
            var bytes = Prefix(input, cancellationToken);
            var after = Stamp(payload);
            if (after.Length != sourceBefore.Length || after.Write != sourceBefore.Write) throw new IOException("Preview payload changed during inspection.");
            var original = Stamp(source);
            return Decode(source, original.Length, original.Write, bytes);
        }, cancellationToken);
    }

    /// <summary>
    /// Rejects relative paths instead of resolving them against the working directory. GetFullPath
    /// then normalizes segments such as "..".
    /// </summary>
    private static string Absolute(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Inspection requires an absolute file path.");
        return Path.GetFullPath(path);
    }

    private static (long Length, DateTimeOffset Write) Stamp(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("Import source is missing.", path);
        return (info.Length, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero));
    }

    /// <summary>
    /// Loops because Read may return fewer bytes than requested. A result of full length means the
    /// stream may hold more.
    /// </summary>
    private static byte[] Prefix(Stream input, CancellationToken token)
    {
        var value = new byte[MaximumSampleBytes];
        var count = 0;
        while (count < value.Length)
        {
            token.ThrowIfCancellationRequested();
            var read = input.Read(value, count, value.Length - count);
            if (read == 0) break;
            count += read;
        }
        return value[..count];
    }

    /// <summary>
    /// An FF FE or FE FF start marks UTF-16 and is rejected before decoding.
    /// </summary>
    private static ImportInferenceResult Decode(string source, long length, DateTimeOffset write, byte[] bytes)
    {
        if (bytes.Length >= 2 && ((bytes[0] is 255 && bytes[1] is 254) || (bytes[0] is 254 && bytes[1] is 255)))
            throw new InvalidDataException("This source is UTF-16. Convert it to UTF-8 before import; its encoding is not guessed.");
        var strict = new UTF8Encoding(false, true);
        var decoder = strict.GetDecoder();
        var characters = new char[strict.GetMaxCharCount(bytes.Length)];
        // The decoder throws on invalid UTF-8. It flushes only for a short sample, so a multi-byte
        // character cut at the sample limit is held back instead of rejected.
        decoder.Convert(bytes, characters, bytes.Length < MaximumSampleBytes, out _, out var charactersUsed, out _);
        var text = new string(characters, 0, charactersUsed).TrimStart('\uFEFF');
        var candidates = new List<(char Delimiter, string[][] Rows)>();
        // A separator qualifies when the header has more than one field and every row width fits
        // CsvOptionalColumns. Rows shorter than optional.Length get empty trailing fields.
        foreach (var separator in new[] { ',', '\t', ';', '|' })
        {
            try
            {
                var parsed = Records(text, separator, bytes.Length == MaximumSampleBytes);
                if (parsed.Length == 0 || parsed[0].Length <= 1) continue;
                var optional = CsvOptionalColumns.FromHeader(parsed[0]);
                if (!parsed.All(row => CsvOptionalColumns.CompatibleWidth(row.Length, optional))) continue;
                var padded = parsed.Select(row => row.Length == optional.Length ? row : row.Concat(Enumerable.Repeat("", optional.Length - row.Length)).ToArray()).ToArray();
                candidates.Add((separator, padded));
            }
            catch (InvalidDataException) { }
        }
        // Exactly one fitting separator is required. A one-column file fits none, and an ambiguous
        // sample is reported without headers.
        if (candidates.Count != 1)
            return Analyze(source, length, write, bytes, [], null, [],
                [candidates.Count == 0 ? "No consistent delimited header/sample was found. Select and check the source delimiter and header." :
                    "Several delimiters fit the sample. Select the source delimiter explicitly."]);
        var (delimiter, rows) = candidates[0];
        // Semicolon and pipe are detected only so the issue can name them. Analysis then proceeds
        // without headers.
        if (delimiter is not ('\t' or ','))
            return Analyze(source, length, write, bytes, [], null, [],
                ["This source appears to use " + (delimiter == ';' ? "semicolon" : "pipe") + " separators. The current importer supports comma or tab; convert the separator without changing numeric values first."]);
        var headers = rows[0];
        // Headers differing only in case pass this check, but they normalize alike and so raise a
        // several-columns issue in Analyze.
        if (headers.Any(string.IsNullOrWhiteSpace) || headers.Distinct(StringComparer.Ordinal).Count() != headers.Length)
            throw new InvalidDataException("Source header names must be nonempty and unique.");
        return Analyze(source, length, write, bytes, headers, delimiter, rows[1..], []);
    }

    /// <summary>
    /// Quote-aware record splitter. quoted means inside quotes, closed means a closing quote was
    /// just seen, and started means the field has begun. When truncated is true, the trailing
    /// partial record is dropped and an open quote is not an error.
    /// </summary>
    private static string[][] Records(string text, char delimiter, bool truncated)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        var closed = false;
        var started = false;
        void AddField()
        {
            // Caps each record at 128 fields.
            if (row.Count >= 128) throw new InvalidDataException("Inspection exceeds 128 columns.");
            row.Add(field.ToString()); field.Clear(); closed = false; started = false;
        }
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // A doubled quote inside quotes is one literal quote.
                if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; } else { quoted = false; closed = true; } }
                else field.Append(c);
            }
            else if (c == delimiter) AddField();
            else if (c is '\n' or '\r')
            {
                // CRLF ends one record; a lone CR or LF also ends one. A blank line yields a
                // record with one empty field.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                AddField(); rows.Add(row.ToArray()); row.Clear();
                // Stops at 65 records, the header plus 64 data rows.
                if (rows.Count >= 65) return rows.ToArray();
            }
            else
            {
                // After a closing quote, only a delimiter or line end may follow.
                if (closed) throw new InvalidDataException("Unexpected text after a quoted field.");
                if (c == '"') { if (started) throw new InvalidDataException("A quote occurs inside an unquoted field."); quoted = true; started = true; }
                else { field.Append(c); started = true; }
            }
            // Checked after each character, so an oversized field fails as soon as it passes 8192
            // characters.
            if (field.Length > 8192) throw new InvalidDataException("Inspection field exceeds 8192 characters.");
        }
        if (!truncated)
        {
            if (quoted) throw new InvalidDataException("Unterminated quoted field.");
            // In a complete sample, a last line without a line break still counts as a record.
            if (started || closed || row.Count > 0) { AddField(); rows.Add(row.ToArray()); }
        }
        return rows.ToArray();
    }
}
