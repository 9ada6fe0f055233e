/*
 * Keeps one symbol's strategy-owned limit orders in line with its quotes. Where the backend
 * supports amendment it amends them in place; otherwise it cancels them all and resubmits.
 * RefreshCallback runs at most once per event ordinal and passes several gates in order:
 * suspension cleanup, confirmation of pending amendments, rejected amendments, quote throttling
 * and unchanged-decision skipping. Only then does the callback run, inside a capture that reports
 * each new order id to Submitted. Observe must receive order updates so that finished orders leave
 * the owned set and the revision counter advances. Suspend sets a flag that makes the next refresh
 * finish cancelling owned orders before anything new is sent.
 */
namespace WelviTor.Engine;

public sealed class ManagedLimitOrderSet
{
    /// <summary>
    /// Replacements sent to an external backend, keyed by order id, with the quantity and price
    /// that the pending order must show before the request counts as confirmed.
    /// </summary>
    private readonly Dictionary<long, (decimal Quantity, decimal? LimitPrice)> amendments = new();
    /// <summary>
    /// Orders whose replacement was rejected without the replan flag; while any remain, every
    /// refresh stops.
    /// </summary>
    private readonly HashSet<long> blockedAmendments = [];
    /// <summary>
    /// Position stored by the last selective refresh that got past the side check; it is compared
    /// with the current position to choose which side to cancel.
    /// </summary>
    private decimal? maintenancePosition;
    private readonly string symbol;
    /// <summary>
    /// Ids submitted through the capture; the value becomes true once a cancel request has been
    /// accepted, so no second cancel is sent for that order.
    /// </summary>
    private readonly Dictionary<long, bool> owned = new();
    /// <summary>
    /// Event ordinal of the last refresh call, so a second call for the same event does nothing.
    /// </summary>
    private long? lastOrdinal;
    /// <summary>
    /// Valid quotes still to skip before the next refresh; set to everyQuotes minus one after a
    /// completed refresh.
    /// </summary>
    private int remainingQuotes;
    /// <summary>
    /// True while a cancel or amendment cycle is unfinished, which bypasses quote throttling and
    /// unchanged-decision skipping.
    /// </summary>
    private bool refreshing;
    private bool suspended;
    private bool active;
    private bool explicitRefreshOnly;
    /// <summary>
    /// Bid, ask, position and sell capacity at the last completed refresh; without onlyOnChange
    /// this holds a tuple of zeros and a null capacity.
    /// </summary>
    private (decimal Bid, decimal Ask, decimal Position, decimal? SellCapacity)? lastDecision;
    /// <summary>
    /// Counts fills, partial fills, cancellations, expiries and rejections of owned orders;
    /// decisionRevision keeps its value at the last completed refresh, so any such event forces a
    /// new decision.
    /// </summary>
    private long revision;
    private long decisionRevision;

    public ManagedLimitOrderSet(string symbol)
    {
        this.symbol = symbol;
        Status = "No outstanding orders";
    }

    public string Status { get; private set; }

    public bool HasSubmitted { get; private set; }

    public bool HasOutstandingOrders => owned.Count > 0;

    /// <summary>
    /// Throws once anything has been submitted automatically, so it must be called before the first
    /// automatic refresh.
    /// </summary>
    public void UseExplicitRefresh()
    {
        if (HasSubmitted)
            throw new InvalidOperationException("This symbol already uses automatic quote limit orders. Do not mix direct orders with RefreshLimitOrders.");
        explicitRefreshOnly = true;
    }

    /// <summary>
    /// Only updates on owned orders of this symbol matter; removing terminal orders here is what
    /// lets a waiting refresh continue.
    /// </summary>
    public void Observe(StrategyOrderUpdate update)
    {
        if (update.Symbol != symbol || update.Stamp.LocalOrderId is not { } id || !owned.ContainsKey(id)) return;
        if (update.Kind is StrategyOrderUpdateKind.PartiallyFilled or StrategyOrderUpdateKind.Filled or StrategyOrderUpdateKind.Cancelled or StrategyOrderUpdateKind.Expired or StrategyOrderUpdateKind.Rejected) revision++;
        // A rejected submit, or a rejection with no command kind, means the order never became
        // live, so it is dropped like a filled or cancelled one.
        if (update.Kind is StrategyOrderUpdateKind.Filled or StrategyOrderUpdateKind.Cancelled or StrategyOrderUpdateKind.Expired || (update.Kind == StrategyOrderUpdateKind.Rejected && update.CommandKind is null or StrategyOrderCommandKind.Submit))
        {
            owned.Remove(id);
            amendments.Remove(id);
            blockedAmendments.Remove(id);
        }
        // A rejected replacement leaves the order live: with the replan flag the expectation is
        // cleared so the next refresh plans again, otherwise the order blocks all refreshes.
        if (update.Kind == StrategyOrderUpdateKind.Rejected && update.CommandKind == StrategyOrderCommandKind.Replace)
        {
            if (update.ReplanAfterReconciliation)
            {
                amendments.Remove(id);
                blockedAmendments.Remove(id);
            }
            else
                blockedAmendments.Add(id);
        }
    }

    /// <summary>
    /// Runs the builder on a fresh batch during a refresh and submits each collected order as a
    /// limit order for this symbol, so the capture records their ids.
    /// </summary>
    public void Refresh(ReplayContext context, Quote quote, int everyQuotes, Action<LimitOrderBatch> build)
    {
        ArgumentNullException.ThrowIfNull(build);
        RefreshCallback(context, quote, everyQuotes, () =>
        {
            var batch = new LimitOrderBatch();
            build(batch);
            foreach (var order in batch.Orders)
                context.SubmitLimitOrder(order.Item1, symbol, order.Item2, order.Item3);
        });
    }

    /// <summary>
    /// The context's current event must be this symbol's quote, and the active flag is cleared in
    /// finally even when the callback throws. automatic makes every capture non-strict and lets the
    /// first refresh submit directly; onlyOnChange enables decision skipping and the selective
    /// path.
    /// </summary>
    public void RefreshCallback(ReplayContext context, Quote quote, int everyQuotes, Action callback, bool automatic = false, bool onlyOnChange = false)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(quote);
        ArgumentNullException.ThrowIfNull(callback);
        if (everyQuotes < 1) throw new ArgumentOutOfRangeException(nameof(everyQuotes));
        if (quote.Symbol != symbol || context.CurrentEvent != quote)
            throw new InvalidOperationException("RefreshLimitOrders requires the current quote for this symbol.");
        if (active) throw new InvalidOperationException("A managed limit-order refresh cannot be nested.");
        if (lastOrdinal == context.EventOrdinal) return;
        lastOrdinal = context.EventOrdinal;
        active = true;
        try
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            // After Suspend, all owned orders must be gone before throttle and decision state are
            // reset and normal refreshing resumes.
            if (suspended)
            {
                CancelOwned(context);
                if (owned.Count > 0) { Status = "Waiting for scheduled cancellation confirmation; no replacement orders"; return; }
                suspended = false; refreshing = false; remainingQuotes = 0; lastDecision = null;
            }
            if (amendments.Count > 0)
            {
                // An amendment is confirmed when the pending order shows the expected quantity and
                // limit price; any unconfirmed one stops this refresh.
                var orders = context.PendingOrders.ToDictionary(o => o.Id);
                foreach (var id in amendments.Keys.ToArray())
                    if (orders.TryGetValue(id, out var order) && order.Quantity == amendments[id].Quantity && order.LimitPrice == amendments[id].LimitPrice)
                        amendments.Remove(id);
                if (amendments.Count > 0) { Status = "Waiting for owned price modification confirmation"; return; }
            }
            if (blockedAmendments.Count > 0) { Status = "Price change rejected; review Orders and reconcile before restarting"; return; }
            // A quote is usable only with nonzero sizes on both sides, a positive bid and an ask
            // not below the bid.
            var valid = quote.BidSize != 0 && quote.AskSize != 0 && quote.Bid > 0 && quote.Ask >= quote.Bid;
            var decision = onlyOnChange ? (quote.Bid, quote.Ask, context.Positions.Where(p => p.Symbol == symbol).Sum(p => p.Quantity), context.SellLimitCapacity(symbol)) : default;
            // The first automatic refresh only captures what the callback submits; throttling
            // starts only if an order was submitted, so an empty callback is retried on the next
            // quote.
            if (automatic && !HasSubmitted)
            {
                using (context.CaptureManagedLimitOrders(symbol, Submitted, strict: false, usable: valid, explicitRefreshOnly: explicitRefreshOnly))
                    callback();
                if (HasSubmitted)
                { remainingQuotes = everyQuotes - 1; lastDecision = decision; decisionRevision = revision; Status = "Fresh limit orders submitted; awaiting broker or replay observations"; }
                return;
            }
            // With everyQuotes 3, a completed refresh sets the counter to 2, the next two valid
            // quotes are skipped and the third refreshes; invalid quotes do not count down.
            if (!refreshing && valid && remainingQuotes > 0) { remainingQuotes--; return; }
            // Skips when bid, ask, position and sell capacity all match the last completed refresh
            // and no owned order has changed since then.
            if (onlyOnChange && !refreshing && valid && lastDecision is { } previous && previous == decision && decisionRevision == revision) return;
            if (onlyOnChange && valid && context.SupportsLimitOrderAmendment)
            {
                if (RefreshSelectively(context, callback, automatic, decision.Item3)) { refreshing = false; remainingQuotes = everyQuotes - 1; lastDecision = decision; decisionRevision = revision; }
                else refreshing = true;
                return;
            }
            refreshing = true;
            var pending = context.PendingOrders.Select(o => o.Id).ToHashSet();
            // In local replay an owned id missing from the pending orders is dropped; otherwise a
            // cancel is sent once for each pending owned order not already cancelling.
            foreach (var id in owned.Keys.ToArray()) if (!context.HasExternalBackend && !pending.Contains(id)) owned.Remove(id); else if (!owned[id] && pending.Contains(id) && context.CancelOrder(id)) owned[id] = true;
            // Pending orders are read again in case the cancels above already removed them, which
            // lets replacements go out in the same event.
            if (!context.HasExternalBackend)
            {
                pending = context.PendingOrders.Select(o => o.Id).ToHashSet();
                foreach (var id in owned.Keys.Where(id => !pending.Contains(id)).ToArray()) owned.Remove(id);
            }
            if (owned.Count > 0) { Status = "Waiting for owned order completion or cancellation confirmation; no replacement orders"; return; }
            // refreshing stays true, so the next usable quote refreshes without throttling.
            if (!valid) { Status = "Waiting for a usable two-sided quote"; return; }
            using (context.CaptureManagedLimitOrders(symbol, Submitted, strict: !automatic, usable: valid, explicitRefreshOnly: false))
                callback();
            refreshing = false;
            remainingQuotes = everyQuotes - 1;
            lastDecision = decision;
            decisionRevision = revision;
            Status = owned.Count == 0 ? "No limit orders requested" : "Fresh limit orders submitted; awaiting broker or replay observations";
        }
        finally { active = false; }
    }

    private void Submitted(long id)
    {
        owned.Add(id, false);
        HasSubmitted = true;
    }

    /// <summary>
    /// Cancels all owned orders and sets suspended so the next refresh finishes the cleanup before
    /// submitting anything.
    /// </summary>
    public void Suspend(ReplayContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (active) throw new InvalidOperationException("A managed limit-order refresh cannot be nested.");
        context.CancellationToken.ThrowIfCancellationRequested();
        suspended = true;
        CancelOwned(context);
        Status = owned.Count == 0 ? "Outside configured trading hours" : "Outside configured trading hours; waiting for owned cancellation confirmation";
    }

    private void CancelOwned(ReplayContext context)
    {
        var pending = context.PendingOrders.Select(o => o.Id).ToHashSet();
        foreach (var id in owned.Keys.ToArray()) if (!context.HasExternalBackend && !pending.Contains(id)) owned.Remove(id); else if (!owned[id] && pending.Contains(id) && context.CancelOrder(id)) owned[id] = true;
        if (!context.HasExternalBackend)
        {
            pending = context.PendingOrders.Select(o => o.Id).ToHashSet();
            foreach (var id in owned.Keys.Where(id => !pending.Contains(id)).ToArray()) owned.Remove(id);
        }
    }

    /// <summary>
    /// Returns true only when every desired order is kept, submitted or amended with nothing left
    /// to wait for; on false the caller keeps refreshing set and leaves throttle and decision state
    /// unchanged.
    /// </summary>
    private bool RefreshSelectively(ReplayContext context, Action callback, bool automatic, decimal position)
    {
        var book = context.PendingOrders.Where(o => owned.ContainsKey(o.Id)).ToDictionary(o => o.Id);
        if (!context.HasExternalBackend)
        {
            foreach (var id in owned.Keys.Where(id => !book.ContainsKey(id)).ToArray())
            { owned.Remove(id); amendments.Remove(id); blockedAmendments.Remove(id); }
        }
        foreach (var id in amendments.Keys.ToArray()) if (book.TryGetValue(id, out var order) && order.Quantity == amendments[id].Quantity && order.LimitPrice == amendments[id].LimitPrice) amendments.Remove(id);
        // A pending or rejected amendment, a requested cancel, or an owned order not yet in the
        // book means a command is in flight, so nothing is sent twice.
        if (blockedAmendments.Count > 0 || amendments.Count > 0 || owned.Any(x => x.Value || !book.ContainsKey(x.Key)))
        { Status = blockedAmendments.Count > 0 ? "Price change rejected; review Orders and reconcile before restarting" : "Waiting for owned submit, modification or cancellation confirmation; no repeated commands"; return false; }
        var sellCapacity = context.SellLimitCapacity(symbol);
        // Unfilled amounts are used where fills are known: capacity 5 against sells of 4 and 3
        // unfilled totals 7, so every owned sell is cancelled.
        if (sellCapacity is { } capacity && book.Values.Where(o => o.Side == OrderSide.Sell).Sum(o => o.FilledQuantityOrNull is { } done ? o.Quantity - done : o.Quantity) > capacity)
        {
            foreach (var id in book.Values.Where(o => o.Side == OrderSide.Sell).Select(o => o.Id)) if (context.CancelOrder(id)) owned[id] = true;
            Status = "Waiting for sell cancellation confirmation after available long capacity decreased";
            return false;
        }

        // When the position has moved toward the target exposure, cancel that side's orders
        // before its pending capacity is expanded again.
        var target = maintenancePosition ?? lastDecision?.Position ?? position;
        // Example: maintenancePosition 10 and position 7 cancel the buy orders; a negative target
        // with a higher position cancels the sells instead.
        if (target > 0 && position < target || target < 0 && position > target)
        {
            var side = target > 0 ? OrderSide.Buy : OrderSide.Sell;
            var hadObsolete = false;
            var allCancelsRequested = true;
            foreach (var id in book.Values.Where(o => o.Side == side).Select(o => o.Id))
            { if (context.CancelOrder(id)) owned[id] = true; else allCancelsRequested = false; hadObsolete = true; }
            // If any cancel was refused, the old target stays and the next refresh tries the same
            // side again.
            if (allCancelsRequested) maintenancePosition = position;
            if (hadObsolete) { Status = "Waiting for this side's cancellation confirmation before expanding its pending capacity"; return false; }
        }
        maintenancePosition = position;
        var unused = book.Keys.ToHashSet();
        var deferred = false;
        using (context.CaptureManagedLimitOrders(symbol, Submitted, strict: !automatic, usable: true, explicitRefreshOnly: false,
            reconcile: (desired, submit) =>
            {
                // Prefer an existing order at the desired price, then the best-priced and oldest one,
                // so it keeps its queue position instead of a new order being submitted.
                if (desired.Quantity <= 0 || desired.LimitPrice is not > 0) throw new ArgumentOutOfRangeException(nameof(desired));
                // Candidates must match every attribute except quantity and price, and each book
                // order is claimed at most once.
                var existing = book.Values.Where(o => unused.Contains(o.Id) && o.Side == desired.Side && o.Type == desired.Type && o.TimeInForce == desired.TimeInForce && o.ExpiresAt == desired.ExpiresAt && o.Label == desired.Label && o.Comment == desired.Comment && o.StopLossPips == desired.StopLossPips && o.TakeProfitPips == desired.TakeProfitPips)
                    .OrderByDescending(o => o.LimitPrice == desired.LimitPrice).ThenBy(o => o.Side == OrderSide.Buy ? -o.LimitPrice : o.LimitPrice).ThenBy(o => o.Id)
                    .FirstOrDefault();
                if (existing is null) return submit();
                unused.Remove(existing.Id);
                // A replacement sets the total quantity, so known fills are added: 2 filled and 3
                // desired gives 5. Without fill data only an unchanged quantity can be kept.
                var desiredTotal = existing.FilledQuantityOrNull is { } alreadyFilled ? alreadyFilled + desired.Quantity : desired.Quantity == existing.Quantity ? existing.Quantity : (decimal?)null;
                if (desiredTotal is null)
                {
                    // Without fill information the amended total cannot be determined, so the order is cancelled.
                    if (context.CancelOrder(existing.Id)) owned[existing.Id] = true;
                    deferred = true;
                    return existing.Id;
                }
                if (existing.Quantity == desiredTotal && existing.LimitPrice == desired.LimitPrice) return existing.Id;
                // Only an external backend needs the expectation recorded for later confirmation;
                // a refused replacement leaves the refresh unfinished.
                if (context.ReplaceOrder(existing.Id, desiredTotal.Value, desired.LimitPrice))
                { if (context.HasExternalBackend) amendments[existing.Id] = (desiredTotal.Value, desired.LimitPrice); }
                else deferred = true;
                return existing.Id;
            }))
            callback();
        // Cancel existing orders that the callback no longer requested.
        foreach (var id in unused)
        {
            if (context.CancelOrder(id)) owned[id] = true;
            deferred = true;
        }
        Status = amendments.Count > 0 ? "Changed orders modified; waiting for broker confirmation" : deferred ? "Waiting for obsolete order cancellation; unchanged orders retained" : "Current limit orders retained";
        return !deferred && amendments.Count == 0;
    }
}
