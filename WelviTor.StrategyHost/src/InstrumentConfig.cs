/*
 * Per-instrument settings held as an immutable record and serialized with System.Text.Json, where
 * optional members are left out of written JSON when unset.
 */
using System.Text.Json.Serialization;
using WelviTor.Engine;

namespace WelviTor.StrategyHost;

/// <summary>
/// The property: target puts JsonIgnore on the generated properties, which the positional
/// parameters alone would not carry.
/// </summary>
public sealed record InstrumentConfig(
    string Symbol,
    string Currency,
    ExecutionFeedMode ExecutionFeedMode,
    decimal? PriceTickSize = null,
    decimal? QuantityStep = null,
    decimal ContractMultiplier = 1m,
    InstrumentAccounting Accounting = InstrumentAccounting.CashEquity,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? PipSize = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ExchangeTimeZoneId = null)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JpxTickPeriod[]? JpxTickPeriods { get; init; }

    /// <summary>
    /// WhenWritingDefault drops this flag when false, so only a true value is written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool JpxRawPricesConfirmed { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? MarketOrderQuoteMaximumAgeTicks { get; init; }
}
