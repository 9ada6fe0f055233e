/*
 * Converts a fixed 1,000,000 JPY starting cash into other currencies through a static table of
 * units per euro, and builds the user-facing text for that amount. Amount normalizes the code,
 * looks it up and crosses through the JPY entry. Description reuses Amount for every code except
 * JPY.
 */
using System.Globalization;

namespace WelviTor.Studio;

/// <summary>
/// Shared starting capital for account-scale simulations. ECB euro reference rates are
/// 2026-10-30 ratios converted back to 1,000,000 JPY; they are editable estimates, never
/// a live or historical replay FX feed.
/// </summary>
public static class InitialFunding
{
    public const string ReferenceDate = "2026-10-30";
    public const string Source = "https://www.ecb.europa.eu/stats/policy_and_exchange_rates/euro_reference_exchange_rates/html/index.en.html";
    public const decimal Yen = 1_000_000m;
    /// <summary>
    /// Each value is units of that currency per one euro, so EUR is 1 and any pair is converted by
    /// dividing two entries. Keys are upper-case and compared ordinally, so callers must normalize
    /// codes first.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, decimal> PerEuro = new Dictionary<string, decimal>(StringComparer.Ordinal)
    {
        ["EUR"]=1m, ["USD"]=1.1172m, ["JPY"]=175.68m, ["CZK"]=24.353m, ["DKK"]=7.4735m, ["GBP"]=.83380m,
        ["HUF"]=366.33m, ["PLN"]=4.4038m, ["RON"]=5.3447m, ["SEK"]=10.9780m, ["CHF"]=.9194m,
        ["ISK"]=136m, ["NOK"]=10.3120m, ["TRY"]=55.8015m, ["AUD"]=1.5904m, ["BRL"]=6.0692m, ["CAD"]=1.5606m,
        ["CNY"]=7.4326m, ["HKD"]=8.7652m, ["IDR"]=20275.17m, ["ILS"]=3.4950m, ["INR"]=106.0840m, ["KRW"]=1491.76m,
        ["MXN"]=21.1237m, ["MYR"]=4.5325m, ["NZD"]=1.9823m, ["PHP"]=71.143m, ["SGD"]=1.4282m, ["THB"]=37.683m,
        ["ZAR"]=18.6455m
    };

    public static decimal? Amount(string currency)
    {
        if (!PerEuro.TryGetValue(currency.Trim().ToUpperInvariant(), out var eur)) return null;
        // Example for USD: 1,000,000 × 1.1172 / 175.68 ≈ 6359.29. JPY returns exactly 1000000.00.
        // An unknown code returns null, and a null argument throws at Trim.
        return decimal.Round(Yen * eur / PerEuro["JPY"], 2, MidpointRounding.AwayFromZero);
    }

    public static string Description(string currency)
    {
        var code = currency.Trim().ToUpperInvariant();
        // JPY gets a fixed message with no FX note. Other known codes show the amount to two
        // decimals in invariant culture. Unknown codes ask for explicit cash.
        return code == "JPY"
            ? "Default initial cash: 1000000 JPY. Editable; shared across Backtest, Optimize and Research."
            : Amount(code) is { } amount
                ? $"JPY 1000000 equivalent ≈ {amount.ToString("0.00", CultureInfo.InvariantCulture)} {code}. ECB reference {ReferenceDate}; editable estimate, not a live or historical replay FX rate."
                : "No reference FX estimate for this currency. Enter initial cash explicitly.";
    }
}
