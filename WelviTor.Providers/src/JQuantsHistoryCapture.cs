/*
 * Collects one history download for a single issue code, checks each provider row before keeping
 * it, and then writes the kept rows as one normalized CSV file. JSON pages pass through ReadPage,
 * which parses and scans the whole body and sends each data row to ReadMinute or ReadInformation
 * by request kind; trade CSV lines pass through ReadTrade into the optional spool. The minute and
 * information lists, the unique set and MetricLabels live for the whole capture, so duplicate and
 * label-collision checks span every page. WriteCsvAsync runs after all input is read and picks its
 * header and row layout from the request kind. The row limit is checked after each JSON row, and
 * the output size is checked after writing.
 */
using System.Text.Json;

namespace WelviTor.Providers;

internal sealed class JQuantsHistoryCapture
{
    /// <summary>
    /// Kept one-minute bars from all pages, in arrival order; they are sorted by open time only
    /// when written.
    /// </summary>
    private readonly List<MinuteRow> minutes = [];
    private readonly List<InfoRow> information = [];
    /// <summary>
    /// Identity set shared across pages: minute bars add their formatted open stamp, and
    /// information kinds add the "Kind:Code:DiscNo" id.
    /// </summary>
    private readonly HashSet<string> unique = new(StringComparer.Ordinal);
    /// <summary>
    /// Top-level fields of a Fundamentals row that are skipped when collecting metrics, so
    /// identifiers and period fields never become metrics even if their text parses as a number.
    /// </summary>
    private static readonly HashSet<string> MetadataFields = new(
        ["Code", "DiscNo", "DiscDate", "DiscTime", "DocType", "CurPerType",
            "CurPerSt", "CurPerEn", "CurFYSt", "CurFYEn", "NxtFYSt", "NxtFYEn"],
        StringComparer.Ordinal);

    private JQuantsHistoryRequest request;
    private DateTimeOffset fetchedUtc;
    /// <summary>
    /// Trade ticks are stored here instead of in a list; ReadTrade and the trade branch of
    /// WriteCsvAsync throw a Storage error when it is null.
    /// </summary>
    private JQuantsTradeSpool? spool;

    public JQuantsHistoryCapture(JQuantsHistoryRequest request,
        DateTimeOffset fetchedUtc, JQuantsTradeSpool? tradeSpool = null)
    {
        this.request = request;
        this.fetchedUtc = fetchedUtc;
        spool = tradeSpool;
        // Maps each stored metric key to the exact provider property name it came from, for all
        // information rows of the capture.
        MetricLabels = new SortedDictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Counts every row seen, including excluded rows and a row that then fails validation.
    /// </summary>
    internal long SourceRows { get; private set; }
    internal long ExcludedRows { get; private set; }
    /// <summary>
    /// Sums all three stores, so the ReadPage limit also counts trades already in the spool.
    /// </summary>
    internal long ImportedRows => minutes.Count + (spool?.Count ?? 0) + information.Count;
    internal SortedDictionary<string, string> MetricLabels { get; }

    /// <summary>
    /// Returns the next pagination token, or null when the page is the last; the caller keeps
    /// requesting pages until null.
    /// </summary>
    internal string? ReadPage(byte[] body, string secret)
    {
        using var document = Parse(body, secret);
        var root = document.RootElement;
        if (!root.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.Array)
            throw JQuantsProtocol.Error("Response", "The provider did not return a data array.");
        foreach (var row in data.EnumerateArray())
        {
            ++SourceRows;
            // A foreign issue code aborts the page here, while ReadTrade only counts such lines as
            // excluded.
            if (Text(row, "Code", 5) != request.Code)
                throw JQuantsProtocol.Error("Response", "A row belongs to a different issue.");
            if (request.Kind == JQuantsHistoryKind.MinuteBars) ReadMinute(row);
            else ReadInformation(row);
            // Checked after each kept row, so reading stops as soon as the total passes
            // MaximumSelectedRows.
            if (ImportedRows > JQuantsHistoryProtocol.MaximumSelectedRows)
                throw JQuantsProtocol.Error("Limit", "Too many selected rows; narrow the date range.");
        }
        // A missing key and a JSON null both end paging.
        if (!root.TryGetProperty("pagination_key", out var token) ||
            token.ValueKind == JsonValueKind.Null) return null;
        if (token.ValueKind != JsonValueKind.String)
            throw JQuantsProtocol.Error("Response", "Invalid pagination token.");
        var value = token.GetString()!;
        // An empty token also ends paging, while one over 4096 characters or containing control
        // characters is rejected.
        if (value.Length == 0) return null;
        if (value.Length > 4096 ||
            value.Any(char.IsControl))
            throw JQuantsProtocol.Error("Response", "Invalid pagination token.");
        return value;
    }

    internal void ReadTrade(string line, IReadOnlyDictionary<string, int> columns,
        string secret, CancellationToken token)
    {
        // The raw line is checked for the secret before anything else, including the row count.
        if (line.Contains(secret, StringComparison.Ordinal))
            throw JQuantsProtocol.Error("Response", "A provider row echoed credential material.");
        ++SourceRows;
        // Only the Code cell is decoded here, so lines for other issues are counted as excluded
        // without validating their other cells.
        if (TradeCode(line, columns["Code"]) != request.Code)
        {
            ++ExcludedRows;
            return;
        }
        // Cell throws when the header map lacks the column or this row is shorter than its index.
        var cells = SplitCsv(line);
        string Cell(string name) => columns.TryGetValue(name, out var index) && index < cells.Length
            ? cells[index]
            : throw JQuantsProtocol.Error("Response", "The trade CSV row is incomplete.");
        // The code is compared again on the fully split row, and a mismatch is again excluded, not
        // rejected.
        if (Cell("Code") != request.Code)
        {
            ++ExcludedRows;
            return;
        }
        var day = Day(Cell("Date"));
        // Trades outside the requested dates are excluded; minute bars in the same case throw
        // instead.
        if (day < request.From || day > request.Through)
        {
            ++ExcludedRows;
            return;
        }
        // The time is read as JST, so "09:00:00.5" becomes 00:00:00.5 UTC on the same day.
        var timestamp = Local(day, Cell("Time"), ["HH:mm:ss.ffffff", "HH:mm:ss.FFFFFFF", "HH:mm:ss"]);
        if (timestamp > fetchedUtc)
            throw JQuantsProtocol.Error("Response", "A trade timestamp is later than capture time.");
        var id = Cell("TransactionId");
        // The id must be 1 to 32 ASCII digits.
        if (id.Length < 1 || id.Length > 32 || id.Any(c => c is < '0' or > '9'))
            throw JQuantsProtocol.Error("Response", "Trade transaction IDs must be bounded numeric strings.");
        var price = Decimal(Cell("Price"));
        var volume = Decimal(Cell("TradingVolume"));
        // A volume of 100.0 passes because truncating leaves it unchanged, while 100.5 fails.
        if (price <= 0 || volume <= 0 || decimal.Truncate(volume) != volume)
            throw JQuantsProtocol.Error("Response", "A trade requires a positive price and positive whole-share volume.");
        var distinction = Cell("SessionDistinction");
        if (distinction is not ("01" or "02"))
            throw JQuantsProtocol.Error("Response", "Unknown J-Quants trade session.");
        (spool ?? throw JQuantsProtocol.Error("Storage", "Selected trade storage is unavailable."))
            .Add(day.DayNumber, timestamp, id.TrimStart('0').PadLeft(32, '0'), price, volume, token);
    }

    /// <summary>
    /// Walks the line while tracking quote state; the index equal to the line length acts as a
    /// final delimiter, so the last field is also checked.
    /// </summary>
    private static string TradeCode(string line, int wanted)
    {
        // Only the selected Code is decoded before the remaining selected cells
        // receive strict validation, keeping malformed rows outside scope invisible.
        int fieldStart = 0, field = 0; bool quoted = false;
        for (int i = 0; i <= line.Length; i++)
        {
            if (i < line.Length && line[i] == '"')
            {
                // Inside quotes, a doubled quote is an escaped quote, so both characters are
                // skipped without toggling.
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { ++i; continue; }
                quoted = !quoted;
            }
            if (i != line.Length && (line[i] != ',' || quoted)) continue;
            if (field == wanted)
            {
                // The raw field slice goes through SplitCsv so that the strict quoting rules apply
                // to it, and malformed quoting throws there.
                var cells = SplitCsv(line[fieldStart..i]);
                if (cells.Length != 1)
                    throw JQuantsProtocol.Error("Response", "Invalid issue-code CSV field.");
                return cells[0];
            }
            ++field; fieldStart = i + 1;
        }
        // Reached when the line has fewer fields than the wanted index requires.
        throw JQuantsProtocol.Error("Response", "The trade CSV row has no issue code.");
    }

    private void ReadMinute(JsonElement row)
    {
        // Unlike trades and disclosures, a minute bar outside the requested dates aborts the read.
        var day = Day(Text(row, "Date", 10));
        if (day < request.From || day > request.Through)
            throw JQuantsProtocol.Error("Response", "A minute lies outside the requested dates.");
        var open = Local(day, Text(row, "Time", 5), ["HH:mm"]);
        // Each bar covers one minute: a bar opening at 14:59 JST closes at 15:00 JST (06:00 UTC),
        // and it is rejected if that is later than the fetch time, so a bar still forming is never
        // kept.
        var close = open.AddMinutes(1);
        if (close > fetchedUtc)
            throw JQuantsProtocol.Error("Response", "A minute bar is not complete at capture time.");
        if (!unique.Add(JQuantsHistoryProtocol.Stamp(open)))
            throw JQuantsProtocol.Error("Response", "Duplicate minute interval.");
        var o = Numeric(row, "O"); var h = Numeric(row, "H");
        var l = Numeric(row, "L"); var c = Numeric(row, "C");
        var v = Numeric(row, "Vo");
        // Open and low must be positive, high must be at least open, close and low, low must be at
        // most open and close, and volume may be zero.
        if (o <= 0m || h < o || h < c || l <= 0m || l > o || l > c || h < l || v < 0m)
            throw JQuantsProtocol.Error("Response", "Minute OHLC or volume is inconsistent.");
        minutes.Add(new MinuteRow(open, close, o, h, l, c, v));
    }

    /// <summary>
    /// The time and duplicate checks run before the date filter, so a duplicate disclosure throws
    /// even when it lies outside the range.
    /// </summary>
    private void ReadInformation(JsonElement row)
    {
        var publicationDay = Day(Text(row, "DiscDate", 10));
        var published = Local(publicationDay, Text(row, "DiscTime", 16),
            ["HH:mm:ss", "HH:mm", "HH:mm:ss.FFFFFFF"]);
        if (published > fetchedUtc)
            throw JQuantsProtocol.Error("Response", "A disclosure is later than capture time.");
        var disclosure = Text(row, "DiscNo", 64);
        // Enum names are concatenated, so kind Fundamentals, code 12345 and DiscNo 001 give
        // "Fundamentals:12345:001".
        var id = request.Kind + ":" + request.Code + ":" + disclosure;
        if (!unique.Add(id)) throw JQuantsProtocol.Error("Response", "Duplicate disclosure identity.");
        if (publicationDay < request.From || publicationDay > request.Through)
        {
            ++ExcludedRows;
            return;
        }
        var headline = Text(row, "DocType", 256);
        // For non-statement kinds the row itself supplies the metrics; financial statements read
        // the nested FS object.
        JsonElement values = row;
        if (request.Kind == JQuantsHistoryKind.FinancialStatements &&
            !row.TryGetProperty("FS", out values))
            throw JQuantsProtocol.Error("Response", "Financial statement fields are missing.");
        if (values.ValueKind != JsonValueKind.Object)
            throw JQuantsProtocol.Error("Response", "Financial statement fields must be an object.");
        var metrics = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var property in values.EnumerateObject())
        {
            if (request.Kind == JQuantsHistoryKind.Fundamentals && MetadataFields.Contains(property.Name)) continue;
            if (request.Kind == JQuantsHistoryKind.FinancialStatements && property.Name.EndsWith(", DEI", StringComparison.Ordinal)) continue;
            // Only string and number values are considered, and text that does not parse as a
            // float is skipped, so "-" is ignored while "1.5e3" goes on to exact decimal
            // conversion.
            var raw = property.Value.ValueKind is JsonValueKind.String ? property.Value.GetString() :
                property.Value.ValueKind is JsonValueKind.Number ? property.Value.GetRawText() : null;
            if (string.IsNullOrEmpty(raw) || !double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _)) continue;
            var value = Decimal(raw);
            // Financial keys are provider statement labels and may be long.
            // Preserve the exact label, but key the store by a stable digest.
            string label;
            // Statement keys are always "fs_" plus the first 40 hash characters; other names are
            // kept when they have at most 64 characters and otherwise become "summary_" plus 40
            // hash characters.
            string key = request.Kind == JQuantsHistoryKind.FinancialStatements
                ? "fs_" + JQuantsProtocol.Hash(System.Text.Encoding.UTF8.GetBytes(property.Name))[..40]
                : property.Name.Length <= 64 ? property.Name
                    : "summary_" + JQuantsProtocol.Hash(System.Text.Encoding.UTF8.GetBytes(property.Name))[..40];
            // The label map spans all rows, so one key later seen with a different name throws.
            if (MetricLabels.TryGetValue(key, out label) && label != property.Name)
                throw JQuantsProtocol.Error("Response", "Financial metric name collision.");
            MetricLabels[key] = property.Name;
            if (!metrics.TryAdd(key, value))
                throw JQuantsProtocol.Error("Response", "Duplicate financial metric.");
        }
        // Metrics are split into rows of at most 64: 130 metrics give (130+63)/64 = 3 rows of 64,
        // 64 and 2, and zero metrics still give one row with an empty map.
        var segments = Math.Max(1, (metrics.Count + 63) / 64);
        for (var segment = 0; segment < segments; segment++)
        {
            var keys = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
            foreach (var pair in metrics.Skip(segment * 64).Take(64)) keys.Add(pair.Key, pair.Value);
            // The segment number is appended as four digits, such as ":0000", and the headline
            // gets " · metrics 2/3" only when there are several segments.
            information.Add(new InfoRow(published, id + ":" + segment.ToString("D4", System.Globalization.CultureInfo.InvariantCulture),
                request.Kind + " " + request.Code + " " + headline + " · " + disclosure +
                    (segments > 1 ? " · metrics " + (segment + 1) + "/" + segments : ""), keys));
        }
    }

    internal async Task WriteCsvAsync(string path, CancellationToken token)
    {
        // CreateNew makes the call fail when the file already exists.
        await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // UTF-8 without a BOM that throws on invalid characters, with "\n" line endings.
        await using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false, true), 65536)
        { NewLine = "\n" };
        if (request.Kind == JQuantsHistoryKind.MinuteBars)
        {
            await writer.WriteLineAsync("timestamp,closeTimestamp,open,high,low,close,volume");
            // Minute rows hold only stamps and numbers and are written without quoting.
            foreach (var bar in minutes.OrderBy(x => x.OpenUtc))
            {
                token.ThrowIfCancellationRequested();
                await writer.WriteLineAsync(string.Join(",", [
                    JQuantsHistoryProtocol.Stamp(bar.OpenUtc), JQuantsHistoryProtocol.Stamp(bar.CloseUtc),
                    JQuantsProtocol.Number(bar.Open), JQuantsProtocol.Number(bar.High),
                    JQuantsProtocol.Number(bar.Low), JQuantsProtocol.Number(bar.Close),
                    JQuantsProtocol.Number(bar.Volume)]));
            }
        }
        else if (request.Kind == JQuantsHistoryKind.TradeTicks)
        {
            await writer.WriteLineAsync("timestamp,price,volume");
            // The spool writes its own rows after this header.
            await (spool ?? throw JQuantsProtocol.Error("Storage", "Selected trade storage is unavailable."))
                .WriteCsvAsync(writer, token).ConfigureAwait(false);
        }
        else
        {
            await writer.WriteLineAsync("timestamp,provider,eventId,category,headline,sourceUrl,publishedUtc,snapshotFetchedUtc,timingBasis,metricsJson");
            // Ordering by time and then by id keeps the segments of one disclosure together in
            // order.
            foreach (var item in information.OrderBy(x => x.Published).ThenBy(x => x.Id, StringComparer.Ordinal))
            {
                token.ThrowIfCancellationRequested();
                // The first column is the fetch time in snapshot mode and the publication time
                // otherwise; every field goes through Escape, and sourceUrl is left empty.
                var snapshot = request.Availability == HistoryAvailabilityMode.SnapshotFetchedUtc;
                await writer.WriteLineAsync(string.Join(",", new[] {
                    JQuantsHistoryProtocol.Stamp(snapshot ? fetchedUtc : item.Published), "JQuantsV2",
                    item.Id, "Financial", item.Headline, "", JQuantsHistoryProtocol.Stamp(item.Published),
                    JQuantsHistoryProtocol.Stamp(fetchedUtc), snapshot ? "SnapshotFetched" : "PublicationApproximation",
                    System.Text.Json.JsonSerializer.Serialize(item.Metrics, JQuantsProtocol.JsonOptions)
                }.Select(Escape)));
            }
        }
        await writer.FlushAsync(token);
        // The size is checked against the stream length only after all rows are flushed.
        if (writer.BaseStream.Length > JQuantsHistoryProtocol.MaximumCsvBytes)
            throw JQuantsProtocol.Error("Limit", "Normalized data exceeds two GiB; narrow the range.");
    }

    /// <summary>
    /// The caller owns and disposes the returned document; it is disposed here when the tree walk
    /// throws.
    /// </summary>
    internal static JsonDocument Parse(byte[] body, string secret)
    {
        // Searching the raw text finds the secret as written, and CheckJson then searches the
        // decoded strings, which also catches escaped forms.
        if (System.Text.Encoding.UTF8.GetString(body).Contains(secret, StringComparison.Ordinal))
            throw JQuantsProtocol.Error("Response", "A provider response echoed credential material.");
        JsonDocument document;
        try
        {
            // A depth above 32 makes parsing fail, and that failure is reported as invalid JSON.
            document = JsonDocument.Parse(body, new JsonDocumentOptions
            {
                MaxDepth = 32,
            });
        }
        catch (JsonException)
        {
            throw JQuantsProtocol.Error("Response", "The provider returned invalid JSON.");
        }
        try
        {
            CheckJson(document.RootElement, secret);
            return document;
        }
        catch
        {
            document.Dispose();
            throw;
        }
    }

    private static void CheckJson(JsonElement element, string secret)
    {
        if (element.ValueKind == JsonValueKind.String &&
            element.GetString()!.Contains(secret, StringComparison.Ordinal))
            throw JQuantsProtocol.Error("Response", "A provider response echoed credential material.");
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Repeated property names in one object are rejected, so a lookup by name cannot pick
            // one of several values.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name) || property.Name.Contains(secret, StringComparison.Ordinal))
                    throw JQuantsProtocol.Error("Response", "Duplicate or unsafe provider JSON fields.");
                CheckJson(property.Value, secret);
            }
        }
        if (element.ValueKind == JsonValueKind.Array)
            foreach (var child in element.EnumerateArray()) CheckJson(child, secret);
    }
    /// <summary>
    /// The value must be a JSON string, so a code sent as a JSON number fails here; it must also be
    /// non-empty, at most maximum characters long and free of control characters.
    /// </summary>
    internal static string Text(JsonElement row, string key, int maximum)
    {
        if (!row.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String ||
            string.IsNullOrEmpty(value.GetString()) || value.GetString()!.Length > maximum ||
            value.GetString()!.Any(char.IsControl))
            throw JQuantsProtocol.Error("Response", "A required provider text field is missing or invalid: " + key + ".");
        return value.GetString()!;
    }

    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted, with invariant culture.
    /// </summary>
    internal static DateOnly Day(string value)
        => DateOnly.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var day)
                ? day : throw JQuantsProtocol.Error("Response", "Invalid provider date.");

    internal static DateTimeOffset Local(DateOnly day, string time, string[] formats)
    {
        if (!TimeOnly.TryParseExact(time, formats, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var clock))
            throw JQuantsProtocol.Error("Response", "Invalid JST time.");
        // A fixed +09:00 offset is applied and then converted to UTC, so 08:00 becomes 23:00 UTC
        // on the previous day.
        return new DateTimeOffset(day.ToDateTime(clock), TimeSpan.FromHours(9)).ToUniversalTime();
    }

    private static decimal Numeric(JsonElement row, string name)
    {
        // Only JSON number tokens are accepted here; numeric strings are rejected.
        if (!row.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
            throw JQuantsProtocol.Error("Response", "A required provider number is absent or invalid.");
        try { return HistoryJson.Decimal(value); }
        catch (Exception exception) when (exception is ArgumentException or FormatException or
            OverflowException or HistoryDownloadException)
        { throw JQuantsProtocol.Error("Response", "A provider number is not exactly representable; no rounding was applied."); }
    }

    private static decimal Decimal(string value)
    {
        // Inputs longer than 128 characters are refused before parsing.
        if (value.Length > 128)
            throw JQuantsProtocol.Error("Response", "A provider number exceeds the supported size.");
        try
        {
            // The text is parsed as a JSON value and converted by HistoryJson.Decimal; the listed
            // parse and conversion exceptions become one Response error.
            using var document = JsonDocument.Parse(value);
            return HistoryJson.Decimal(document.RootElement);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or
            FormatException or OverflowException or HistoryDownloadException)
        { throw JQuantsProtocol.Error("Response", "A provider number is not exactly representable; no rounding was applied."); }
    }

    /// <summary>
    /// Always quotes the value and doubles inner quotes, so a"b becomes "a""b".
    /// </summary>
    private static string Escape(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Strict splitter: a quote may only start a field, only a comma may follow a closing quote,
    /// and a doubled quote inside quotes is a literal quote. So "a,b",c gives two cells, ab"c
    /// throws, an empty line gives one empty cell and a trailing comma adds an empty last cell.
    /// </summary>
    internal static string[] SplitCsv(string line)
    {
        var cells = new List<string>(); var value = new System.Text.StringBuilder(); var quoted = false; var closed = false;
        for (int index = 0; index < line.Length; index++)
        {
            var ch = line[index];
            if (quoted && ch == '"')
            {
                if (index + 1 < line.Length && line[index + 1] == '"') { value.Append('"'); ++index; }
                else { quoted = false; closed = true; }
            }
            else if (!quoted && ch == ',') { cells.Add(value.ToString()); value.Clear(); closed = false; }
            else if (closed) throw JQuantsProtocol.Error("Response", "Characters follow a closed CSV field.");
            else if (ch == '"') { if (value.Length != 0) throw JQuantsProtocol.Error("Response", "A CSV quote must start its field."); quoted = true; }
            else value.Append(ch);
        }
        // A quote opened but never closed before the end of the line is rejected.
        if (quoted) throw JQuantsProtocol.Error("Response", "Unterminated CSV quote.");
        cells.Add(value.ToString()); return [.. cells];
    }

    /// <summary>
    /// Times are stored in UTC, and the close is always one minute after the open.
    /// </summary>
    private sealed record MinuteRow(DateTimeOffset OpenUtc, DateTimeOffset CloseUtc, decimal Open,
        decimal High, decimal Low, decimal Close, decimal Volume);
    /// <summary>
    /// Each row holds one segment of at most 64 metrics, keyed as stored in MetricLabels.
    /// </summary>
    private sealed record InfoRow(DateTimeOffset Published, string Id, string Headline,
        SortedDictionary<string, decimal> Metrics);
}
