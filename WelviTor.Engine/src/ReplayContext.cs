/*
 * ReplayContext is the single surface a strategy uses to read prices, tick grids, positions,
 * pending orders and history, and to submit, replace and cancel orders. Each member either
 * forwards to an external host backend or runs against the shared local replay state, so exactly
 * one of the two is in use per instance. Locally, orders are validated against instrument rules,
 * stored in a linked list indexed by id, announced through order notifications and then handed to
 * the engine. Derived-bar contexts share state with their parent but report a different current
 * event. A nested capture object can divert limit orders from quote callbacks into a reconcile
 * step.
 */
namespace WelviTor.Engine;

/// <summary>Broker-agnostic trading and measurement interface used by strategies.</summary>
public sealed class ReplayContext
{
    private readonly ReplayState _state;
    /// <summary>
    /// Set only on contexts made by ForDerivedBar; when present it overrides the host's current
    /// event and marks history reads as derived.
    /// </summary>
    private readonly MarketEvent? derivedObservation;
    private readonly IStrategyContextBackend? _external;
    /// <summary>
    /// Not readonly: CaptureManagedLimitOrders installs a capture here and the capture's Dispose
    /// puts back the one it replaced.
    /// </summary>
    private ManagedLimitCapture? managedLimitCapture;
    /// <summary>
    /// Maps symbol to the close request already sent during the current event, so repeated close
    /// calls in one event reuse one order id.
    /// </summary>
    private readonly Dictionary<string, long> _positionCloses = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at -1 so the first close request clears the map and stamps it with the current event
    /// ordinal.
    /// </summary>
    private long _positionCloseOrdinal = -1;

    /// <summary>
    /// Derived contexts share the parent's state, backend and active capture, but get their own
    /// empty close-request map.
    /// </summary>
    private ReplayContext(ReplayContext parent, MarketEvent observation)
    {
        _state = parent._state;
        _external = parent._external;
        derivedObservation = observation;
        managedLimitCapture = parent.managedLimitCapture;
    }

    public ExecutionFeedMode ExecutionFeed(string symbol) =>
        _external is null ? _state.Configuration.GetInstrument(symbol).ExecutionFeedMode : _external.ExecutionFeed(symbol);

    /// <summary>
    /// The bar must be a BarOpen or BarClose with the same symbol and timestamp as the current
    /// event; anything else throws before history is touched.
    /// </summary>
    public ReplayContext ForDerivedBar(MarketEvent bar)
    {
        if ((bar is not BarOpen and not BarClose) || CurrentEvent is not {} current ||
            bar.Symbol != current.Symbol || bar.Timestamp != current.Timestamp)
        {
            throw new ArgumentException("A derived bar must belong to the current symbol and observation time.", nameof(bar));
        }
        // Only local state or a history-capable backend can record the bar; for any other external
        // backend the History property would throw.
        if (_external is null || _external is IStrategyMarketHistoryBackend)
        {
            History.Observe(bar, derived: true);
        }
        return new ReplayContext(parent: this, bar);
    }

    internal bool HasExternalBackend => _external is not null;

    internal ReplayContext(ReplayState state) { _state = state; }

    private ReplayContext(IStrategyContextBackend backend)
    {
        _external = backend;
        // An external context never touches the local state; every member checks _external before
        // reaching _state.
        _state = null!;
    }

    /// <summary>Creates a strategy context backed by an external execution/data host.</summary>
    public static ReplayContext CreateExternal(IStrategyContextBackend backend) =>
        new(backend ?? throw new ArgumentNullException(nameof(backend)));

    public IReadOnlyList<string> Symbols => _external is not null ? _external.Symbols : Array.AsReadOnly(
        _state.Configuration.Instruments.Select(x => x.Symbol).ToArray());

    public decimal? PriceTickSize(string symbol)
    {
        if (_external is not null) return _external.PriceTickSize(symbol);
        // With an active JPX session book, the tick comes from the session's previous raw close
        // rather than from configuration.
        if (_state.JpxBooks.TryGetValue(symbol, out var book) && book.Session is {} session)
        { return JpxPriceGrid.Tick(session.PreviousRawClose, session.SmallTick); }
        return ReplayTickSize(symbol, null);
    }

    /// <summary>Tradable tick corresponding to one observed price level.</summary>
    public decimal? PriceTickSizeAt(string symbol, decimal price)
    {
        if (price <= 0) throw new ArgumentOutOfRangeException(nameof(price));
        if (_external is not null) return _external.PriceTickSizeAt(symbol, price);
        if (_state.JpxBooks.TryGetValue(symbol, out var book) && book.Session is {} session)
        { return JpxPriceGrid.Tick(price, session.SmallTick); }
        return ReplayTickSize(symbol, price);
    }

    /// <summary>
    /// Falls back from the configured fixed tick to the instrument's JPX tick schedule, using the
    /// given price or, when it is null, the stored reference price.
    /// </summary>
    private decimal? ReplayTickSize(string symbol, decimal? price)
    {
        var instrument = _state.Configuration.GetInstrument(symbol);
        if (instrument.JpxTickPeriods.Count == 0)
        {
            return instrument.PriceTickSize;
        }
        // Before any event has been seen and with no price, no schedule period can be chosen, so a
        // default of 0.1 or 1 is picked from the schedule's tables.
        if (price == null && _state.CurrentEvent == null)
        { return instrument.JpxTickPeriods.Any(x => x.Table == "03") ? .1m : 1m; }
        bool small = JpxTickSchedules.Small(instrument.JpxTickPeriods, _state.CurrentEvent?.Timestamp);
        // A missing reference price reads as 0, which sends the next line to the fixed 0.1 or 1
        // fallback instead of the price grid.
        decimal reference = price ?? _state.TickReferencePrices.GetValueOrDefault(symbol);
        return reference > 0 ? JpxPriceGrid.Tick(reference, small) : small ? .1m : 1m;
    }

    /// <summary>IANA zone of exchange session and next-open instants.</summary>
    public string ExchangeTimeZoneId(string symbol) => _external is null
        ? _state.Configuration.GetInstrument(symbol).ExchangeTimeZoneId
        : _external.ExchangeTimeZoneId(symbol);

    /// <summary>
    /// Precedence is external host, then live JPX session book, then the configured tick schedule,
    /// then the plain tick; null means no tick is known.
    /// </summary>
    public decimal? NormalizeLimitPrice(string symbol, decimal price, OrderSide side, int levelsAway = 0)
    {
        if (_external is not null) return _external.NormalizeLimitPrice(symbol, price, side, levelsAway);
        if (_state.JpxBooks.TryGetValue(symbol, out var book) && book.Session is {} session)
            return NormalizeJpx(price, side, levelsAway, session.SmallTick);
        var schedule = _state.Configuration.GetInstrument(symbol).JpxTickPeriods;
        if (schedule is { Count: > 0 })
            return JpxTickSchedules.Round(price, side, levelsAway,
                JpxTickSchedules.Small(schedule, _state.CurrentEvent?.Timestamp));
        // Reached only without a schedule, so PriceTickSize ends up returning the instrument's
        // configured tick, which may be null.
        decimal? fallback = PriceTickSize(symbol);
        if (fallback is null) return null;
        return PriceGrid.Round(price, fallback.Value, side, levelsAway);
    }

    public decimal? SellLimitCapacity(string symbol) => _external?.SellLimitCapacity(symbol);

    /// <summary>
    /// Local replay always allows amending limit orders; only a backend can turn this off.
    /// </summary>
    internal bool SupportsLimitOrderAmendment => _external?.SupportsLimitOrderAmendment ?? true;
    public LiveAccountSnapshot? LiveAccount => _external?.LiveAccount;

    public PortfolioSnapshot Portfolio => _external is not null ? _external.Portfolio : _state.Ledger.Snapshot();
    public IReadOnlyList<PendingOrder> PendingOrders => _external is not null ? _external.PendingOrders : _state.SnapshotOrders();
    public MarketEvent? CurrentEvent => derivedObservation ?? (_external is not null ? _external.CurrentEvent : _state.CurrentEvent);
    public long EventOrdinal => _external?.EventOrdinal ?? _state.EventOrdinal;
    public CancellationToken CancellationToken => _external?.CancellationToken ?? _state.CancellationToken;

    public long SubmitOrder(string symbol, OrderSide side, decimal quantity,
        OrderType type = OrderType.Market, decimal? limitPrice = null,
        decimal? stopPrice = null, TimeInForce timeInForce = TimeInForce.Gtc,
        DateTimeOffset? expiresAt = null)
    {
        return SubmitOrderCore(symbol, side, quantity, type, limitPrice, stopPrice, timeInForce, expiresAt, null);
    }

    /// <summary>
    /// All submission paths end here; with a backend it only checks capability, otherwise it runs
    /// the full local validation, stores the order and triggers execution.
    /// </summary>
    private long SubmitValidatedOrder(string symbol, OrderSide side, decimal quantity,
        OrderType type, decimal? limitPrice, decimal? stopPrice, TimeInForce timeInForce,
        DateTimeOffset? expiresAt, StrategyOrderOptions? options)
    {
        options?.Validate();
        if (_external is not null)
        {
            if (timeInForce == TimeInForce.OpeningAuction)
                throw new NotSupportedException(
                    "This host cannot submit auction-only orders. No broker request was sent.");
            if (options is not null && _external is IStrategyTradingBackend trading)
                return trading.SubmitOrderWithOptions(symbol, side, quantity, type, limitPrice, stopPrice,
                    timeInForce, expiresAt, options);
            // A plain backend still accepts options whose label, comment and pip fields are all
            // null; any non-null field is rejected before a request is sent.
            if (options is { Label: not null } or { Comment: not null } or
                { StopLossPips: not null } or { TakeProfitPips: not null })
                throw new NotSupportedException("This execution host does not support labeled orders or protection.");
            return _external.SubmitOrder(symbol, side, quantity, type, limitPrice, stopPrice, timeInForce, expiresAt);
        }
        _state.RequireOrdersAllowed();
        _state.ThrowIfAborted();
        var instrument = _state.Configuration.GetInstrument(symbol);
        if (!Enum.IsDefined(side)) throw new ArgumentOutOfRangeException(nameof(side));
        // Day orders get their expiry resolved from the instrument configuration and the current
        // event time before validation, since ValidateOrder requires an explicit expiry for them.
        expiresAt = timeInForce == TimeInForce.Day
            ? _state.Configuration.ResolveDayExpiry(symbol, _state.CurrentEvent?.Timestamp, expiresAt)
            : expiresAt;
        ValidateOrder(instrument, quantity, type, limitPrice, stopPrice, timeInForce, expiresAt);
        _state.ValidateJpxOrder(instrument, side, quantity, type, limitPrice, timeInForce, options);
        // Expiry is compared and stored in UTC; an expiry equal to the current event timestamp is
        // already rejected as not later.
        var normalizedExpiry = expiresAt?.ToUniversalTime();
        if (normalizedExpiry is not null && _state.CurrentEvent is not null &&
            normalizedExpiry.Value <= _state.CurrentEvent.Timestamp)
            throw new ArgumentOutOfRangeException(nameof(expiresAt),
                "An order's expiry must be later than the current observation.");
        // Pip protection is checked, and trading positions set up, only for orders submitted with
        // options.
        if (options is not null)
        {
            _state.ValidatePipProtection(instrument, options.StopLossPips, options.TakeProfitPips);
            _state.EnsureTradingPositions();
        }
        _state.ValidateTradingIntent(symbol, side, quantity, options);
        // Both counters are computed with checked arithmetic and committed only after the order is
        // stored, so an overflow or a failed insert leaves them unchanged.
        long id = checked(_state.LastOrderId + 1);
        long priority = checked(_state.LastPrioritySequence + 1);
        var order = new PendingOrder(id, symbol, side, quantity, type, _state.EventOrdinal, decimal.Zero, limitPrice, stopPrice,
            timeInForce, normalizedExpiry, false, priority)
        { Label = options?.Label, Comment = options?.Comment, StopLossPips = options?.StopLossPips, TakeProfitPips = options?.TakeProfitPips, HasStrategyMetadata = options is not null };
        // The order goes into the list first; if the id index rejects it, the node is removed
        // again so the list and index never disagree.
        var node = _state.Orders.AddLast(order);
        try { _state.OrderNodes.Add(id, node); }
        catch { _state.Orders.Remove(node); throw; }
        // Counts every order that carries an expiry instant: Day, GTD and opening-auction.
        if (timeInForce is TimeInForce.Day or TimeInForce.Gtd or TimeInForce.OpeningAuction) _state.DayOrderCount++;
        _state.LastOrderId = id; _state.LastPrioritySequence = priority;
        // The Accepted notification is raised before the engine is asked to execute, so observers
        // see acceptance before any execution of this order.
        _state.NotifyOrder(order, OrderUpdateKind.Accepted, null, StrategyOrderCommandKind.Submit);
        _state.JpxSubmitted(instrument, order);
        ReplayEngine.ExecuteSubmittedMarket(_state, instrument, order);
        return id;
    }

    public bool ReplaceOrder(long orderId, decimal quantity, decimal? limitPrice = null, decimal? stopPrice = null)
    {
        if (_external is not null) return _external.ReplaceOrder(orderId, quantity, limitPrice, stopPrice);
        _state.RequireOrdersAllowed();
        _state.ThrowIfAborted();
        if (!_state.OrderNodes.TryGetValue(orderId, out var node)) return false;
        var current = node.Value;
        if (_state.Configuration.GetInstrument(current.Symbol).ExecutionFeedMode == ExecutionFeedMode.JpxAuction)
            throw new NotSupportedException("Cancel then submit the replacement explicitly in JPX auction replay.");
        if (current.ProtectionPositionId is not null)
            throw new InvalidOperationException("Modify the owning net position to replace protective orders.");
        // The intent check uses the remaining quantity: an order of 100 with 30 filled, replaced
        // to a total of 80, is checked as 50.
        _state.ValidateTradingIntent(current.Symbol, current.Side, quantity - current.FilledQuantity,
            current.HasStrategyMetadata
                ? new StrategyOrderOptions(current.Label, current.Comment, current.StopLossPips, current.TakeProfitPips)
                : null, orderId);
        decimal? limit = limitPrice ?? current.LimitPrice;
        decimal? stop = stopPrice ?? current.StopPrice;
        ValidateOrder(_state.Configuration.GetInstrument(current.Symbol), quantity, current.Type, limit, stop, current.TimeInForce, current.ExpiresAt);
        // Quantity is the new total including fills, so for 30 filled any value of 30 or less
        // throws.
        if (quantity <= current.FilledQuantity) throw new ArgumentOutOfRangeException(nameof(quantity), "Total quantity must exceed the quantity already filled.");
        if (current.IsTriggered && stop != current.StopPrice) throw new ArgumentException("A triggered order's stop threshold cannot change.", nameof(stopPrice));
        long priority = checked(_state.LastPrioritySequence + 1);
        // The replacement keeps id, fills and trigger state but gets a new priority and submission
        // ordinal, and moving the node to the tail gives it back-of-queue priority.
        var replacement = current with { Quantity = quantity, LimitPrice = limit, StopPrice = stop, SubmittedAfterEventOrdinal = _state.EventOrdinal, PrioritySequence = priority };
        node.Value = replacement;
        _state.Orders.Remove(node);
        _state.Orders.AddLast(node);
        _state.LastPrioritySequence = priority;
        _state.NotifyOrder(replacement, OrderUpdateKind.Replaced, null, StrategyOrderCommandKind.Replace);
        return true;
    }

    public bool CancelOrder(long orderId)
    {
        if (_external is not null) return _external.CancelOrder(orderId);
        _state.RequireOrdersAllowed();
        _state.ThrowIfAborted();
        if (!_state.OrderNodes.TryGetValue(orderId, out var node)) return false;
        // The child-cancel hook runs while the order is still stored, then removal, then the
        // notification using the order value kept in the node.
        _state.TradingChildCancelled(node.Value);
        _state.RemoveOrder(node);
        _state.NotifyOrder(node.Value, OrderUpdateKind.Cancelled, "Cancelled by strategy.", StrategyOrderCommandKind.Cancel);
        return true;
    }

    private void ValidateOrder(InstrumentDefinition instrument, decimal quantity,
        OrderType type, decimal? limitPrice, decimal? stopPrice,
        TimeInForce timeInForce, DateTimeOffset? expiresAt)
    {
        if (quantity <= 0) throw new ArgumentOutOfRangeException(nameof(quantity), quantity, "Order quantity must be strictly positive.");
        if (!Enum.IsDefined(type)) throw new ArgumentOutOfRangeException(nameof(type));
        if (!Enum.IsDefined(timeInForce)) throw new ArgumentOutOfRangeException(nameof(timeInForce));
        // With a step of 100, a quantity of 250 leaves remainder 50 and is rejected.
        if (instrument.QuantityStep is { } step && quantity % step != 0)
            throw new ArgumentException("Order quantity must be an exact multiple of the instrument quantity step.", nameof(quantity));
        bool limitRequired = type is OrderType.Limit or OrderType.StopLimit;
        bool stopRequired = type is OrderType.Stop or OrderType.StopLimit;
        // The tick is looked up at the price itself, so tiered grids apply the tick of that price
        // band; with a tick of 0.5 a price of 101.25 leaves 0.25 and is rejected.
        ValidatePrice(limitPrice, limitRequired, limitPrice is null ? null : ReplayTickSize(instrument.Symbol, limitPrice), nameof(limitPrice));
        ValidatePrice(stopPrice, stopRequired, stopPrice is null ? null : ReplayTickSize(instrument.Symbol, stopPrice), nameof(stopPrice));
        if (timeInForce is TimeInForce.Day or TimeInForce.Gtd or TimeInForce.OpeningAuction)
        {
            if (expiresAt is null) throw new ArgumentException("Day, GTD and opening-auction orders require an explicit exclusive expiry instant.", nameof(expiresAt));
        }
        else if (expiresAt is not null) throw new ArgumentException("Only Day, GTD and opening-auction orders accept an expiry instant.", nameof(expiresAt));
        // Stop and stop-limit orders cannot be IOC; Market and Limit orders can.
        if (timeInForce == TimeInForce.Ioc && stopRequired)
            throw new NotSupportedException("IOC is supported only for Market and Limit orders.");
    }

    private static void ValidatePrice(decimal? price, bool required,
        decimal? tickSize, string parameterName)
    {
        // A price supplied for a type that does not use it is an error, not silently ignored.
        if (!required)
        {
            if (price is not null) throw new ArgumentException("This order type forbids the supplied price.", parameterName);
            return;
        }
        if (price is null) throw new ArgumentException("This order type requires a price.", parameterName);
        if (tickSize is not null && price.Value % tickSize.Value != 0)
            throw new ArgumentException("Order price must be an exact multiple of the instrument price tick.", parameterName);
    }

    /// <summary>
    /// Local replay uses the state's recorder; an external host must implement the history
    /// interface or every history read throws.
    /// </summary>
    private MarketHistoryRecorder History => _external is IStrategyMarketHistoryBackend backend
        ? backend.MarketHistory
        : _external is null ? _state.MarketHistory : throw new NotSupportedException(
            "This strategy host does not provide observation history.");

    /// <summary>
    /// Without a current event, history defaults to the only configured symbol; with several
    /// symbols the caller must name one.
    /// </summary>
    private string HistorySymbol => CurrentEvent?.Symbol
        ?? (Symbols.Count == 1 ? Symbols[0] : throw new InvalidOperationException(
            "Use GetBars(symbol) or GetQuotes(symbol) when no current instrument is available."));

    private string CheckHistorySymbol(string symbol) => Symbols.Contains(symbol, StringComparer.Ordinal)
        ? symbol : throw new ArgumentException("Select this strategy's instrument.", nameof(symbol));

    /// <summary>Bars of the current instrument from the host's observation history.</summary>
    public BarHistory Bars => GetBars(HistorySymbol);

    public QuoteHistory Quotes => GetQuotes(HistorySymbol);
    /// <summary>
    /// A derived-bar context asks the recorder for bars including the derived bar it was created
    /// for.
    /// </summary>
    public BarHistory GetBars(string symbol) =>
        History.Bars(CheckHistorySymbol(symbol),
            derived: derivedObservation is BarOpen or BarClose);

    public QuoteHistory GetQuotes(string symbol) =>
        History.Quotes(CheckHistorySymbol(symbol));

    /// <summary>
    /// Rounds onto the JPX grid toward the side, then steps levelsAway ticks away from the market:
    /// up for sells, down for buys.
    /// </summary>
    private static decimal NormalizeJpx(decimal price, OrderSide side, int levelsAway,
        bool small)
    {
        if (!Enum.IsDefined(side) || levelsAway is < 0 or > 10000)
            throw new ArgumentOutOfRangeException(nameof(levelsAway));
        decimal result = JpxPriceGrid.Round(price, side == OrderSide.Sell, small);
        for (int i = 0; i < levelsAway; i++)
        {
            // The tick is recomputed at each step because it depends on the price level, so a walk
            // can cross from one tick band into the next.
            decimal tick = JpxPriceGrid.Tick(result, small);
            result = JpxPriceGrid.Round(result + (side == OrderSide.Sell ? tick : -tick),
                side == OrderSide.Sell, small);
        }
        return result;
    }

    /// <summary>
    /// True only for a local replay with at least one symbol where every symbol uses the JPX
    /// auction feed.
    /// </summary>
    public bool SupportsJpxAuctionReplay => _external is null && Symbols.Count > 0 &&
        Symbols.All(x => _state.Configuration.GetInstrument(x).ExecutionFeedMode == ExecutionFeedMode.JpxAuction);

    public void ConfigureJpxAuctionReplay(string symbol, JpxAuctionReplayOptions options)
    {
        if (_external is not null) throw new NotSupportedException("JPX auction execution is research replay only.");
        _state.RequireOrdersAllowed();
        options.Validate();
        var book = _state.JpxBook(symbol);
        // Options can be set only before the book has a session; once session data has arrived
        // they are fixed.
        if (book.Session is not null) throw new InvalidOperationException("Configure auction matching before session data is delivered.");
        book.Options = options;
    }

    public void ScheduleReplayTimer(string symbol, DateTimeOffset due, string key)
    {
        if (_external is not null) throw new NotSupportedException("Replay timers cannot be used to create live-market evidence.");
        _state.ScheduleTimer(symbol, due, key);
    }

    public long SubmitOpeningAuctionLimitOrder(OrderSide side, string symbol, decimal quantity,
        decimal price, DateTimeOffset expiresAt) => SubmitOrder(symbol, side, quantity,
            OrderType.Limit, price, timeInForce: TimeInForce.OpeningAuction, expiresAt: expiresAt);

    /// <summary>
    /// The returned handle must be disposed to restore the previous capture; captures unwind in
    /// last-in, first-out order.
    /// </summary>
    internal IDisposable CaptureManagedLimitOrders(string symbol, Action<long> submitted,
        bool strict = true, bool usable = true, bool explicitRefreshOnly = false,
        Func<PendingOrder, Func<long>, long>? reconcile = null)
    {
        var captureOwner = managedLimitCapture;
        // An outer capture can be taken over only if it is non-strict, active and has captured
        // nothing; after takeover it rejects direct limit orders.
        if (captureOwner is { Strict: false, Captured: false, Active: true }) captureOwner.TakeOver();
        else if (captureOwner is not null)
            throw new InvalidOperationException("Managed limit-order callbacks cannot be nested.");
        var capture = new ManagedLimitCapture(this, symbol, submitted, strict, usable, captureOwner, reconcile);
        // With explicit refresh only, the new capture itself refuses direct limit orders.
        if (explicitRefreshOnly) capture.TakeOver();
        managedLimitCapture = capture;
        return capture;
    }

    private long SubmitOrderCore(string symbol, OrderSide side, decimal quantity, OrderType type,
        decimal? limitPrice, decimal? stopPrice, TimeInForce timeInForce,
        DateTimeOffset? expiresAt, StrategyOrderOptions? options)
    {
        // A derived context still holds the capture that existed when it was created; once that
        // capture is disposed, Validate throws and points to the current context.
        var capture = managedLimitCapture;
        // Validate returns false for non-limit orders in a non-strict capture, which then go
        // straight to submission.
        bool managed = capture?.Validate(symbol, type) == true;
        options?.Validate();
        if (!managed) return SubmitValidatedOrder(symbol, side, quantity, type, limitPrice, stopPrice, timeInForce, expiresAt, options);
        // The desired order has id 0 and priority 0; it only describes the request so reconcile
        // can compare it with existing orders.
        var desired = new PendingOrder(0, symbol, side, quantity, type, EventOrdinal, 0,
            limitPrice, stopPrice, timeInForce, expiresAt,
            false, 0) { Label = options?.Label, Comment = options?.Comment,
                StopLossPips = options?.StopLossPips, TakeProfitPips = options?.TakeProfitPips };
        // Reconcile may call the submit delegate or return an existing order's id without
        // submitting; the submitted callback runs only on a real submission.
        return capture!.Reconcile(desired, () =>
        {
            long id = SubmitValidatedOrder(symbol, side, quantity, type, limitPrice, stopPrice,
                timeInForce, expiresAt, options);
            capture.Submitted(id);
            return id;
        });
    }

    public IReadOnlyList<TradingPosition> Positions => TradingPositions;

    public IReadOnlyList<TradingPosition> TradingPositions
    {
        get
        {
            // A trading backend supplies full snapshots; a plain backend's portfolio is turned
            // into anonymous positions with no id, unknown label state and no protection.
            var snapshots = _external is IStrategyTradingBackend trading ? trading.TradingPositions
                : (_external is null ? _state.SnapshotTradingPositions()
                : Array.AsReadOnly(_external.Portfolio.Positions.Where(
                    p => p.Quantity != 0).Select(p => new TradingPositionSnapshot(
                        null, p.Symbol, p.Quantity, p.AverageCost, p.Currency, null, null,
                        PositionLabelState.Unknown, null, null, null, null)).ToArray()));
            return Array.AsReadOnly(snapshots.Select(p => new TradingPosition(this, p)).ToArray());
        }
    }

    /// <summary>
    /// Protective child orders are left out; they are managed through their owning position.
    /// </summary>
    public IReadOnlyList<TradingPendingOrder> TradingPendingOrders => Array.AsReadOnly(
        PendingOrders.Where(p => p.ProtectionPositionId is null)
            .Select(p => new TradingPendingOrder(this, p)).ToArray());

    /// <summary>Submits a market order with an optional label, comment and protection.</summary>
    public long SubmitMarketOrder(OrderSide side, string symbol, decimal quantity,
        string? label = null, decimal? stopLossPips = null, decimal? takeProfitPips = null,
        string? comment = null)
    {
        return SubmitOrderCore(symbol, side, quantity, OrderType.Market, null, null,
            TimeInForce.Gtc, null, new StrategyOrderOptions(label, comment, stopLossPips, takeProfitPips));
    }

    public long SubmitLimitOrder(OrderSide side, string symbol, decimal quantity,
        decimal targetPrice, string? label = null, decimal? stopLossPips = null,
        decimal? takeProfitPips = null, DateTimeOffset? expiresAt = null, string? comment = null)
    {
        // A limit order with an expiry becomes GTD, one without stays GTC.
        return SubmitOrderCore(symbol, side, quantity, OrderType.Limit, targetPrice, null,
            expiresAt is null ? TimeInForce.Gtc : TimeInForce.Gtd, expiresAt,
            new StrategyOrderOptions(label, comment, stopLossPips, takeProfitPips));
    }

    internal long? CloseTradingPosition(TradingPosition observed)
    {
        // Works on the net position per symbol; SingleOrDefault throws if the host reports more
        // than one position for the symbol.
        var current = TradingPositions.SingleOrDefault(p => p.Symbol == observed.Symbol);
        if (current is null || current.Quantity == 0) return null;
        // Id, quantity and entry price must still match the caller's snapshot, so a stale handle
        // cannot close a position that has since changed.
        if (current.Id != observed.Id || current.Quantity != observed.Quantity ||
            current.EntryPrice != observed.EntryPrice)
            throw new InvalidOperationException(
                "The net position changed. Read Positions again before closing.");
        // Close requests are deduplicated only within one event ordinal; a new event clears the
        // map.
        if (_positionCloseOrdinal != EventOrdinal) { _positionCloses.Clear(); _positionCloseOrdinal = EventOrdinal; }
        if (_positionCloses.TryGetValue(current.Symbol, out long existing)) return existing;
        // Any pending order on the symbol blocks a new close, which also stops a second close once
        // the first is still waiting.
        if (PendingOrders.Any(p => p.Symbol == observed.Symbol))
        {
            throw new InvalidOperationException(
                "This symbol has a pending order. Review or cancel it, including attached protection, before requesting another position close.");
        }
        decimal quantity = Math.Abs(current.Quantity);
        // The side opposes the sign: a position of -200 closes with a Buy of 200, one of 200 with
        // a Sell of 200.
        long request = SubmitMarketOrder(current.Quantity < 0 ? OrderSide.Buy : OrderSide.Sell,
            current.Symbol, quantity,
            current.LabelState == PositionLabelState.Homogeneous ? current.Label : null);
        // Only a request still pending is remembered; if it executed at once, the next call sees
        // the changed or flat position instead.
        if (PendingOrders.Any(order => order.Id == request)) _positionCloses.Add(current.Symbol, request);
        return request;
    }

    /// <summary>
    /// Changes one protection leg and resends the other unchanged: with takeProfit true the stop
    /// loss comes from the current snapshot and value becomes the take profit.
    /// </summary>
    internal bool ModifyPositionProtectionPart(TradingPosition observed,
        decimal? value, bool takeProfit)
    {
        StrategyOrderOptions.ValidatePips(value, nameof(value));
        if (_external is not null)
        {
            if (_external is not IStrategyTradingBackend backend)
                throw new NotSupportedException("This execution host does not support position protection.");
            if (observed.Id is null) throw new NotSupportedException(
                "This host has no controllable position identity or native protection capability.");
            // The leg kept unchanged is read from the backend's current position, not from the
            // caller's possibly stale handle.
            var current = backend.TradingPositions.FirstOrDefault(
                p => p.Id == observed.Id && p.Symbol == observed.Symbol);
            if (current is null) return false;
            return backend.ModifyPositionProtection(observed.Id.Value, observed.Symbol,
                takeProfit ? current.StopLossPips : value,
                takeProfit ? value : current.TakeProfitPips);
        }
        _state.RequireOrdersAllowed();
        _state.ThrowIfAborted();
        var position = _state.SnapshotTradingPositions().FirstOrDefault(
            p => p.Id == observed.Id && p.Symbol == observed.Symbol);
        if (position is null) return false;
        // Local protection needs a homogeneous label state; mixed or unknown ownership is rejected
        // rather than guessed.
        if (position.LabelState != PositionLabelState.Homogeneous)
            throw new InvalidOperationException(
                "Protection requires a net position with unambiguous local label ownership. " +
                "Mixed or unknown positions cannot be modified by a labeled handle.");
        return _state.ModifyTradingProtection(position.Id!.Value, position.Symbol,
            takeProfit ? position.StopLossPips : value,
            takeProfit ? value : position.TakeProfitPips);
    }

    internal bool ModifyPendingProtectionPart(long orderId, decimal? value, bool takeProfit)
    {
        StrategyOrderOptions.ValidatePips(value, nameof(value));
        if (_external is null)
        {
            _state.RequireOrdersAllowed();
            _state.ThrowIfAborted();
        }
        // Looked up through PendingOrders, so the same search covers both local and external
        // orders.
        var order = PendingOrders.FirstOrDefault(p => p.Id == orderId);
        if (order is null) return false;
        if (order.ProtectionPositionId is not null)
            throw new InvalidOperationException(
                "Modify the owning net position to change a protective child order.");
        // As for positions, one leg takes the new value and the other keeps the order's current
        // value.
        decimal? sl = takeProfit ? order.StopLossPips : value;
        decimal? tp = takeProfit ? value : order.TakeProfitPips;
        if (_external is IStrategyTradingBackend backend)
            return backend.ModifyPendingOrderProtection(orderId, sl, tp);
        if (_external is not null)
            throw new NotSupportedException("This execution host does not support order protection.");
        return _state.ModifyPendingTradingProtection(orderId, sl, tp);
    }

    /// <summary>Run mode of this replay, paper or live context.</summary>
    public StrategyRunMode RunMode => _external?.RunMode ?? _state.Configuration.RunMode;
    public bool IsPaper => RunMode == StrategyRunMode.Paper;
    public bool IsLive => RunMode == StrategyRunMode.Live;
    public bool IsBacktest => RunMode == StrategyRunMode.Backtest;
    public bool IsOptimize => RunMode == StrategyRunMode.Optimize;
    public bool IsResearch => RunMode == StrategyRunMode.Research;

    /// <summary>
    /// Holds the rules for one quote callback's limit orders and links to the capture it replaced,
    /// forming a stack through previous.
    /// </summary>
    private sealed class ManagedLimitCapture(ReplayContext owner, string symbol,
        Action<long> submitted, bool strict, bool usable,
        ReplayContext.ManagedLimitCapture? previous,
        Func<PendingOrder, Func<long>, long>? reconcile) : IDisposable
    {
        private bool active = true;
        private bool takenOver;
        internal bool Strict => strict;
        internal bool Active => active;
        internal bool Captured { get; private set; }
        internal void TakeOver() => takenOver = true;
        internal bool Validate(string orderSymbol, OrderType type)
        {
            // Once disposed, the capture refuses all orders, including ones from contexts that
            // kept a reference to it.
            if (!active) throw new InvalidOperationException("The managed quote callback has finished. Use its current context.");
            if (strict && type != OrderType.Limit)
                throw new InvalidOperationException("A managed quote callback may submit only limit orders for its current symbol.");
            // Reached only when not strict: non-limit orders skip the managed path.
            if (type != OrderType.Limit) return false;
            if (takenOver) throw new InvalidOperationException("Do not mix direct limit orders with an explicit RefreshLimitOrders batch for this symbol.");
            if (orderSymbol != symbol) throw new InvalidOperationException(
                "Automatic quote limit orders must use the current quote symbol. Use independent order management for cross-symbol orders.");
            if (!usable) throw new InvalidOperationException("A limit-order refresh requires a usable two-sided quote.");
            return true;
        }
        internal long Reconcile(PendingOrder desired, Func<long> submit)
        {
            // Marked as captured before submit runs, so an outer capture that has handled an order
            // can no longer be taken over.
            Captured = true;
            return reconcile is null ? submit() : reconcile(desired, submit);
        }
        internal void Submitted(long id) { Captured = true; submitted(id); }
        /// <summary>
        /// Restores the previous capture on the owner; derived contexts holding this capture are
        /// left with an inactive one.
        /// </summary>
        public void Dispose()
        {
            active = false;
            owner.managedLimitCapture = previous;
        }
    }
}
