/*
 * Holds one day of euro reference rates parsed from an XML feed and converts a fixed 600,000 JPY
 * amount into another currency. DownloadAsync fetches the feed and passes the text to Parse.
 * LoadAsync defaults to DownloadAsync but can be reassigned to change where rates come from.
 * YenEquivalent refuses rates that are dated in the future, older than seven days, or missing.
 */
using System.Net.Http;
using System.Xml;
using System.Xml.Linq;

namespace WelviTor.Desktop;

/// <summary>
/// Memory-only current official EUR reference rates for downloadable stock defaults compared with
/// the user's 600,000 JPY account policy.  This is not a broker entitlement or live balance.
/// </summary>
internal sealed record ExecutionStockDefaultRates(
    DateOnly Date, IReadOnlyDictionary<string, decimal> PerEuro)
{
    internal const string Source = "https://www.ecb.europa.eu/stats/eurofxref/eurofxref-daily.xml";
    internal static Func<Task<ExecutionStockDefaultRates>> LoadAsync { get; set; } = DownloadAsync;

    internal decimal YenEquivalent(string currency, DateTimeOffset now)
    {
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        // The age check compares the rate date against the UTC calendar day of now, not local
        // time.
        if (Date > today || today.DayNumber - Date.DayNumber > 7
            || !PerEuro.TryGetValue("JPY", out var yen) || yen <= 0m
            || !PerEuro.TryGetValue(currency, out var quote) || quote <= 0m)
            throw new InvalidDataException("A current reference rate is unavailable for this account currency.");
        // Cross rate via the euro, rounded down to cents. Example: USD 1.08 and JPY 162 give
        // 600000 × 1.08 / 162 = 4000.00; a raw 4125.678 would become 4125.67.
        return Math.Floor(600000m * quote / yen * 100m) / 100m;
    }

    internal static ExecutionStockDefaultRates Parse(string xml)
    {
        using var source = new StringReader(xml);
        // DTDs are rejected, no external resolver is used, and input is capped at 64 KiB of
        // characters.
        using var reader = XmlReader.Create(source, new() {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64 * 1024
        });
        var document = XDocument.Load(reader);
        XNamespace ns = "http://www.ecb.int/vocabulary/2002-08-01/eurofxref";
        // Single throws if there is no Cube with a time attribute, or more than one.
        var day = document.Descendants(ns + "Cube").Single(element => element.Attribute("time") is not null);
        var date = DateOnly.ParseExact((string?)day.Attribute("time")!, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);
        // Rates are per euro, so EUR is seeded as 1. Add throws on a repeated currency, including
        // a feed entry for EUR.
        var map = new Dictionary<string, decimal>(StringComparer.Ordinal) { ["EUR"] = 1m };
        foreach (var element in day.Elements(ns + "Cube")) {
            var currency = (string?)element.Attribute("currency") ?? "";
            if (currency.Length != 3 || currency.Any(c => c is < 'A' or > 'Z'))
                throw new InvalidDataException("Invalid currency.");
            // Only digits and a decimal point are accepted; signs, exponents, separators and
            // whitespace fail to parse.
            var rate = decimal.Parse((string?)element.Attribute("rate") ?? "",
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture);
            if (rate <= 0m) throw new InvalidDataException("Invalid reference rate.");
            map.Add(currency, rate);
        }
        return new(date, map);
    }

    static async Task<ExecutionStockDefaultRates> DownloadAsync()
    {
        // The timeout and the 64 KiB response cap bound a slow or oversized download; the client
        // is disposed after each call.
        using var client = new HttpClient {
            Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 64 * 1024
        };
        return Parse(await client.GetStringAsync(Source).ConfigureAwait(false));
    }
}
