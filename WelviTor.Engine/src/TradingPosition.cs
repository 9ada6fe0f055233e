namespace WelviTor.Engine;

/// <summary>
/// Immutable replay-time position state captured while a strategy is handling an event.
/// </summary>
/// <param name="Id">Position id.</param>
/// <param name="Symbol">Traded symbol.</param>
/// <param name="Quantity">Signed position quantity in units; positive is long and negative is short.</param>
/// <param name="EntryPrice">Entry price (null means undefined).</param>
/// <param name="Currency">Position currency (null when unset).</param>
/// <param name="Label">Entry label.</param>
/// <param name="Comment">Optional entry comment; null when no comment is available.</param>
/// <param name="LabelState">Whether the label is a concrete strategy-owned identity or was restored without a known label.</param>
/// <param name="StopLossPips">Stop-loss distance from entry in pips (null means unset).</param>
/// <param name="TakeProfitPips">Take-profit distance from entry in pips (null means unset).</param>
/// <param name="StopLossPrice">Stop-loss price (null means unset).</param>
/// <param name="TakeProfitPrice">Take-profit price (null means unset).</param>
public sealed record TradingPositionSnapshot(
    long? Id,
    string Symbol,
    decimal Quantity,
    decimal? EntryPrice,
    string? Currency = null,
    string? Label = null,
    string? Comment = null,
    PositionLabelState LabelState = PositionLabelState.Unknown,
    decimal? StopLossPips = null,
    decimal? TakeProfitPips = null,
    decimal? StopLossPrice = null,
    decimal? TakeProfitPrice = null);

/// <summary>
/// Live position handle exposed while a strategy is handling one replay event. Persist
/// <see cref="TradingPositionSnapshot"/> if the data must outlive the current call.
/// </summary>
public sealed class TradingPosition
{
    private readonly ReplayContext context;
    /// <summary>
    /// Taken from context.EventOrdinal when the handle is built. Close compares against it to tell
    /// whether the handle still belongs to the current event.
    /// </summary>
    private readonly long observedOrdinal;
    /// <summary>
    /// Null until a close request returns an id. It is per handle, so two handles for the same
    /// position each forward their own first request.
    /// </summary>
    private long? closeRequest;

    /// <summary>
    /// The snapshot is stored as given and every property reads through it. Changes made through
    /// the context later in the event do not show up on this handle.
    /// </summary>
    internal TradingPosition(ReplayContext context, TradingPositionSnapshot snapshot)
    {
        this.context = context;
        Snapshot = snapshot;
        // Recorded after the snapshot is stored. The snapshot itself is never refreshed, so the
        // property values reflect the moment of construction.
        observedOrdinal = context.EventOrdinal;
    }

    /// <summary>Gets Snapshot.</summary>
    public TradingPositionSnapshot Snapshot { get; }
    /// <summary>Gets Id.</summary>
    public long? Id => Snapshot.Id;
    /// <summary>Gets Symbol.</summary>
    public string Symbol => Snapshot.Symbol;
    /// <summary>Gets Quantity.</summary>
    public decimal Quantity => Snapshot.Quantity;

    /// <summary>Gets EntryPrice.</summary>
    public decimal? EntryPrice => Snapshot.EntryPrice;

    /// <summary>Gets Currency.</summary>
    public string? Currency => Snapshot.Currency;

    /// <summary>Gets Label.</summary>
    public string? Label => Snapshot.Label;
    /// <summary>Gets Comment.</summary>
    public string? Comment => Snapshot.Comment;
    /// <summary>Gets whether <see cref="Label"/> is concrete or an explicitly restored unknown marker.</summary>
    public PositionLabelState LabelState => Snapshot.LabelState;
    /// <summary>Gets StopLossPips.</summary>
    public decimal? StopLossPips => Snapshot.StopLossPips;
    /// <summary>Gets TakeProfitPips.</summary>
    public decimal? TakeProfitPips => Snapshot.TakeProfitPips;

    /// <summary>Gets StopLossPrice.</summary>
    public decimal? StopLossPrice => Snapshot.StopLossPrice;

    /// <summary>Gets TakeProfitPrice.</summary>
    public decimal? TakeProfitPrice => Snapshot.TakeProfitPrice;

    /// <summary>Derived from Quantity: Buy when >= 0, Sell when &lt; 0.</summary>
    public OrderSide Side =>
        Quantity >= 0m ? OrderSide.Buy : OrderSide.Sell;

    /// <summary>Modifies this member.</summary>
    /// <param name="value">Requested value.</param>
    /// <returns>The result of this operation.</returns>
    public bool ModifyTakeProfitPips(double? value) => ModifyTakeProfitPipsDecimal(TradingNumericValue.ToDecimal(value, "value"));

    /// <summary>Modifies this member.</summary>
    /// <param name="value">Requested value.</param>
    /// <returns>The result of this operation.</returns>
    public bool ModifyStopLossPips(double? value) => ModifyStopLossPipsDecimal(TradingNumericValue.ToDecimal(value, "value"));

    /// <summary>Modifies this member.</summary>
    /// <param name="value">Requested value.</param>
    /// <returns>The result of this operation.</returns>
    public bool ModifyTakeProfitPipsDecimal(decimal? value) => context.ModifyPositionProtectionPart(this, value, takeProfit: true);

    /// <summary>Modifies this member.</summary>
    /// <param name="value">Requested value.</param>
    /// <returns>The result of this operation.</returns>
    public bool ModifyStopLossPipsDecimal(decimal? value) => context.ModifyPositionProtectionPart(this, value, takeProfit: false);
    /// <summary>Requests closing this position; repeated calls return the first request.</summary>
    /// <returns>The result of this operation.</returns>
    public long? Close()
    {
        // Close is guarded by the event ordinal captured at construction, so a handle kept past
        // the event it was read in throws instead of closing whatever the replay now holds.
        // Reading Positions again during the current event yields a fresh handle with the current
        // ordinal.
        if (context.EventOrdinal != observedOrdinal)
            throw new InvalidOperationException("This position handle belongs to an earlier event. Read Positions again before closing.");
        // The ??= caches the first request id, so a repeated Close on the same handle returns that
        // id without calling CloseTradingPosition again. A null result is not cached, so a call
        // that returned null is attempted again next time. The guard above runs first, so even a
        // cached id is not returned from a later event.
        return closeRequest ??= context.CloseTradingPosition(this);
    }

}

/// <summary>
/// Live pending-order handle exposed while a strategy is handling one replay event.
/// Persist <see cref="Snapshot"/> if the data must outlive the current call.
/// </summary>
public sealed class TradingPendingOrder
{
    /// <summary>
    /// Cancel and the protection changes all go through this context, keyed by the snapshot's order
    /// id.
    /// </summary>
    private readonly ReplayContext context;

    /// <summary>
    /// Unlike TradingPosition, this handle records no event ordinal. Cancel and the modify calls
    /// pass only Id to the context, so nothing here checks that the handle is still from the
    /// current event.
    /// </summary>
    internal TradingPendingOrder(ReplayContext context, PendingOrder snapshot)
    {
        this.context = context;
        Snapshot = snapshot;
    }

    /// <summary>Gets Snapshot.</summary>
    public PendingOrder Snapshot { get; }
    /// <summary>Gets Id.</summary>
    public long Id => Snapshot.Id;
    /// <summary>Gets Symbol.</summary>
    public string Symbol => Snapshot.Symbol;
    /// <summary>Gets Side.</summary>
    public OrderSide Side => Snapshot.Side;
    /// <summary>Gets Type.</summary>
    public OrderType Type => Snapshot.Type;
    /// <summary>Gets Quantity.</summary>
    public decimal Quantity => Snapshot.Quantity;
    /// <summary>Gets HasFilledQuantity.</summary>
    public bool HasFilledQuantity => Snapshot.HasFilledQuantity;
    /// <summary>Gets FilledQuantityOrNull.</summary>
    public decimal? FilledQuantityOrNull => Snapshot.FilledQuantityOrNull;
    /// <summary>Gets RemainingQuantityOrNull.</summary>
    public decimal? RemainingQuantityOrNull => Snapshot.RemainingQuantityOrNull;
    /// <summary>Gets FilledQuantity.</summary>
    public decimal FilledQuantity => Snapshot.FilledQuantity;
    /// <summary>Gets RemainingQuantity.</summary>
    public decimal RemainingQuantity => Snapshot.RemainingQuantity;
    /// <summary>Gets Label.</summary>
    public string? Label => Snapshot.Label;
    /// <summary>Gets Comment.</summary>
    public string? Comment => Snapshot.Comment;
    /// <summary>Gets StopLossPips.</summary>
    public decimal? StopLossPips => Snapshot.StopLossPips;
    /// <summary>Gets TakeProfitPips.</summary>
    public decimal? TakeProfitPips => Snapshot.TakeProfitPips;
    /// <summary>Gets LimitPrice.</summary>
    public decimal? LimitPrice => Snapshot.LimitPrice;
    /// <summary>Gets StopPrice.</summary>
    public decimal? StopPrice => Snapshot.StopPrice;
    /// <summary>Gets TimeInForce.</summary>
    public TimeInForce TimeInForce => Snapshot.TimeInForce;
    /// <summary>Gets ExpiresAt.</summary>
    public DateTimeOffset? ExpiresAt => Snapshot.ExpiresAt;

    /// <summary>Modifies this member.</summary>
    /// <param name="value">Requested value.</param>
    /// <returns>The result of this operation.</returns>
    public bool ModifyTakeProfitPips(double? value) => ModifyTakeProfitPipsDecimal(TradingNumericValue.ToDecimal(value, "value"));

    /// <summary>Modifies this member.</summary>
    /// <param name="value">Requested value.</param>
    /// <returns>The result of this operation.</returns>
    public bool ModifyStopLossPips(double? value) => ModifyStopLossPipsDecimal(TradingNumericValue.ToDecimal(value, "value"));

    /// <summary>Modifies this member.</summary>
    /// <param name="value">Requested value.</param>
    /// <returns>The result of this operation.</returns>
    public bool ModifyTakeProfitPipsDecimal(decimal? value) => context.ModifyPendingProtectionPart(Id, value, takeProfit: true);

    /// <summary>Modifies this member.</summary>
    /// <param name="value">Requested value.</param>
    /// <returns>The result of this operation.</returns>
    public bool ModifyStopLossPipsDecimal(decimal? value) => context.ModifyPendingProtectionPart(Id, value, takeProfit: false);

    /// <summary>Cancels this pending order.</summary>
    /// <returns>The result of this operation.</returns>
    public bool Cancel() => context.CancelOrder(Id);
}

/// <summary>
/// Describes the recorded fill type.
/// </summary>
/// <param name="OrderId">Order id.</param>
/// <param name="Timestamp">Timestamp to use.</param>
/// <param name="EventSequence">Event sequence.</param>
/// <param name="EventOrdinal">Event ordinal.</param>
/// <param name="Symbol">Symbol identifier.</param>
/// <param name="Side">Side of this value.</param>
/// <param name="Quantity">Requested quantity in units.</param>
/// <param name="Price">Requested price.</param>
/// <param name="RealizedPnl">Realized Pnl value.</param>
/// <param name="Commission">Commission amount.</param>
/// <param name="Currency">Currency code.</param>
/// <param name="Label">Human-readable label.</param>
/// <param name="Comment">Optional free-form comment.</param>
public sealed record RecordedFill(
    long OrderId,
    DateTimeOffset Timestamp,
    long EventSequence,
    long EventOrdinal,
    string Symbol,
    OrderSide Side,
    decimal Quantity,
    decimal Price,
    decimal RealizedPnl,
    decimal Commission,
    string Currency,
    string? Label,
    string? Comment)
{
    /// <summary>
    /// Source order ids of position-level MAE/MFE samples whose open position
    /// this fill closed or fully reduced. Empty when the fill does not cross
    /// or fully close a previously open position.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public long[]? PositionExcursionIds { get; init; }

    /// <summary>
    /// Signed net position quantity immediately before this fill, in units.
    /// Null when this value is unavailable.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public decimal? PositionQuantityBefore { get; init; }

    /// <summary>
    /// Signed net position quantity immediately after this fill, in units.
    /// Null when this value is unavailable.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public decimal? PositionQuantityAfter { get; init; }
}
