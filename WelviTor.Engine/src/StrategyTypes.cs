namespace WelviTor.Engine;

/// <summary>
/// Every strategy-visible event carries its observed and, when recorded, publisher timestamps plus
/// the exchange's event identifier and every order/fill correlation id exposed by that feed.
/// </summary>
public sealed record StrategyEventStamp(
   StrategyEventSource Source,
   DateTimeOffset? ObservedAt,
   DateTimeOffset? OccurredAt = null,
   long? EventOrdinal = null,
   long? LocalOrderId = null,
   string BrokerOrderId = null,
   string BrokerFillId = null);

/// <summary>
/// Order status as a strategy sees it, with the stamp tying it to the feed event and order ids.
/// </summary>
public sealed record StrategyOrderUpdate(
   StrategyEventStamp Stamp,
   StrategyOrderUpdateKind Kind,
   string Symbol,
   OrderSide Side,
   OrderType Type,
   decimal Quantity,
   decimal? FilledQuantity = null,
   decimal? LimitPrice = null,
   decimal? StopPrice = null,
   TimeInForce TimeInForce = TimeInForce.Gtc,
   DateTimeOffset? ExpiresAt = null,
   bool? IsTriggered = null,
   string Reason = null) {
   /// <summary>
   /// Stays null until a filled quantity is known rather than assuming nothing filled.
   /// </summary>
   public decimal? RemainingQuantity => FilledQuantity is { } filled ? Quantity - filled : null;
   public StrategyOrderCommandKind? CommandKind { get; init; }
   public string CommandId { get; init; }
   public bool ReplanAfterReconciliation { get; init; }
   public StrategyOrderTiming Timing { get; init; }
}
