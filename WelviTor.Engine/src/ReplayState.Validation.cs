namespace WelviTor.Engine;

internal sealed partial class ReplayState
{
    /// <summary>
    /// Refuses an order whose fill could not be booked on the net trading position: a bracket on
    /// a grown position needs one label owner, and the position plus every pending order on the
    /// same side must stay representable. orderId is the order itself, so its own quantity is not
    /// counted twice.
    /// </summary>
    internal void ValidateTradingIntent(string symbol, OrderSide side, decimal quantity,
        StrategyOrderOptions? options, long? orderId = null)
    {
        if (!Enum.IsDefined(side)) throw new ArgumentOutOfRangeException(nameof(side));
        // Without net-position tracking no order carries labels or protection.
        if (tradingPositions is null) return;
        tradingPositions.TryGetValue(symbol, out var position);
        var existing = position?.Quantity ?? 0;
        var delta = side == OrderSide.Buy ? quantity : -quantity;
        var pending = Orders.Where(o => o.Symbol == symbol && o.Side == side && o.Id != orderId &&
            o.ProtectionPositionId is null).Sum(o => o.RemainingQuantity);
        _ = checked(existing + delta + (side == OrderSide.Buy ? pending : -pending));
        // Adding to an open position keeps one owner only with the same label; a bracket already
        // on the position, or declared by this order, then could not be held.
        var grows = existing != 0 && Math.Sign(existing) == Math.Sign(delta);
        var declares = options is { StopLossPips: not null } or { TakeProfitPips: not null };
        if (grows && (Protected(position!) || declares) && !SameLabel(position!, options))
            throw new ArgumentException(
                "Mixed or unknown net position cannot own a protective bracket. Add to it with its own label, or close it first.");
    }

    /// <summary>
    /// Auction-only orders need explicit JPX auction data. On a JPX auction instrument only market
    /// and limit orders are matched, limits must lie on the session's tick grid, and an
    /// opening-auction limit must reach an eligible session before its opening print.
    /// </summary>
    internal void ValidateJpxOrder(InstrumentDefinition instrument, OrderSide side, decimal quantity,
        OrderType type, decimal? limitPrice, TimeInForce timeInForce, StrategyOrderOptions? options)
    {
        if (instrument.ExecutionFeedMode != ExecutionFeedMode.JpxAuction)
        {
            if (timeInForce == TimeInForce.OpeningAuction)
                throw new NotSupportedException("Opening-auction orders require explicit JPX auction replay data.");
            return;
        }
        if (type is not (OrderType.Market or OrderType.Limit))
            throw new NotSupportedException("JPX auction replay matches only market and limit orders.");
        if (options is { StopLossPips: not null } or { TakeProfitPips: not null })
            throw new NotSupportedException("JPX auction replay has no stop matching for pip protection.");
        var book = JpxBook(instrument.Symbol);
        if (book.Session is not { } session)
            throw new InvalidOperationException("Wait for the JPX session reference before submitting orders.");
        if (limitPrice is { } price && (price <= 0 || price % JpxPriceGrid.Tick(price, session.SmallTick) != 0))
            throw new ArgumentException("Limit price is off the session's JPX tick grid.", nameof(limitPrice));
        if (timeInForce != TimeInForce.OpeningAuction) return;
        if (type != OrderType.Limit)
            throw new NotSupportedException("Opening-auction orders must be strict limits.");
        if (!session.Eligible)
            throw new InvalidOperationException("JPX session is not eligible for opening-auction entry: " + (session.BlockReason ?? "no reason given") + ".");
        if (book.OpeningSeen)
            throw new InvalidOperationException("The opening auction of this session has already printed.");
    }
}
