namespace WelviTor.Engine;

/// <summary>Semantic order lifecycle notification.</summary>
/// <param name="Order">Snapshot of the order after the transition.</param>
/// <param name="Kind">Reason for the transition.</param>
/// <param name="Timestamp">Market event timestamp of the transition, if any.</param>
/// <param name="EventOrdinal">Arrival ordinal of the originating event.</param>
/// <param name="Reason">Optional reason text, such as a rejection reason.</param>
public sealed record OrderUpdate(
    PendingOrder Order,
    OrderUpdateKind Kind,
    DateTimeOffset? Timestamp,
    long EventOrdinal,
    string? Reason = null);

/// <summary>Immutable fill notification forwarded to sinks.</summary>
public sealed record ExecutionFill(
    long OrderId,
    DateTimeOffset Timestamp,
    long EventSequence,
    long EventOrdinal,
    string Symbol,
    OrderSide Side,
    decimal Quantity,
    decimal Price,
    decimal Commission);
