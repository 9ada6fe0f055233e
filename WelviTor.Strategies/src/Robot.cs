/*
 * Runs a strategy against replay events through cTrader-style callbacks. Each event first feeds
 * the indicators, which collect bars opened and closed during that event. The raw event then goes
 * either to OnEvent or to a per-symbol managed limit-order set. Last, the collected bars are
 * replayed through OnBarClosed and OnBarOpened under a derived context. SetTargetPosition tracks
 * its own market orders in a table, which pending-order snapshots and lifecycle updates reconcile.
 * BindContext must precede any use of Context, BeginRun resets per-run state, and
 * ManageLimitOrders works only inside OnStart.
 */
using System.Linq;
using WelviTor.Engine;

namespace WelviTor.Strategies;

/// <summary>A cTrader-shaped research robot with standard callbacks and pure market math.</summary>
public abstract class Robot : ResearchStrategy, IStrategyContextAware, IStrategyLifecycle, IReplayStrategy, IBarHistoryStrategy, IReplayWarmupStrategy, IManagedOrderClock
{
    /// <summary>
    /// Bar series subscribed in OnStart; the OnEvent override uses it to hold back engine bar
    /// events for these symbols.
    /// </summary>
    private readonly List<StrategyBarSeries> callbackBars = [];
    /// <summary>
    /// Filled by the LiveClosed and LiveOpened handlers while the indicators observe one event, and
    /// cleared before each event.
    /// </summary>
    private readonly List<StrategyBar> closedBars = [];
    private readonly List<StrategyBar> openedBars = [];
    /// <summary>
    /// Per-symbol limit sets used by ManageLimitOrders and RefreshLimitOrders, kept apart from the
    /// lazily created automatic sets below.
    /// </summary>
    private readonly Dictionary<string,ManagedLimitOrderSet> _limitOrderSets = new(StringComparer.Ordinal);
    private readonly Dictionary<string,int> _managedQuoteRefresh = new(StringComparer.Ordinal);
    private readonly Dictionary<string,ManagedLimitOrderSet> _automaticLimitOrderSets = new(StringComparer.Ordinal);
    private bool automaticQuoteLimits = true;
    private int defaultQuoteRefresh = 20;
    /// <summary>
    /// Keyed by local order id: Submitted turns true once the order is seen among pending orders,
    /// and Cancelling once a cancel request was accepted.
    /// </summary>
    private readonly Dictionary<long,(string Symbol, bool Submitted, bool Cancelling)> _targetOrders = [];
    public string OrderState { get; private set; } = "No outstanding orders";
    private ReplayContext? _tradingContext;
    private readonly Dictionary<string,string> managedSessions = new(StringComparer.Ordinal);
    private StrategyIndicators? _indicators;
    /// <summary>
    /// Cached result of the reflection check in DispatchMarketDecision; BeginRun does not reset it,
    /// so it is computed once per instance.
    /// </summary>
    private bool? hasQuoteDecision;
    private bool refreshOnlyOnChange;
    private DateTimeOffset? managedClock;
    protected const OrderSide Buy = OrderSide.Buy;
    protected const OrderSide Sell = OrderSide.Sell;
    /// <summary>
    /// Instrument of the current callback, or the single selected instrument.
    /// Use <see cref="Symbols"/> for an explicit selection.
    /// </summary>
    protected readonly StrategySymbol Symbol;

    /// <summary>
    /// The delegates defer the lookup, so constructing a robot needs no bound context.
    /// </summary>
    protected Robot() => Symbol = new(() => Context, CurrentSymbolName);

    protected virtual string? SymbolNameOverride => null;

    /// <summary>
    /// Resolution order: override, then the current event's symbol if it is selected, then the only
    /// selected symbol; otherwise it throws.
    /// </summary>
    private string CurrentSymbolName()
    {
        var context = Context;
        var symbols = context.Symbols;
        if (SymbolNameOverride is { } explicitSymbol) return explicitSymbol;
        if (context.CurrentEvent is { } observed && symbols.Contains(observed.Symbol, StringComparer.Ordinal)) return observed.Symbol;
        if (symbols.Count == 1) return symbols[0];
        throw new InvalidOperationException("Symbol requires a current instrument callback or exactly one selected instrument. Use Symbols.GetSymbol(name) for an explicit selection.");
    }

    /// <summary>Bar timeframe consumed by derived-bar strategies. Built-in predicates retain one minute.</summary>
    public virtual TimeSpan BarTimeframe => TimeSpan.FromMinutes(1);

    /// <summary>Deterministic OHLC source used for derived bars.</summary>
    public virtual BarPriceSource BarSource => BarPriceSource.Automatic;

    /// <summary>
    /// Tracked orders seen in the snapshot become Submitted; submitted ones no longer present are
    /// dropped as done. An order never seen stays tracked as unsubmitted.
    /// </summary>
    private void ObservePending(ReplayContext context)
    {
        var present = context.PendingOrders.Select(o => o.Id).ToHashSet();
        foreach (var id in _targetOrders.Keys.ToArray()) { var old = _targetOrders[id]; if (present.Contains(id)) _targetOrders[id]=old with { Submitted = true }; else if (old.Submitted) _targetOrders.Remove(id); }
    }
    /// <summary>
    /// Example: position 2 with an owned buy of 1 still open nets 3, so desired 3 is covered. With
    /// desired 5, the buy is cancelled and the call returns; a later call, once the order is gone,
    /// buys 5 − 2 = 3.
    /// </summary>
    protected void SetTargetPosition(string symbol, decimal desired)
    {
        var context = Context; ObservePending(context);
        // An order that has never shown up may still fill, so nothing else is done until it is
        // seen.
        if (_targetOrders.Values.Any(o => o.Symbol == symbol && !o.Submitted)) { OrderState = "Paused: submitted order has not appeared in the pending snapshot; reconcile before restarting."; return; }
        var owned = context.PendingOrders.Where(o => o.Symbol == symbol && _targetOrders.ContainsKey(o.Id)).ToArray();
        var currentPosition = context.TradingPositions.Where(p => p.Symbol == symbol).Sum(p => p.Quantity);
        // Net exposure counts each owned order's unfilled remainder, positive for buys and
        // negative for sells.
        if (currentPosition + owned.Sum(o => (o.Side == OrderSide.Buy ? 1m : -1m) * (o.Quantity - o.FilledQuantity)) == desired) { OrderState = "Target covered by position and known pending orders"; return; }
        // A cancel that returns false is not marked, so the next call retries it.
        foreach (var order in owned) { var ownership = _targetOrders[order.Id]; if (!ownership.Cancelling && context.CancelOrder(order.Id)) _targetOrders[order.Id] = ownership with { Cancelling = true }; }
        ObservePending(context);
        // Only orders still pending after the cancel requests remain here, because unsubmitted
        // ones already returned above.
        if (_targetOrders.Values.Any(o => o.Symbol == symbol)) { OrderState = "Waiting for owned cancellation acknowledgements"; return; }
        currentPosition = context.TradingPositions.Where(p => p.Symbol == symbol).Sum(p => p.Quantity);
        var delta = desired - currentPosition;
        // Submitted starts true if the new order is already visible as pending.
        if (delta != 0) { var id = SubmitMarketOrder(delta > 0 ? OrderSide.Buy : OrderSide.Sell, symbol, Math.Abs(delta)); _targetOrders.Add(id,(symbol,context.PendingOrders.Any(o=>o.Id==id),false)); OrderState = "Submitted; waiting for authoritative pending/fill observations"; }
    }

    /// <summary>
    /// Indicators are reset rather than dropped, so series registered earlier keep their
    /// registration across runs.
    /// </summary>
    void IStrategyContextAware.BeginRun()
    {
        _indicators?.Reset();
        callbackBars.Clear();
        closedBars.Clear();
        openedBars.Clear();
        _targetOrders.Clear();
        _limitOrderSets.Clear();
        _managedQuoteRefresh.Clear();
        OrderState = "No outstanding orders";
        _automaticLimitOrderSets.Clear();
        managedClock = null;
        managedSessions.Clear();
        automaticQuoteLimits = true;
        defaultQuoteRefresh = 20;
    }
    void IReplayStrategy.OnStart(ReplayContext context)
    {
        // Opens the window in which ManageLimitOrders is accepted; finally closes it even if
        // OnStart throws.
        configuringManagedQuotes = true;
        try { OnStart(context); }
        finally { configuringManagedQuotes = false; }
        ConfigureAutomaticQuoteLimits();
        // When neither bar callback is overridden, no bar series is subscribed.
        if (GetType().GetMethod("OnBarClosed")?.DeclaringType == typeof(ResearchStrategy) && GetType().GetMethod("OnBarOpened")?.DeclaringType == typeof(ResearchStrategy)) return;
        foreach (var symbol in context.Symbols)
        {
            // With the default timeframe, trade- and quote-fed symbols get no derived series, so
            // their engine bar events pass through the OnEvent override.
            if (context.ExecutionFeed(symbol) is ExecutionFeedMode.Trade or ExecutionFeedMode.Quote &&
                GetType().GetProperty("BarTimeframe")?.DeclaringType == typeof(Robot)) continue;
            var bars = Indicators.Bars(BarTimeframe, symbol, BarSource);
            callbackBars.Add(bars);
            bars.LiveClosed += closedBars.Add;
            bars.LiveOpened += openedBars.Add;
        }
    }

    /// <summary>
    /// Order per event: clear, observe bars (firing the Live handlers), dispatch the raw event,
    /// then all closes before all opens. Each close and open carries the triggering event's
    /// timestamp and sequence.
    /// </summary>
    void IReplayStrategy.OnEvent(ReplayContext context, MarketEvent observation)
    {
        closedBars.Clear();
        openedBars.Clear();
        _indicators?.ObserveBars(observation, callbacks: true);
        DispatchMarketDecision(context, observation);
        foreach (var closed in closedBars)
            Derived(context, new BarClose(observation.Timestamp, closed.Symbol, observation.Sequence, closed.Open, closed.High, closed.Low, closed.Close, closed.Volume));
        foreach (var opened in openedBars)
            Derived(context, new BarOpen(observation.Timestamp, opened.Symbol, observation.Sequence, opened.Open));
    }

    public override void OnEvent(ReplayContext context, MarketEvent observation)
    {
        // Symbols with a derived series get bar callbacks only through Derived.
        if (observation is BarOpen or BarClose && callbackBars.Any(b => b.Symbol == observation.Symbol)) return;
        base.OnEvent(context, observation);
    }

    /// <summary>
    /// Warmup feeds indicator history without firing bar callbacks.
    /// </summary>
    void IReplayWarmupStrategy.ObserveWarmup(MarketEvent value) => _indicators?.ObserveBars(value, callbacks: false);
    void IReplayWarmupStrategy.CompleteWarmup(DateTimeOffset start) => _indicators?.CompleteWarmup(start);

    /// <summary>
    /// Context returns the derived context for the duration of the callback, and finally restores
    /// the previous one even when the callback throws.
    /// </summary>
    private void Derived(ReplayContext parent, MarketEvent value)
    {
        var saved = _tradingContext;
        var context = parent.ForDerivedBar(value);
        _tradingContext = context;
        try
        {
            if (value is BarClose closed) OnBarClosed(context, closed);
            else OnBarOpened(context, (BarOpen)value);
        }
        finally { _tradingContext = saved; }
    }

    IReadOnlyList<IndicatorHistoryRequest> IBarHistoryStrategy.HistoryRequests => _indicators?.HistoryRequests ?? [];
    int IBarHistoryStrategy.SeedHistory(IndicatorHistoryRequest request, IReadOnlyList<StrategyBar> bars) =>
        (_indicators ?? throw new InvalidOperationException("No indicators registered.")).SeedHistory(request, bars);
    /// <summary>
    /// Created on first use; the context delegate is evaluated only when indicators need it.
    /// </summary>
    protected StrategyIndicators Indicators => _indicators ??= new(() => Context);

    public override bool LifecycleEnabled => true;

    void IStrategyLifecycle.OnOrderUpdate(ReplayContext context, StrategyOrderUpdate update)
    {
        if (_limitOrderSets.TryGetValue(update.Symbol, out var orders)) orders.Observe(update);
        if (_automaticLimitOrderSets.TryGetValue(update.Symbol, out var automaticOrders)) automaticOrders.Observe(update);
        // Filled, cancelled and expired orders stop being tracked. A rejection counts only for a
        // submit command or an unknown command kind, so a rejected cancel keeps the order tracked.
        if (update.Stamp.LocalOrderId is { } id && (update.Kind is StrategyOrderUpdateKind.Filled or StrategyOrderUpdateKind.Cancelled or StrategyOrderUpdateKind.Expired || update.Kind == StrategyOrderUpdateKind.Rejected && update.CommandKind is null or StrategyOrderCommandKind.Submit)) _targetOrders.Remove(id);
        OnOrderUpdate(context, update);
    }

    /// <summary>
    /// Valid only between BindContext and UnbindContext, apart from the temporary swap in Derived.
    /// </summary>
    protected ReplayContext Context => _tradingContext ?? throw new InvalidOperationException("The strategy context is available only while the strategy is running.");
    protected StrategySymbolCollection Symbols => _symbols ??= new(() => Context);
    private StrategySymbolCollection? _symbols;
    protected IReadOnlyList<TradingPosition> Positions => Context.Positions;
    protected IReadOnlyList<TradingPendingOrder> PendingOrders => Context.TradingPendingOrders;
    void IStrategyContextAware.BindContext(ReplayContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A second bind without an unbind throws rather than replacing the running context.
        if (_tradingContext is not null) throw new InvalidOperationException("The strategy is already bound to a running context.");
        _tradingContext = context;
    }
    void IStrategyContextAware.UnbindContext() => _tradingContext = null;

    protected long SubmitMarketOrder(OrderSide side, decimal quantity, string? label = null, string? comment = null)
    {
        // At startup there is no current event, so the symbol falls back to the single selected
        // instrument.
        var symbol = Context.CurrentEvent?.Symbol;
        if (symbol is null)
        {
            if (Symbols.Count != 1) throw new InvalidOperationException("Select one instrument or supply an explicit symbol from Symbols when submitting at startup.");
            symbol = Symbols[0];
        }
        return SubmitMarketOrder(side, symbol, quantity, label, comment: comment);
    }
    protected long SubmitMarketOrder(OrderSide side, string symbol, decimal quantity, string? label = null, decimal? stopLossPips = null, decimal? takeProfitPips = null, string? comment = null) =>
        Context.SubmitMarketOrder(side, symbol, quantity, label, stopLossPips, takeProfitPips, comment);
    protected long SubmitLimitOrder(OrderSide side, string symbol, decimal quantity, decimal targetPrice, string? label = null, decimal? stopLossPips = null, decimal? takeProfitPips = null, DateTimeOffset? expiresAt = null, string? comment = null) =>
        Context.SubmitLimitOrder(side, symbol, quantity, targetPrice, label, stopLossPips, takeProfitPips, expiresAt, comment);
    /// <summary>
    /// The double overloads convert through TradingNumericValue.ToDecimal, passing parameter names
    /// for its errors.
    /// </summary>
    protected long ExecuteMarketOrder(OrderSide tradeType, string symbolName, double volume, string? label = null, double? stopLossPips = null, double? takeProfitPips = null, string? comment = null) =>
        SubmitMarketOrder(tradeType, symbolName, TradingNumericValue.ToDecimal(volume, nameof(volume)), label, TradingNumericValue.ToDecimal(stopLossPips, nameof(stopLossPips)), TradingNumericValue.ToDecimal(takeProfitPips, nameof(takeProfitPips)), comment);
    protected long PlaceLimitOrder(OrderSide tradeType, string symbolName, double volume, double targetPrice, string? label = null, double? stopLossPips = null, double? takeProfitPips = null, DateTimeOffset? expiration = null, string? comment = null) =>
        SubmitLimitOrder(tradeType, symbolName, TradingNumericValue.ToDecimal(volume, nameof(volume)), TradingNumericValue.ToDecimal(targetPrice, nameof(targetPrice)), label, TradingNumericValue.ToDecimal(stopLossPips, nameof(stopLossPips)), TradingNumericValue.ToDecimal(takeProfitPips, nameof(takeProfitPips)), expiration, comment);

    /// <summary>When true, a committed limit bundle is checked during each quote callback.</summary>
    public virtual bool AutomaticallyManageLimitOrders => true;
    /// <summary>Quote interval between managed passive refreshes; at least one.</summary>
    public virtual int LimitOrderRefreshQuotes => 20;
    /// <summary>When true, skip a passive refresh when its rebuilt quote set is unchanged.</summary>
    public virtual bool LimitOrderRefreshOnlyOnChange => false;
    /// <summary>
    /// The virtual settings are read once after OnStart; the interval is checked only when
    /// automatic management is on.
    /// </summary>
    private void ConfigureAutomaticQuoteLimits()
    {
        automaticQuoteLimits = AutomaticallyManageLimitOrders;
        refreshOnlyOnChange = LimitOrderRefreshOnlyOnChange;
        defaultQuoteRefresh = LimitOrderRefreshQuotes;
        if (automaticQuoteLimits && defaultQuoteRefresh < 1) throw new ArgumentOutOfRangeException(nameof(LimitOrderRefreshQuotes), "The limit-order refresh interval must be positive.");
    }

    private bool configuringManagedQuotes;
    /// <summary>
    /// Configures price-driven quote limits for the selected symbol. Call only from OnStart.
    /// The callback declared by that symbol receives fresh quote events between passive refreshes.
    /// </summary>
    protected void ManageLimitOrders(string symbol, int refreshEveryQuotes = 1)
    {
        if (!configuringManagedQuotes) throw new InvalidOperationException("Configure managed quote orders in OnStart.");
        // The symbol must be one of the strategy's selected instruments, compared ordinally.
        if (string.IsNullOrWhiteSpace(symbol) || !Symbols.Contains(symbol, StringComparer.Ordinal)) throw new ArgumentException("Select the managed quote symbol for this strategy.", nameof(symbol));
        if (refreshEveryQuotes < 1) throw new ArgumentOutOfRangeException(nameof(refreshEveryQuotes));
        // Each symbol can be registered once; a duplicate throws instead of changing its interval.
        if (!_managedQuoteRefresh.TryAdd(symbol, refreshEveryQuotes)) throw new InvalidOperationException("Managed quote orders are already configured for this symbol.");
    }
    private void DispatchMarketDecision(ReplayContext context, MarketEvent observation)
    {
        // Non-quote events always go straight to OnEvent.
        if (observation is not Quote quote)
        {
            OnEvent(context, observation);
            return;
        }
        // Quotes outside the schedule are dropped here, after LimitOrderTimeAllowed suspends their
        // sets.
        if (!LimitOrderTimeAllowed(context, quote)) return;
        if (_managedQuoteRefresh.TryGetValue(quote.Symbol, out var interval))
        {
            var orders = LimitOrderSet(quote.Symbol);
            // The set decides from the interval when OnEvent runs for this quote.
            orders.RefreshCallback(context, quote, interval, () => OnEvent(context, observation), false, false);
            OrderState = orders.Status;
            return;
        }
        // Automatic management applies only when a subclass overrides OnQuote, OnTick or OnEvent;
        // otherwise the quote goes straight to OnEvent.
        if (automaticQuoteLimits && (hasQuoteDecision ??= GetType().GetMethod("OnQuote")?.DeclaringType != typeof(ResearchStrategy) ||
            GetType().GetMethod("OnTick")?.DeclaringType != typeof(ResearchStrategy) ||
            GetType().GetMethod("OnEvent")?.DeclaringType != typeof(Robot)))
        {
            if (!_automaticLimitOrderSets.TryGetValue(quote.Symbol, out var orders)) _automaticLimitOrderSets.Add(quote.Symbol, orders = new(quote.Symbol));
            orders.RefreshCallback(context, quote, defaultQuoteRefresh, () => OnEvent(context, observation), true, refreshOnlyOnChange);
            // The automatic set's status reaches OrderState only once it has submitted something.
            if (orders.HasSubmitted) OrderState = orders.Status;
            return;
        }
        OnEvent(context, observation);
    }
    private ManagedLimitOrderSet LimitOrderSet(string symbol)
    {
        if (!_limitOrderSets.TryGetValue(symbol, out var orders)) _limitOrderSets.Add(symbol, orders = new(symbol));
        return orders;
    }
    /// <summary>
    /// Optional symbol-specific quote monitoring for non-OnQuote strategies. Passive refreshes run
    /// after enough fresh quote callbacks have passed since the previous passive refresh.
    /// A filled or cancelled limit bundle is cleared for the next setup.
    /// </summary>
    protected void RefreshLimitOrders(Quote quote, int everyQuotes, Action<LimitOrderBatch> build)
    {
        ArgumentNullException.ThrowIfNull(quote);
        // A symbol has either managed OnQuote or explicit refreshes, not both; an automatic set
        // for it is switched to explicit refresh.
        if (_managedQuoteRefresh.ContainsKey(quote.Symbol)) throw new InvalidOperationException("This symbol uses managed OnQuote. Submit its limit orders directly in that callback.");
        if (_automaticLimitOrderSets.TryGetValue(quote.Symbol, out var automatic)) automatic.UseExplicitRefresh();
        var orders = LimitOrderSet(quote.Symbol);
        orders.Refresh(Context, quote, everyQuotes, build);
        OrderState = orders.Status;
    }

    public virtual bool ManagedOrderScheduleEnabled => false;
    protected virtual bool IsLimitOrderTimeAllowed(string symbol, DateTimeOffset timestamp) => true;
    protected virtual string? LimitOrderSessionKey(string symbol, DateTimeOffset timestamp) => null;
    /// <summary>
    /// Allowed when scheduling is off, or when the time is allowed and falls in the same session as
    /// the last managed clock time.
    /// </summary>
    bool IManagedOrderClock.IsManagedOrderTimeAllowed(ReplayContext context, string symbol, DateTimeOffset timestamp) =>
        !ManagedOrderScheduleEnabled || IsLimitOrderTimeAllowed(symbol, timestamp) && (managedClock is not { } current || LimitOrderSessionKey(symbol, timestamp) == LimitOrderSessionKey(symbol, current));
    /// <summary>
    /// False on a symbol's first quote, since no session key is stored yet.
    /// </summary>
    private bool SessionChanged(string symbol, DateTimeOffset timestamp) => managedSessions.TryGetValue(symbol, out var key) && key != LimitOrderSessionKey(symbol, timestamp);
    /// <summary>
    /// Records the clock and suspends every set whose symbol is now out of hours or in a new
    /// session; OrderState ends with the last suspended set's status.
    /// </summary>
    void IManagedOrderClock.CheckManagedOrderTime(ReplayContext context, DateTimeOffset timestamp)
    {
        if (!ManagedOrderScheduleEnabled) return;
        managedClock = timestamp;
        foreach (var pair in _limitOrderSets.Concat(_automaticLimitOrderSets))
            if (!IsLimitOrderTimeAllowed(pair.Key, timestamp) || SessionChanged(pair.Key, timestamp)) { pair.Value.Suspend(context); OrderState = pair.Value.Status; }
    }
    private bool LimitOrderTimeAllowed(ReplayContext context, Quote quote)
    {
        if (!ManagedOrderScheduleEnabled) return true;
        // The later of clock and quote time is used, so a stale quote cannot reopen trading.
        // Example: clock in session B, quote stamped in session A gives different keys, so the
        // quote is refused.
        var observed = managedClock is { } clock && clock > quote.Timestamp ? clock : quote.Timestamp;
        var allowed = IsLimitOrderTimeAllowed(quote.Symbol, observed) &&
            IsLimitOrderTimeAllowed(quote.Symbol, quote.Timestamp) &&
            LimitOrderSessionKey(quote.Symbol, observed) == LimitOrderSessionKey(quote.Symbol, quote.Timestamp);
        var changed = SessionChanged(quote.Symbol, observed);
        // The first allowed quote stores the session key, which later quotes are compared with.
        if (allowed && !changed) { managedSessions[quote.Symbol] = LimitOrderSessionKey(quote.Symbol, observed)!; return true; }
        if (_limitOrderSets.TryGetValue(quote.Symbol, out var orders)) orders.Suspend(context);
        if (_automaticLimitOrderSets.TryGetValue(quote.Symbol, out var automatic)) automatic.Suspend(context);
        // The explicit set's status wins over the automatic one; with neither, a fixed message is
        // used.
        OrderState = orders?.Status ?? automatic?.Status ?? "Outside configured trading hours";
        // After a session change that is otherwise allowed, the old session's orders are suspended,
        // the new key is stored and this quote is still handled, so trading resumes at once.
        if (allowed) managedSessions[quote.Symbol] = LimitOrderSessionKey(quote.Symbol, observed)!;
        return allowed;
    }
}
