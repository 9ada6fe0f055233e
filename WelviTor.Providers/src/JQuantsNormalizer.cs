/*
 * Collects daily price records from one or more JSON response pages and turns them into CSV bytes.
 * Each ReadPage call first scans the page for the credential and for duplicate properties, then
 * checks the root shape, then passes every record to ReadRow. ReadRow checks the record against
 * the request's code and date range and stores it in a map sorted by date. The caller keeps
 * calling with the returned pagination key until it gets null. Days whose raw fields are all null
 * are stored as null entries, listed by SkippedDates and left out of Csv, which reflects only the
 * pages read so far.
 */
using System.Text;
using System.Text.Json;
using WelviTor.Data;

namespace WelviTor.Providers;

internal sealed class JQuantsNormalizer
{
    /// <summary>
    /// ReadRow compares record codes to Code by exact string equality, so the request should carry
    /// the normalized five-character code that Snapshot produces.
    /// </summary>
    private JQuantsDailyRequest _request;
    /// <summary>
    /// Keyed by trading date, so Csv emits rows in date order whatever order pages arrive in. A
    /// null value marks a day whose raw fields were all null, and the key set also drives duplicate
    /// detection across pages.
    /// </summary>
    private readonly SortedDictionary<DateOnly, DailyRow?> _rows = new();
    public JQuantsNormalizer(JQuantsDailyRequest request) { _request = request; }
    internal int SourceRows => _rows.Count;
    /// <summary>
    /// Counts only days with a bar, so SourceRows minus ImportedRows equals SkippedDates.Length.
    /// </summary>
    internal int ImportedRows => _rows.Values.Count(row => row is not null);
    /// <summary>
    /// Record count of the most recent page's data array, skipped days included.
    /// </summary>
    internal int LastPageRows { get; private set; }
    internal DateOnly[] SkippedDates => _rows.Where(pair => pair.Value is null).Select(pair => pair.Key).ToArray();
    /// <summary>
    /// Returns UTF-8 without a byte-order mark, and the encoder throws on invalid characters
    /// instead of substituting them. Each bar gets an opening stamp at 09:00 and a closing stamp at
    /// 15:00 or 15:30 local time, both converted to UTC by Timestamp.
    /// </summary>
    internal byte[] Csv(CancellationToken token)
    {
        var builder = new StringBuilder("timestamp,closeTimestamp,open,high,low,close,volume\n");
        foreach (var item in _rows)
        {
            token.ThrowIfCancellationRequested();
            // Null entries are skipped here, so non-trading days never become bars.
            if (item.Value is not { } row) continue;
            // The TSE research session closes 15:00 before 2024-11-05 and 15:30 from then on.
            var closingMinute = item.Key >= new DateOnly(2024, 11, 5) ? 30 : 0;
            builder.Append(JQuantsProtocol.Timestamp(item.Key, 9, 0)).Append(',')
                .Append(JQuantsProtocol.Timestamp(item.Key, 15, closingMinute)).Append(',')
                .Append(JQuantsProtocol.Number(row.Open)).Append(',')
                .Append(JQuantsProtocol.Number(row.High)).Append(',')
                .Append(JQuantsProtocol.Number(row.Low)).Append(',')
                .Append(JQuantsProtocol.Number(row.Close)).Append(',')
                .Append(JQuantsProtocol.Number(row.Volume)).Append('\n');
        }
        return new UTF8Encoding(false, true).GetBytes(builder.ToString());
    }
    /// <summary>
    /// Reads one response page and returns its pagination key, or null on the last page. A null
    /// secret (re-verification of a stored page) skips the credential scan.
    /// </summary>
    internal string? ReadPage(byte[] body, string? secret, CancellationToken token)
    {
        // Scans the raw bytes before parsing, so an echoed credential is caught even outside
        // string values. CheckTree then catches copies hidden by JSON escape sequences, which this
        // literal search cannot see.
        if (secret is not null && Encoding.UTF8.GetString(body).Contains(secret, StringComparison.Ordinal)) throw JQuantsProtocol.Error("SecretEcho", "The provider response echoed the credential; no response was retained.");
        JsonDocument document;
        try { document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 64 }); }
        catch (JsonException) { throw JQuantsProtocol.Error("Response", "The provider returned invalid JSON."); }
        using (document)
        {
            // Runs before any row is read, so a duplicate property or an echoed secret anywhere in
            // the tree rejects the page before _rows changes.
            CheckTree(document.RootElement, secret, token);
            if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) throw JQuantsProtocol.Error("Response", "The provider did not return a data array.");
            LastPageRows = data.GetArrayLength();
            foreach (var row in data.EnumerateArray()) ReadRow(row);
            // The count includes skipped days as well as bars, across every page read so far.
            if (_rows.Count > JQuantsProtocol.MaximumRows) throw JQuantsProtocol.Error("Limit", "Daily history exceeds 20,000 rows.");
            // A missing, null or empty key ends pagination; for example, a pagination_key of ""
            // returns null just like an absent property.
            if (!document.RootElement.TryGetProperty("pagination_key", out var key) || key.ValueKind == JsonValueKind.Null || key.ValueKind == JsonValueKind.String && key.GetString()!.Length == 0) return null;
            // A non-string key, a key over 4096 characters, or one containing control characters
            // is rejected rather than placed into the next request URI.
            if (key.ValueKind != JsonValueKind.String || key.GetString()!.Length > 4096 || key.GetString()!.Any(char.IsControl)) throw JQuantsProtocol.Error("Response", "Invalid pagination token.");
            return key.GetString();
        }
    }
    /// <summary>
    /// Checks one record and adds it under its date. All six raw fields must be present, and they
    /// must be either all numbers or all null; all null records the day as skipped. Adjusted fields
    /// may be absent only under the Raw basis.
    /// </summary>
    private void ReadRow(JsonElement row)
    {
        if (row.ValueKind != JsonValueKind.Object) throw JQuantsProtocol.Error("Response", "Every daily record must be an object.");
        var dateElement = Required(row, "Date");
        var codeElement = Required(row, "Code");
        if (dateElement.ValueKind != JsonValueKind.String || !DateOnly.TryParseExact(dateElement.GetString(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day))
            throw JQuantsProtocol.Error("Response", "A daily record has an invalid trading date.");
        if (codeElement.ValueKind != JsonValueKind.String || codeElement.GetString() != _request.Code) throw JQuantsProtocol.Error("Response", "A daily record does not match the requested issue code.");
        if (day < _request.From || day > _request.Through) throw JQuantsProtocol.Error("Response", "A daily record lies outside the requested trading dates.");
        // Also catches repeats across pages, because _rows persists between ReadPage calls.
        if (_rows.ContainsKey(day)) throw JQuantsProtocol.Error("Response", "Duplicate issue/date records occurred within or across response pages.");
        var values = new[] { "O", "H", "L", "C", "Vo", "Va" }.Select(name => NullableNumber(Required(row, name))).ToArray();
        var missing = values.Count(value => value is null);
        // Example: O null but H a number gives missing = 1 of 6, which is rejected.
        if (missing != 0 && missing != values.Length) throw JQuantsProtocol.Error("Response", "Daily raw prices, volume and value must be either all present or all null.");
        var adjustedNames = new[] { "AdjO", "AdjH", "AdjL", "AdjC", "AdjVo" };
        var adjusted = new decimal?[adjustedNames.Length];
        for (var i = 0; i < adjustedNames.Length; i++)
        {
            if (!row.TryGetProperty(adjustedNames[i], out var value))
            {
                if (_request.PriceBasis == PriceBasis.ProviderAdjusted) throw JQuantsProtocol.Error("Response", "ProviderAdjusted requires every adjusted OHLC and volume field.");
                continue;
            }
            adjusted[i] = NullableNumber(value);
            // Raw volume/value availability is already fixed above; adjusted fields must
            // follow exactly the same day-level availability convention.
            if ((missing == values.Length) == adjusted[i].HasValue) throw JQuantsProtocol.Error("Response", "Adjusted field availability contradicts the raw trading record.");
        }
        if (missing == values.Length) { _rows.Add(day, null); return; } // non-trading date is surfaced separately, outside bars.csv
        // Raw prices are checked even when the adjusted basis is selected.
        ValidatePrices(values[0]!.Value, values[1]!.Value, values[2]!.Value, values[3]!.Value, values[4]!.Value);
        // ValidatePrices allows zero volume, so the strict positivity of raw volume and value is
        // enforced separately here.
        if (values[4] <= 0m || values[5] <= 0m) throw JQuantsProtocol.Error("Response", "A non-null daily raw trading volume and value must be strictly positive.");
        var selected = _request.PriceBasis == PriceBasis.Raw ? values : adjusted;
        if (selected.Take(5).Any(value => value is null)) throw JQuantsProtocol.Error("Response", "Selected price and volume fields cannot be null on a trading row.");
        var output = new DailyRow(selected[0]!.Value, selected[1]!.Value, selected[2]!.Value, selected[3]!.Value, selected[4]!.Value);
        // Re-checks the chosen values, since adjusted prices are not checked anywhere else.
        ValidatePrices(output.Open, output.High, output.Low, output.Close, output.Volume);
        _rows.Add(day, output);
    }
    private static void ValidatePrices(decimal open, decimal high, decimal low, decimal close, decimal volume)
    {
        // Example: O 100, H 105, L 99, C 101 passes, while H 100 with C 101 fails because the high
        // is below the close.
        if (open <= 0m || high <= 0m || low <= 0m || close <= 0m || volume < 0m || high < low || high < open || high < close || low > open || low > close)
            throw JQuantsProtocol.Error("Response", "Daily OHLC or nonnegative-volume invariants are invalid.");
    }
    private static JsonElement Required(JsonElement row, string name) => row.TryGetProperty(name, out var value) ? value : throw JQuantsProtocol.Error("Response", "A required daily field is missing: " + name + ".");
    /// <summary>
    /// Builds the decimal from the number's raw text. It moves the decimal point by any exponent
    /// and strips trailing fractional zeros. Example: 1.2300e2 gives exponent 2, scale 4 − 2 = 2
    /// and digits 12300; stripping leaves digits 123 with scale 0, so it returns 123.
    /// </summary>
    private static decimal? NullableNumber(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Null) return null;
        if (element.ValueKind != JsonValueKind.Number) throw JQuantsProtocol.Error("Response", "Daily numeric fields must be JSON numbers or null.");
        var raw = element.GetRawText();
        if (raw.Length > 128) throw JQuantsProtocol.Error("Response", "A decimal value is too long.");
        var exponentIndex = raw.IndexOfAny(['e', 'E']);
        var exponent = 0;
        if (exponentIndex >= 0)
        {
            // Bounding the exponent to ±100, together with the 128-character text limit, keeps the
            // zero padding for a negative scale small.
            if (!int.TryParse(raw.AsSpan(exponentIndex + 1), System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out exponent) || exponent is < -100 or > 100)
                throw JQuantsProtocol.Error("Response", "A decimal exponent is outside the exact supported range.");
            raw = raw[..exponentIndex];
        }
        var negative = raw.StartsWith('-');
        if (negative) raw = raw[1..];
        var dot = raw.IndexOf('.');
        var scale = (dot < 0 ? 0 : raw.Length - dot - 1) - exponent;
        var digits = raw.Replace(".", "", StringComparison.Ordinal).TrimStart('0');
        // Digit strings that are all zeros, such as 0.000 or -0, return plain zero and drop the
        // sign.
        if (digits.Length == 0) return 0m;
        while (scale > 0 && digits.EndsWith('0')) { digits = digits[..^1]; scale--; }
        // Decimal holds at most 28 fractional digits, so the check runs after trailing zeros are
        // stripped. Example: 1.50e-28 gives digits 150 with scale 30, stripped to 15 with scale
        // 29, which throws.
        if (scale > 28) throw JQuantsProtocol.Error("Response", "A decimal value cannot be represented exactly.");
        if (scale < 0) digits += new string('0', -scale);
        else if (scale > 0)
        {
            // Example: 0.05 has digits 5 and scale 2; it is padded to 005 and then split as 0.05.
            if (digits.Length <= scale) digits = new string('0', scale + 1 - digits.Length) + digits;
            digits = digits.Insert(digits.Length - scale, ".");
        }
        return DataProtocol.ExactDecimal((negative ? "-" : "") + digits);
    }
    /// <summary>
    /// Walks every element recursively. It rejects property names repeated within one object and
    /// any property name or decoded string value that contains the secret. Recursion depth is
    /// bounded by the MaxDepth of 64 used when parsing.
    /// </summary>
    internal static void CheckTree(JsonElement element, string? secret, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw JQuantsProtocol.Error("Response", "Duplicate JSON object properties are not permitted.");
                if (secret is not null && property.Name.Contains(secret, StringComparison.Ordinal)) throw JQuantsProtocol.Error("SecretEcho", "The provider response echoed the credential; no response was retained.");
                CheckTree(property.Value, secret, token);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        { foreach (var child in element.EnumerateArray()) CheckTree(child, secret, token); }
        else if (element.ValueKind == JsonValueKind.String && secret is not null && element.GetString()!.Contains(secret, StringComparison.Ordinal)) throw JQuantsProtocol.Error("SecretEcho", "The provider response echoed the credential; no response was retained.");
    }
    private sealed record DailyRow(decimal Open, decimal High, decimal Low, decimal Close, decimal Volume);
}
