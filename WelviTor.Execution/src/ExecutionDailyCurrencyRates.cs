namespace WelviTor.Execution;

/// <summary>
/// One validated reference-date table whose rates are units per one EUR (including EUR=1).
/// </summary>
/// <param name="Date">The ECB reference date.</param>
/// <param name="PerEuro">Currency to EUR ratios keyed by ISO currency.</param>
public sealed record ExecutionDailyCurrencyRates(DateOnly Date, Dictionary<string, decimal> PerEuro)
{
    public const string Source = "ECB daily reference";
    public const int MaximumAgeDays = 4;
    /// <summary>
    /// Validates the table invariants.
    /// </summary>
    public void Validate()
    {
        // Every table must hold EUR at exactly 1 and between 2 and 100 upper-case three-letter
        // codes with positive rates no larger than one billion.
        if (PerEuro is null || PerEuro.Count is < 2 or > 100 || PerEuro.GetValueOrDefault("EUR") != 1m || PerEuro.Any(p => p.Key.Length != 3 || p.Key.Any(c => c is < 'A' or > 'Z') || p.Value <= 0m || p.Value > 1_000_000_000m)) throw new ExecutionException("CurrencyConversion", "The daily FX reference table is invalid.");
    }
    /// <summary>
    /// Returns the requested unit conversion when both sides exist and are fresh enough.
    /// </summary>
    public decimal? Rate(string from, string to, DateTimeOffset now)
    {
        var currentUtc = DateOnly.FromDateTime(now.UtcDateTime);
        // A table dated in the future or more than four UTC days old yields no rate; for example a
        // table dated on the 10th is still usable on the 14th but not on the 15th.
        if (Date > currentUtc || currentUtc.DayNumber - Date.DayNumber > MaximumAgeDays || !PerEuro.TryGetValue(from, out var fromPerEuro) || fromPerEuro <= 0m || !PerEuro.TryGetValue(to, out var toPerEuro) || toPerEuro <= 0m) return null;
        try
        {
            // Both rates are per euro, so USD 1.10 and GBP 0.85 give USD to GBP as 0.85 / 1.10,
            // about 0.7727.
            var value = toPerEuro / fromPerEuro;
            return value > 0m ? value : null;
        }
        catch (OverflowException) { return null; }
    }

    /// <summary>
    /// Selects only a quote-specific broker account rate.
    /// </summary>
    public static decimal? BrokerRate(BrokerQuote? quote, DateTimeOffset now, int maximumAgeMilliseconds)
        => quote?.CurrencyToAccountRate is decimal rate && rate > 0m && quote.ConversionObservedUtc is { Offset: { } offsetValue } observed && offsetValue == TimeSpan.Zero && observed <= now && quote.IsConversionDelayed == false && (now - observed).TotalMilliseconds <= maximumAgeMilliseconds ? rate : null;
}
