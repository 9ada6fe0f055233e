using System.Text.Json;
using System.Text.Json.Serialization;
using WelviTor.Engine;

namespace WelviTor.Execution;

/// <summary>
/// Broker-side snapshot the live engine reconciles against the local ledger.
/// </summary>
public sealed record BrokerSnapshot(
    BrokerAccount Account,
    BrokerPosition[] Positions,
    BrokerOrder[] Orders,
    BrokerFill[] Fills,
    BrokerQuote[] Quotes,
    DateTimeOffset CapturedUtc,
    bool Complete,
    // Reported separately from Complete.
    bool FillsComplete,
    string? Cursor = null)
{
    // Order history for paginated sources; empty unless set.
    public BrokerOrder[] OrderHistory { get; init; } = Array.Empty<BrokerOrder>();
}

/// <summary>
/// Best bid/ask quote for a symbol. BidSize/AskSize and the conversion fields are optional
/// and are omitted from JSON output when not set.
/// </summary>
public sealed record BrokerQuote(
    string Symbol,
    decimal Bid,
    decimal Ask,
    DateTimeOffset ObservedUtc,
    bool IsDelayed = false,
    bool IsMarketOpen = true)
{
    /// <summary>
    /// Omitted from JSON when null, so a missing size cannot be told apart from an unset one after
    /// a round trip; readers must treat absence as unknown, not zero.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? BidSize { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? AskSize { get; init; }

    /// <summary>
    /// Null means no conversion was supplied and the field is dropped from output, so consumers
    /// cannot assume an implicit rate of one.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? CurrencyToAccountRate { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? ConversionObservedUtc { get; init; }

    /// <summary>
    /// Nullable rather than false, so an unset flag is left out of JSON instead of claiming the
    /// conversion was live.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsConversionDelayed { get; init; }
}

/// <summary>
/// Broker fill row.
/// </summary>
public sealed record BrokerFill(
    string FillId,
    string BrokerOrderId,
    string Symbol,
    OrderSide Side,
    decimal Quantity,
    decimal Price,
    decimal? Commission,
    DateTimeOffset TimestampUtc);
