/*
 * Gates order commands against the session's risk limits and turns broker quotes into market
 * events for strategy slots. A quote enters through Deliver, which points currentSlot at each
 * eligible slot in turn. DeliverCurrent then emits either a Quote event or midpoint bar events,
 * and DeliverEvent records each event and runs the strategy's OnEvent callback. Commands pass
 * through Prepare, which checks idempotency, scope, contract, arming, freshness and pending
 * changes, then calls CheckRisk before building an intent. CheckRisk and CheckAccountRisk both
 * size worst-case commitments from ReservedOrders, which merges observed broker orders with
 * unresolved journaled intents. Much of this reads the shared currentSlot, so it must be set
 * before those calls.
 */
using System.Runtime.InteropServices;
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.StrategyHost;
using StrategyDefinition = WelviTor.Execution.ExecutionStrategyInstanceDefinition;
namespace WelviTor.Execution;

/// <summary>Deterministic session state, including replay of external-looking order and event records.</summary>
public sealed partial class ExecutionSession : IAsyncDisposable
{
    /// <summary>
    /// Resolves through the current slot, so reassigning currentSlot changes the feed in use; a
    /// slot without a definition falls back to the session default.
    /// </summary>
    private ExecutionMarketFeed marketFeed => currentSlot.Definition?.Feed ?? defaultMarketFeed;
    /// <summary>
    /// The bars belong to the current slot, so each slot keeps its own forming bars for the same
    /// symbol.
    /// </summary>
    private Dictionary<string, FormingBar> formingBars => currentSlot.FormingBars;
    /// <summary>
    /// Replaces a broker order that a user reviewed. It succeeds only if the connection, arming,
    /// quote freshness and the order's current broker state all still match that review. The result
    /// is assigned inside the lock and read after it completes.
    /// </summary>
    public async Task<ExecutionIntent> ReplaceReviewedAsync(
        BrokerOrder reviewed, ExecutionOrder replacement, string connectionIdentity, string idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reviewed);
        ExecutionIntent? result = null;
        await Locked(async () =>
        {
            RequireReviewedConnection(connectionIdentity);
            RequireArmed();
            Fresh(reviewed.Symbol);
            // The review may be older than the last broker snapshot.  Re-read the order by its stable
            // identity and require the full reviewed economic state, then send only the confirmed prices.
            var current = KnownOrder(reviewed.BrokerOrderId);
            // Any difference in client reference, economic fields, filled quantity or status
            // aborts before anything reaches the broker.
            if (current.ClientReference != reviewed.ClientReference || FromBroker(current) != FromBroker(reviewed) ||
                current.FilledQuantity != reviewed.FilledQuantity || current.Status != reviewed.Status)
                throw ExecutionProtocol.Error("PendingOrder", "This order changed or filled after review. Select the current order again; no change was sent.");
            // Copies the reviewed quantity and prices onto the replacement, so equality holds only
            // when every other field already matches. For example, a replacement that flips the
            // side from Buy to Sell compares unequal and is rejected.
            if (replacement with { Quantity = reviewed.Quantity, LimitPrice = reviewed.LimitPrice, StopPrice = reviewed.StopPrice }
                != FromBroker(reviewed))
                throw ExecutionProtocol.Error("PendingOrder", "Only the reviewed order's prices and total quantity may change.");
            // Prepare still applies its general replace rules, such as requiring the new quantity
            // to exceed the filled quantity, before Send runs.
            result = await Send(Prepare(new(idempotencyKey, ExecutionCommandKind.Replace, replacement, reviewed.BrokerOrderId)), cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        return result!;
    }
    private void RequireReviewedConnection(string identity)
    {
        RequireConnection();
        // The review captured this canonical JSON of the connection, so any change to the account
        // or instrument mapping makes the strings differ.
        if (ExecutionConnectionIdentity.CanonicalJson(connection!) != identity)
            throw ExecutionProtocol.Error("PendingOrder", "The account or instrument mapping changed after review. Open a new review.");
    }
    public Task SetMarketFeedAsync(ExecutionMarketFeed feed, CancellationToken cancellationToken = default) => Locked(() =>
    {
        // Mid-run changes would make existing indicator history and forming bars ambiguous.
        if (HasRunningStrategies) throw ExecutionProtocol.Error("State", "Stop the strategy before changing its market feed.");
        // The interval is checked inclusively, so 1 and 86400 pass while 0 and 86401 are rejected.
        if (!Enum.IsDefined(feed.Mode) || feed.BarIntervalSeconds is < 1 or > 86_400)
            throw ExecutionProtocol.Error("Feed", "Select Quotes, Trades, or midpoint bars with an interval between 1 and 86400 seconds.");
        defaultMarketFeed = feed with { };
        // Do not synthesize a bar across the time when no feed was receiving observations.
        formingBars.Clear(); currentEvent = null;
        return Task.CompletedTask;
    }, cancellationToken, true);
    private async Task Deliver(BrokerQuote quote, CancellationToken token)
    {
        // No-strategy observation intentionally uses the idle slot. Strategy warm-up already collects
        // history independently of this mode.
        if (!HasRunningStrategies)
        {
            // Pointing currentSlot at the idle slot makes marketFeed and formingBars resolve to
            // that slot's state.
            currentSlot = idleSlot;
            await DeliverCurrent(quote, token).ConfigureAwait(false);
            return;
        }
        // A paused slot must not accumulate ticks as if it were ready. It will resume from this live feed.
        foreach (var slot in RunningSlots().Where(s => !s.Warming && !s.ScheduledWait && s.QuoteWaitStatus is null &&
            s.Definition.Symbols.Contains(quote.Symbol, StringComparer.Ordinal)))
        {
            currentSlot = slot; await DeliverCurrent(quote, token).ConfigureAwait(false);
        }
    }
    private async Task DeliverCurrent(BrokerQuote quote, CancellationToken token)
    {
        if (marketFeed.Mode == ExecutionMarketMode.Quotes)
        {
            // ordinal + 1 is the value DeliverEvent assigns next; checked arithmetic throws on
            // overflow instead of wrapping.
            await DeliverEvent(new Quote(quote.ObservedUtc, quote.Symbol, checked(ordinal + 1), quote.Bid, quote.Ask, quote.BidSize, quote.AskSize), token).ConfigureAwait(false);
            return;
        }
        // Trade and quote-midpoint bars intentionally share one deterministic cadence. Their source
        // is explicit; other OHLC sources are not derived from Trades.
        var bucket = quote.ObservedUtc.ToUnixTimeSeconds() / marketFeed.BarIntervalSeconds;
        // Midpoint of bid and ask; for example, bid 10.00 and ask 10.05 give 10.025.
        var midpoint = quote.Bid + (quote.Ask - quote.Bid) / 2.0m;
        // A bar closes only when a quote arrives in a later bucket. It is stamped with that
        // quote's time and carries zero volume.
        if (formingBars.TryGetValue(quote.Symbol, out var current) && bucket != current.Bucket)
        {
            await DeliverEvent(new BarClose(quote.ObservedUtc, quote.Symbol, checked(ordinal + 1), current.Open,
                current.High, current.Low, current.Close, 0m), token).ConfigureAwait(false);
            formingBars.Remove(quote.Symbol);
        }
        // A new bar starts with all four prices at the midpoint and emits BarOpen. Later quotes in
        // the same bucket update high, low and close without emitting anything.
        if (!formingBars.TryGetValue(quote.Symbol, out current))
        {
            formingBars[quote.Symbol] = new(bucket, midpoint, midpoint, midpoint, midpoint);
            await DeliverEvent(new BarOpen(quote.ObservedUtc, quote.Symbol, checked(ordinal + 1), midpoint), token).ConfigureAwait(false);
        }
        else formingBars[quote.Symbol] = current with { High = Math.Max(current.High, midpoint),
            Low = Math.Min(current.Low, midpoint), Close = midpoint };
    }
    private async Task DeliverEvent(MarketEvent value, CancellationToken token)
    {
        // The ordinal advances once per event, which keeps it equal to the ordinal + 1 that
        // callers embedded in the event.
        currentEvent = value; ordinal = checked(ordinal + 1);
        // Without a runtime, the event only updates currentEvent and the ordinal.
        if (runtime is not null) currentSlot.MarketHistory.Observe(value);
        // Each call gives the strategy an external replay context backed by a new Backend over
        // this session.
        if (runtime is not null) await Callback(() => runtime.Strategy.OnEvent(ReplayContext.CreateExternal(new Backend(this)), value), token).ConfigureAwait(false);
    }
    /// <summary>
    /// Refreshes broker observations only while the session is disarmed and no strategy runs. Any
    /// failure faults the session and is rethrown.
    /// </summary>
    public Task RefreshObservationsAsync(CancellationToken cancellationToken = default) => Locked(async () =>
    {
        RequireConnection();
        if (state == ExecutionState.Armed || HasRunningStrategies)
            throw ExecutionProtocol.Error("State", "Read-only observation recovery requires a stopped, disarmed account.");
        try { await Refresh(cancellationToken).ConfigureAwait(false); }
        catch (Exception ex)
        {
            Fault("Broker observations are unavailable. Reconcile before arming again.");
            // The fault counts as recoverable only when the thrown exception is the pending broker
            // quote failure itself, a connection still exists, and no stop cleanup has failed.
            recoverableBrokerQuoteFault = ReferenceEquals(ex, pendingBrokerQuoteFailure) && connection is not null && !HasStopCleanupFailure;
            throw;
        }
    }, cancellationToken);
    /// <summary>
    /// Turns a command into a Prepared intent. A repeated idempotency key returns the earlier
    /// intent before any connection or risk check runs.
    /// </summary>
    private ExecutionIntent Prepare(ExecutionCommand command)
    {
        // While the managed-order clock callback is active, only Cancel commands are accepted.
        if (managedOrderClockCallback && command.Kind != ExecutionCommandKind.Cancel) throw ExecutionProtocol.Error("Callback", "Managed-order clock checks can only cancel existing owned orders.");
        ExecutionProtocol.Text(command.IdempotencyKey, 50);
        // Only ASCII letters, digits, '-' and '_' pass, so a key such as "order 1" is rejected
        // because of its space.
        if (command.IdempotencyKey.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw ExecutionProtocol.Error("Idempotency", "Use an ASCII alphanumeric idempotency key with optional dash or underscore.");
        // Searches both journaled intents and intents queued for sending.
        var existing = journal.Data.Intents.Concat(queued).SingleOrDefault(i => i.IdempotencyKey == command.IdempotencyKey);
        if (existing is not null)
        {
            // The broker order ID is compared only for non-Submit commands; every other listed
            // field must match for the reuse to be accepted.
            if (existing.Kind != command.Kind || existing.Order != command.Order || existing.IsManual != command.IsManual ||
                existing.PositionClose != command.PositionClose || (command.Kind != ExecutionCommandKind.Submit && existing.BrokerOrderId != command.BrokerOrderId))
                throw ExecutionProtocol.Error("Idempotency", "The idempotency key was already used for another command.");
            return existing;
        }
        RequireConnection();
        command.PositionClose?.Validate(command.Kind, command.Order, connection!.Provider, command.IsManual);
        if (command.PositionClose is not null && broker is not IExecutionPositionCloseBroker)
            throw ExecutionProtocol.Error("PositionAction", "This broker cannot close a specific position ID.");
        // When callbackThread is nonzero, the command is attributed to currentSlot, as the intent
        // fields below show, and must stay within that slot's instruments.
        if (callbackThread != 0 && !InCurrentScope(command.Order.Symbol))
            throw ExecutionProtocol.Error("StrategyScope", "This strategy instance cannot trade an instrument outside its assigned scope.");
        // For non-cancel commands, a broker that implements IExecutionPriceRules has its verified
        // instruments used in place of the connection's list.
        var contracts = command.Kind != ExecutionCommandKind.Cancel && broker is IExecutionPriceRules verified
            ? connection! with { Instruments = verified.GetVerifiedPriceInstruments() } : connection!;
        ExecutionProtocol.Order(command.Order, contracts);
        // The expiry must be strictly later than now; a cancel skips this check.
        if (command.Order.ExpiresAt is { } expiresAt && expiresAt <= clock.GetUtcNow() && command.Kind != ExecutionCommandKind.Cancel)
            throw ExecutionProtocol.Error("Expiry", "The explicit expiry must be in the future.");
        // Cancels skip arming, freshness and risk checks, so cancellation stays possible while
        // disarmed or stale.
        if (command.Kind != ExecutionCommandKind.Cancel) { RequireAppliedQuoteSymbol(command.Order.Symbol); DemandResolvedInstrument(command.Order.Symbol); RequireArmed(); Fresh(command.Order.Symbol);
            CheckRisk(command, callbackThread != 0 ? currentSlot.Id : null); }
        if (command.Kind != ExecutionCommandKind.Submit)
        {
            // If a replaced order has filled 30, a replacement quantity of 30 is rejected and 31
            // passes.
            var known = KnownOrder(command.BrokerOrderId);
            if (command.Kind == ExecutionCommandKind.Replace && (known.Symbol != command.Order.Symbol ||
                known.Side != command.Order.Side || known.Type != command.Order.Type || known.TimeInForce != command.Order.TimeInForce ||
                command.Order.Quantity <= known.FilledQuantity.GetValueOrDefault()))
                throw ExecutionProtocol.Error("Order", "Replacement must retain instrument, side, type and duration and exceed filled quantity.");
            // A Prepared or Unknown cancel blocks any further change to the same order, and a
            // pending replace blocks another replace. A cancel after a pending replace is still
            // allowed.
            if (IntentIndex.Pending.Concat(queued).Any(i => i.BrokerOrderId == command.BrokerOrderId &&
                (i.Kind == ExecutionCommandKind.Cancel || (command.Kind != ExecutionCommandKind.Cancel && i.Kind == ExecutionCommandKind.Replace)) && i.Status is ExecutionIntentStatus.Prepared or ExecutionIntentStatus.Unknown))
                throw ExecutionProtocol.Error("Unresolved", "Reconcile the previous change before changing this order again.");
        }
        // Pending plus queued intents are counted against the limit; cancels are exempt so open
        // orders can always be withdrawn.
        if (command.Kind != ExecutionCommandKind.Cancel && IntentIndex.Pending.Length + queued.Count >= MaximumLifecycleIdentities)
            throw ExecutionProtocol.Error("OutstandingRequests", "The unresolved execution request limit has been reached. Reconcile outstanding requests before adding or replacing orders. Cancellation remains available.");
        // IDs increase by one with overflow checking. The strategy fields and sell capacity are
        // filled only for commands made inside a strategy callback.
        return new(nextId = checked(nextId + 1), command.IdempotencyKey, command.Kind, command.Order with { },
            command.BrokerOrderId, ExecutionIntentStatus.Prepared, null, clock.GetUtcNow().ToUniversalTime())
        { IsManual = command.IsManual, PositionClose = command.PositionClose,
            StrategyInstanceId = callbackThread == 0 ? null : currentSlot.Id,
            StrategyActivationId = callbackThread == 0 ? null : currentSlot.ActivationId,
            SellCapacityAtDecision = callbackThread == 0 ? null : CaptureSellCapacity(command) };
    }
    /// <summary>
    /// Direct trading bypasses all numeric limits and keeps only the quote and contract checks.
    /// When alreadyRecorded is set, the command already counts once in the per-minute total and is
    /// subtracted.
    /// </summary>
    private void CheckRisk(ExecutionCommand command, string? strategyInstanceId = null, bool alreadyRecorded = false)
    {
        var order = command.Order;
        if (directTrading) { RequireAppliedQuoteSymbol(order.Symbol); ValidateTradableContract(order); return; }
        var limits = risk;
        RequireAppliedQuoteSymbol(order.Symbol);
        if (order.Quantity > limits.MaximumOrderQuantity) throw ExecutionProtocol.Error("Risk", "Maximum order quantity exceeded.");
        var selectedQuotes = RiskQuotes(order.Symbol);
        // Single requires exactly one risk quote for the order's symbol and throws otherwise.
        var quote = selectedQuotes.Single(q => q.Source.Symbol == order.Symbol);
        // Conservative worst-case price: the highest of ask, limit and stop, whatever the side.
        var worstPrice = Math.Max(quote.Ask, Math.Max(order.LimitPrice ?? quote.Ask, order.StopPrice ?? quote.Ask));
        if (AccountNotional(order.Symbol, worstPrice, order.Quantity) > limits.MaximumOrderNotional)
            throw ExecutionProtocol.Error("Risk", "Maximum order notional in account currency exceeded.");
        ValidateTradableContract(order);
        // The reserved list already contains the incoming order: a Submit is appended and a
        // Replace widens its target order.
        var reserved = ReservedOrders(command);
        if (reserved.Count > limits.MaximumOpenOrders) throw OpenOrderLimit(reserved.Count, command.Kind == ExecutionCommandKind.Submit, strategyInstanceId);
        // A symbol with no reported position counts as flat (0).
        var position = observed.Positions.SingleOrDefault(p => p.Symbol == order.Symbol)?.Quantity ?? 0m;
        var buys = reserved.Where(o => o.Symbol == order.Symbol && o.Side == OrderSide.Buy).Sum(o => o.Quantity);
        var sells = reserved.Where(o => o.Symbol == order.Symbol && o.Side == OrderSide.Sell).Sum(o => o.Quantity);
        // Account-wide direction floors and absolute limits are independent per symbol.
        CheckPositionExposure(order.Symbol, position, buys, sells, true, strategyInstanceId);
        // Initial reserve: stock buys fund cash; stock sells may liquidate owned shares;
        // all margin-product commitments consume buying power. Without reported buying power,
        // only known Cash covers commitments, and only when no margin product is involved.
        var grossOrderNotional = reserved.Where(o => o.Side == OrderSide.Buy ||
            connection!.Instruments.Single(i => i.Symbol == o.Symbol).AssetType != "Stock")
            .Sum(o => AccountNotional(o.Symbol, Math.Max(selectedQuotes.Single(q => q.Source.Symbol == o.Symbol).Ask, Math.Max(o.LimitPrice ?? 0, o.StopPrice ?? 0)), o.Quantity));
        bool requiresReservePower = reserved.Any(o => connection!.Instruments.Single(i => i.Symbol == o.Symbol).AssetType != "Stock");
        // Reported buying power wins. Otherwise cash, floored at zero, is used only when it is
        // known and no non-stock order is reserved; in every other case the value is null and any
        // positive commitment is rejected.
        var effectiveBuyingPower = observed.Account.BuyingPower
            ?? (requiresReservePower || !observed.Account.CashIsKnown ? null : (decimal?)Math.Max(0m, observed.Account.Cash));
        // This is a fail-closed account-level commitment proxy, not per-order locking.
        if (grossOrderNotional > 0 &&
            (effectiveBuyingPower is null || grossOrderNotional > effectiveBuyingPower.Value))
            throw ExecutionProtocol.Error("Risk", "Broker buying power does not cover conservative gross order commitments in account currency. Margin products reserve their full notional on both sides.");
        // Submission times older than 60 seconds are dropped, so the count covers a sliding
        // minute.
        submittedAt.RemoveAll(t => clock.GetElapsedTime(t).TotalSeconds >= 60);
        // With a limit of 10, nine recent submissions plus one queued command reach 10, and the
        // command is rejected.
        if (submittedAt.Count + queued.Count - (alreadyRecorded ? 1 : 0) >= limits.MaximumOrdersPerMinute) throw ExecutionProtocol.Error("Risk", "Maximum commands per minute exceeded.");
    }
    private List<ExecutionOrder> ReservedOrders(ExecutionCommand? incoming = null)
    {
        // The incoming command's own intent (same idempotency key) is already journaled as Prepared
        // when the broker preflight re-checks it, so it is left out and does not count against itself.
        // Queued intents are Prepared too but not yet sent, so only journaled intents are read.
        var unresolved = IntentIndex.Pending.Where(i => i.IdempotencyKey != incoming?.IdempotencyKey && i.Status is ExecutionIntentStatus.Prepared or ExecutionIntentStatus.Unknown ||
            false).ToArray();
        // Every unresolved non-cancel intent must name an order that the broker currently reports.
        if (unresolved.Any(u => u.Kind != ExecutionCommandKind.Cancel && !observed.Orders.Any(o => o.BrokerOrderId == u.BrokerOrderId)))
            throw ExecutionProtocol.Error("Unresolved", "An unresolved broker order change is absent from current orders; terminal reconciliation is required.");
        var reserved = new List<ExecutionOrder>();
        foreach (var order in observed.Orders)
        {
            // The broker's reported fill is available here even after cancel/replace rejection, so it
            // remains a deterministic lower bound for any successors.
            var filled = order.FilledQuantity.GetValueOrDefault();
            // Starts from the broker's current order, reduced by its reported fill, which the
            // later Reserve calls reuse through ref.
            var remaining = Reserve(FromBroker(order), ref filled);
            // A successor order ID represents the unknown/manual portion; do not count the original twice.
            foreach (var u in unresolved.Where(u => u.BrokerOrderId == order.BrokerOrderId && ReferenceEquals(u, unresolved.LastOrDefault(x => x.BrokerOrderId == order.BrokerOrderId) ??
                    (incoming is null || incoming.Kind != ExecutionCommandKind.Replace || incoming.BrokerOrderId != order.BrokerOrderId ? u : null))))
                remaining = Widen(remaining, Reserve(u.Order, ref filled));
            // An incoming replace also widens its target order instead of being added as a
            // separate order.
            if (incoming?.Kind == ExecutionCommandKind.Replace && incoming.BrokerOrderId == order.BrokerOrderId) remaining = Widen(remaining, Reserve(incoming.Order, ref filled));
            reserved.Add(remaining);
        }
        reserved.AddRange(unresolved.Where(u => u.Kind != ExecutionCommandKind.Cancel && !observed.Orders.Any(o => o.BrokerOrderId == u.BrokerOrderId)).Select(u => u.Order));
        // A new submission is counted as an extra open order.
        if (incoming?.Kind == ExecutionCommandKind.Submit) reserved.Add(incoming.Order);
        return reserved;
    }
    /// <summary>
    /// Re-checks account-wide exposure with no incoming command. The open-order count and
    /// per-instrument position bounds are checked, but not notional or buying power.
    /// </summary>
    private void CheckAccountRisk()
    {
        if (directTrading) return;
        var limits = risk;
        var reserved = ReservedOrders();
        if (reserved.Count > limits.MaximumOpenOrders) throw OpenOrderLimit(reserved.Count, false);
        foreach (var instrument in connection!.Instruments)
        {
            var position = observed.Positions.SingleOrDefault(p => p.Symbol == instrument.Symbol)?.Quantity ?? 0m;
            var buys = reserved.Where(o => o.Symbol == instrument.Symbol && o.Side == OrderSide.Buy).Sum(o => o.Quantity);
            var sells = reserved.Where(o => o.Symbol == instrument.Symbol && o.Side == OrderSide.Sell).Sum(o => o.Quantity);
            CheckPositionExposure(instrument.Symbol, position, buys, sells, false);
        }
    }
    /// <summary>
    /// Bounds the possible position: every reserved sell could fill first (minimum) and every
    /// reserved buy could fill first (maximum). For example, position 5 with buys 10 and sells 8
    /// gives a range from -3 to 15.
    /// </summary>
    private void CheckPositionExposure(string symbol, decimal position, decimal buys, decimal sells, bool incoming,
        string? strategyInstanceId = null)
    {
        var limits = risk;
        var minimum = position - sells; // Worst case assumes opposite orders may fill before reducing.
        var maximum = position + buys;
        bool shortViolation = !limits.AllowShort && minimum < 0;
        bool absoluteViolation = maximum > limits.MaximumAbsolutePosition || minimum < -limits.MaximumAbsolutePosition;
        if (!shortViolation && !absoluteViolation) return;
        // Prefer the explicit account-regime cause if both fixed limits are breached; details expose every input.
        var field = shortViolation ? ExecutionRiskField.AllowShort : ExecutionRiskField.MaximumAbsolutePosition;
        var exposure = new ExecutionPositionExposure(symbol, position, buys, sells, minimum, maximum, limits.MaximumAbsolutePosition, limits.AllowShort);
        var cause = shortViolation ? "Allow short positions is off; reserved sell orders could create a short position." :
            "Absolute position limit exceeded by the worst-case reserved order exposure.";
        var both = shortViolation && absoluteViolation ? " The absolute position limit would also be exceeded." : "";
        throw new ExecutionException("Risk", cause + FormattableString.Invariant($" Symbol: {symbol}; current position: {position}; reserved buys: {buys}; reserved sells: {sells}; projected position range: {minimum} to {maximum}; absolute position limit: {limits.MaximumAbsolutePosition}; Allow short: {limits.AllowShort}.") +
            both + " Opposite-side orders do not offset each other because either side can fill first. Order quantity limit is a separate per-order cap.")
        {
            RiskViolation = new ExecutionRiskViolation(field, shortViolation ? 0 : limits.MaximumAbsolutePosition,
                position, shortViolation ? minimum : Math.Max(Math.Abs(minimum), Math.Abs(maximum)), incoming, strategyInstanceId)
            { PositionExposure = exposure }
        };
    }
    private ExecutionException OpenOrderLimit(int proposed, bool incoming, string? strategyInstanceId = null)
    {
        // For an incoming order the proposed total includes it, so proposed 6 is reported as 5
        // already reserved.
        var currentReserved = proposed - (incoming ? 1 : 0); var limit = risk.MaximumOpenOrders;
        var message = (incoming ? "Maximum open orders exceeded." : "Broker and unresolved orders exceed the open-order limit.") +
            FormattableString.Invariant($" Already reserved: {currentReserved}; proposed total: {proposed}; account limit: {limit}.") + " Review the strategy's number of simultaneous orders and the Open orders account limit. No limit was changed.";
        return new ExecutionException("Risk", message) { RiskViolation = new(ExecutionRiskField.MaximumOpenOrders, limit, currentReserved, proposed, incoming, strategyInstanceId) };
    }
    private void PersistIntent(ExecutionIntent value)
    {
        // Replaces the journaled intent that has the same key and saves the whole journal. An
        // intent not already present is not added.
        journal.Save(journal.Data with
        {
            Intents = journal.Data.Intents.Select(i => i.IdempotencyKey == value.IdempotencyKey ? value : i).ToArray()
        });
    }
    /// <summary>Disables only the strategy whose callback emitted the invalid request.</summary>
    private void StopLocallyRejectedStrategy(StrategySlot slot, ExecutionIntent intent)
    {
        // StopCurrentCore acts on currentSlot, so the rejected slot is swapped in and the caller's
        // slot is restored in finally.
        var owner = currentSlot;
        try
        {
            currentSlot = slot;
            // The runtime was rejected after the intent was recorded, so normal Stop cleanup may see
            // the new unresolved rejected order and fail with Unknown Order. Preserve that local failure
            // instead of escaping the callback wrapper. A manual Stop can still return terminal locally
            // observed orders without broker I/O; do not escalate its ordinary outcome to Faulted.
            try { StopCurrentCore(false); }
            catch { slot.StopCleanupFailed = true; }
            // Warm-up state is cleared whether or not cleanup succeeded, so the slot is no longer
            // treated as warming.
            slot.Warming = false; slot.WarmupStatus = null;
            // Preserve the exact fail-closed reason while allowing the stopped session to reconcile
            // cleanup without destructive recovery.
            slot.Error = "Local request " + intent.LocalOrderId + " was rejected before sending. " +
                ExecutionCommandDiagnostics.Describe(intent.CommandDiagnostic) +
                " This strategy's callbacks are stopped. Use Stop this strategy to cancel its remaining pending orders, then correct its source or parameters before restarting. Other strategy instances remain available." +
                (slot.StopCleanupFailed ? " Strategy stop cleanup also failed." : "");
        }
        finally { currentSlot = owner; }
    }
    /// <summary>
    /// Quote-wait errors raised outside the managed-order clock callback and outside OnStart pause
    /// the current slot and reject its unsent quote-dependent commands instead of propagating. Any
    /// other exception propagates unchanged.
    /// </summary>
    private async Task Callback(Action action, CancellationToken token, string callback = "OnEvent")
    {
        try { await CallbackCore(action, token, callback).ConfigureAwait(false); }
        catch (ExecutionException ex) when (managedOrderClockCallback is false && callback is not "OnStart" && CanWaitForQuoteError(ex))
        {
            PauseForQuotes(currentSlot, ex.Message);
            RejectUnsentQuoteCommands();
        }
    }
}
