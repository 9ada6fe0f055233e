/*
 * Immutable records describe a broker order, the command that carries it with an idempotency key
 * and optional close or sell-capacity data, and the broker's reply. JSON attributes leave unset
 * optional members out of written output. The capacity snapshot decides whether a sale fits within
 * the long holdings that are not reserved.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Execution;

public sealed record ExecutionOrder(
    string Symbol,
    OrderSide Side,
    decimal Quantity,
    OrderType Type = OrderType.Market,
    decimal? LimitPrice = null,
    decimal? StopPrice = null,
    TimeInForce TimeInForce = TimeInForce.Day,
    DateTimeOffset? ExpiresAt = null);

public sealed record ExecutionCommand(
    string IdempotencyKey,
    ExecutionCommandKind Kind,
    ExecutionOrder Order,
    string? BrokerOrderId = null
)
{
    /// <summary>
    /// A false value is left out when writing, so most commands serialize without this field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsManual { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BrokerPositionClose? PositionClose { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExecutionSellCapacitySnapshot? SellCapacityAtDecision { get; init; }
}

public sealed record ExecutionSellCapacitySnapshot(
    decimal PositionQuantity,
    decimal ReservedLongQuantity,
    decimal RequestedRemainingQuantity,
    bool IsShortSale)
{
    /// <summary>
    /// A zero requested quantity or a negative reservation makes the snapshot invalid.
    /// </summary>
    [JsonIgnore]
    public bool Valid => ReservedLongQuantity >= 0m && RequestedRemainingQuantity > 0m;

    /// <summary>
    /// With position 10 and reserved 4 this gives 6. A position of -5 clamps to 0, which is at most
    /// any valid reservation, so the result is 0.
    /// </summary>
    [JsonIgnore]
    public decimal AvailableLongQuantity => Math.Max(0m, PositionQuantity) <= ReservedLongQuantity
        ? 0m
        : PositionQuantity - ReservedLongQuantity;

    /// <summary>
    /// A short sale skips the quantity check but still needs Valid. A long sale of 7 against 6
    /// available is refused.
    /// </summary>
    [JsonIgnore]
    public bool AllowsSale => Valid && (IsShortSale || RequestedRemainingQuantity <= AvailableLongQuantity);
}

public sealed record BrokerCommandResult(
    bool Accepted,
    string? BrokerOrderId,
    string? ErrorCode = null,
    bool Unknown = false)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExecutionCommandDiagnostic? CommandDiagnostic { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StrategyOrderTiming? Timing { get; init; }
}
