using WelviTor.Engine;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelviTor.Execution;

/// <summary>
/// Position as reported by the broker. Positional parameters are always written to JSON, even when
/// null; only the init properties below are left out when null. A negative Quantity is not rejected
/// here.
/// </summary>
public sealed record BrokerPosition(
    string Symbol,
    decimal Quantity,
    decimal? AveragePrice,
    decimal? Mark,
    decimal? MarketValue,
    decimal? RealizedPnl = null,
    decimal? Commission = null,
    decimal? UnrealizedPnl = null)
{
    /// <summary>
    /// Broker-reported currency attached to <see cref="AveragePrice"/> and, when applicable, unrealized P&amp;L.
    /// It may differ from the account's base currency. Omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Currency { get; init; }

    /// <summary>
    /// Broker-reported currency attached to <see cref="MarketValue"/>. It may differ from <see cref="Currency"/>.
    /// Omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MarketValueCurrency { get; init; }

    /// <summary>
    /// Explicit notional exposure in the account currency where the broker provides it.
    /// Omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? NotionalExposureInAccountCurrency { get; init; }
}

/// <summary>
/// Order as reported by the broker. Status is a free string, not an enum, so any broker value
/// passes through unchanged. FilledQuantity may be null when the broker gives no fill figure.
/// </summary>
public sealed record BrokerOrder(
    string BrokerOrderId,
    string? ClientReference,
    string Symbol,
    OrderSide Side,
    OrderType Type,
    decimal Quantity,
    decimal? FilledQuantity,
    decimal? LimitPrice,
    decimal? StopPrice,
    TimeInForce TimeInForce,
    DateTimeOffset? ExpiresAt,
    string Status)
{
    // Broker-reported order-entry timestamps, serialized only when set.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? SubmittedUtc { get; init; }

    /// <summary>
    /// WhenWritingNull omits this only while unset; a set value is always written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? LastUpdatedUtc { get; init; }

    /// <summary>
    /// Explicit "sell a share you did not own" flag, so that direction need not be inferred from the side alone.
    /// Omitted from JSON whenever false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsShortSale { get; init; }
}
