/*
 * Delivers queued order, fill and position notifications to the running strategy's lifecycle
 * callbacks, and sends queued commands whose results come back as acknowledged or rejected
 * notifications on the same queue. The drain loop stops early when quotes are awaited, a scheduled
 * wait is active or cooperative polling asks it to yield. A quote-readiness failure pauses the
 * slot instead of propagating. Readiness checks compare the current market snapshot, taken from an
 * attached live source or built from broker quotes, against the session captured when that source
 * was attached. Strategy console output is kept in a bounded log, and every position-adjustment
 * entry point ends in one reviewed-submission call.
 */
using System.Text.Json;
using WelviTor.Engine;

namespace WelviTor.Execution;

public sealed partial class ExecutionSession : IAsyncDisposable
{
    /// <summary>
    /// Builds the update delivered to the strategy after a queued command is sent. Submit and
    /// Replace map directly and any other command kind maps to Cancel. Replanning after
    /// reconciliation is requested for sell-capacity replans, and for quote-readiness replans only
    /// when automatic quote waiting is on. A reason is set only for rejections, and its text
    /// depends on whether the intent's error code is "NotSent".
    /// </summary>
    private StrategyOrderUpdate CommandNotification(ExecutionIntent intent, long orderId, StrategyEventSource origin, StrategyOrderUpdateKind kind)
    {
        var order = intent.Order;
        // The event timestamp is the session clock's current time normalized to UTC; the local and
        // broker order ids identify the order, and the other fields are copied from the intent's
        // order.
        return new(new(origin, clock.GetUtcNow().ToUniversalTime(), null, null, orderId, intent.BrokerOrderId), kind, order.Symbol, order.Side, order.Type, order.Quantity, null, order.LimitPrice, order.StopPrice, order.TimeInForce, order.ExpiresAt)
        {
            CommandKind = intent.Kind switch { ExecutionCommandKind.Submit => StrategyOrderCommandKind.Submit, ExecutionCommandKind.Replace => StrategyOrderCommandKind.Replace, _ => StrategyOrderCommandKind.Cancel },
            CommandId = intent.IdempotencyKey,
            ReplanAfterReconciliation = ExecutionCommandDiagnostics.IsSellCapacityReplan(intent) || (AutomaticallyWaitForFreshQuotes && ExecutionCommandDiagnostics.IsQuoteReadinessReplan(intent)),
            Timing = intent.Timing,
            Reason = kind == StrategyOrderUpdateKind.Rejected ? intent.ErrorCode == "NotSent" ? "This command was rejected before sending; its original order, if any, remains unchanged." : "The broker rejected this command; a rejected change does not terminate the original order." : null
        };
    }

    /// <summary>
    /// Does nothing while market commands are deferred. An ExecutionException accepted by
    /// CanWaitForQuoteError pauses the current slot for quotes and rejects its unsent quote
    /// commands; any other exception propagates.
    /// </summary>
    private async Task DrainLifecycle(CancellationToken token)
    {
        if (deferMarketCommands) return;
        try { await DrainLifecycleCore(token).ConfigureAwait(false); }
        catch (ExecutionException exception) when (CanWaitForQuoteError(exception))
        {
            PauseForQuotes(currentSlot, exception.Message);
            RejectUnsentQuoteCommands();
        }
    }

    /// <summary>
    /// Quote waits are refreshed and sell-capacity cancellations drained before anything is
    /// delivered, and the method returns at once if the slot then has a scheduled wait or a quote
    /// wait.
    /// </summary>
    private async Task DrainLifecycleCore(CancellationToken token)
    {
        UpdateQuoteWaits();
        await DrainSellCapacityCancellations(token).ConfigureAwait(false);
        if (currentSlot.ScheduledWait || currentSlot.QuoteWaitStatus is not null)
            return;

        var deliveryStarted = clock.GetTimestamp();
        var deliveredNotifications = 0;
        // Each pass handles one item, and the loop ends when the participant or runtime is gone, a
        // quote wait begins, or both the notification queue and the current instance's commands
        // are empty.
        while (lifecycle is { } participant && runtime is not null && currentSlot.QuoteWaitStatus is null && (lifecycleQueue.Count > 0 || HasCurrentQueuedCommands))
        {
            // Under cooperative polling the drain yields after 256 items, or after at least one
            // item once 250 ms have passed since it started. For example, 10 items taking 300 ms
            // stop before the 11th. The flag is set here, and any drain reaching this check
            // returns immediately while it remains true.
            if (cooperativeMarketPolling && (cooperativePulseYielded || CooperativeAccountRefreshNeeded || deliveredNotifications >= 256 || (deliveredNotifications > 0 && clock.GetElapsedTime(deliveryStarted).TotalMilliseconds >= 250)))
            { cooperativePulseYielded = true; return; }
            // Counts sent commands as well as delivered notifications.
            deliveredNotifications++;
            // These checks run before every item, so cancellation, a lifecycle failure, disarming
            // or an account-risk breach raised during the previous await stops the loop before the
            // next delivery.
            token.ThrowIfCancellationRequested();
            ThrowLifecycleFailure();
            LifecycleStep();
            RequireArmed();
            FreshForObservation();
            CheckAccountRisk();
            // Notifications take priority: a queued command is sent only when no notification is
            // waiting.
            if (lifecycleQueue.TryDequeue(out var notification))
                using (var consoleScope = CaptureStrategyConsole())
                {
                    // Orders placed from inside the callback are allowed and tied to this token
                    // and thread. The observed market event is hidden for the callback's duration
                    // and restored in the finally block.
                    AuthorizeSubmission();
                    callbackToken = token;
                    callbackThread = Environment.CurrentManagedThreadId;
                    ordersAllowed = true;
                    var observedEvent = currentEvent;
                    currentEvent = null;
                    // Strategies that are not context-aware skip binding and unbinding through the
                    // null-conditional calls.
                    var aware = runtime.Strategy as IStrategyContextAware; Exception? failure = null;
                    try
                    {
                        // Lifecycle callbacks must have no market-data context.
                        var context = ReplayContext.CreateExternal(new Backend(this));
                        InvokeStrategy(() => aware?.BindContext(context), nameof(IStrategyContextAware.BindContext));
                        switch (notification)
                        {
                            case StrategyOrderUpdate update: InvokeStrategy(() => participant.OnOrderUpdate(context, update), nameof(IStrategyLifecycle.OnOrderUpdate)); break;
                            case StrategyFill fill: InvokeStrategy(() => participant.OnFill(context, fill), nameof(IStrategyLifecycle.OnFill)); break;
                            case StrategyPositionUpdate update: InvokeStrategy(() => participant.OnPositionChanged(context, update), nameof(IStrategyLifecycle.OnPositionChanged)); break;
                            // An unknown notification type fails like a callback fault, so the
                            // unbind and state reset below still run.
                            default: throw ExecutionProtocol.Error("Lifecycle", "An unsupported lifecycle notification was queued.");
                        }
                    }
                    catch (Exception exception) { failure = exception; throw; }
                    finally
                    {
                        // A cleanup fault cannot replace the primary trading fault; otherwise
                        // the exception being unwound would be hidden. Keep a cleanup-only fault.
                        try { InvokeStrategy(() => aware?.UnbindContext(), nameof(IStrategyContextAware.UnbindContext)); }
                        catch when (failure is not null) { stopCleanupFailed = true; }
                        finally
                        {
                            // This reset runs even when unbinding throws, so orders are never left
                            // allowed after the callback returns.
                            callbackThread = 0;
                            ordersAllowed = false;
                            currentEvent = observedEvent;
                        }
                    }
                }
            else
            {
                // Takes the earliest queued intent owned by the current instance; First throws if
                // there is none.
                var intent = queued.First(OwnedByCurrentInstance);
                queued.Remove(intent);
                var result = await Send(intent, token).ConfigureAwait(false);
                // Only commands registered in lifecycleCommands report back. A Rejected status
                // becomes a Rejected update and any other status becomes Acknowledged; the update
                // is delivered on a later pass of this loop.
                if (lifecycle is not null && lifecycleCommands.TryGetValue(intent.LocalOrderId, out var id))
                    QueueLifecycle(CommandNotification(result, id, StrategyEventSource.LocalIntent, result.Status == ExecutionIntentStatus.Rejected ? StrategyOrderUpdateKind.Rejected : StrategyOrderUpdateKind.Acknowledged));
                // Checked after each send so that a market failure recorded during Send stops the
                // drain before the next item.
                ThrowDeferredMarketFailure();
            }
        }
    }

    /// <summary>
    /// Collects local ids of reconciled intents that are still the latest live command for their
    /// broker order, where a running slot tracks the order's submit and has not seen it reach a
    /// terminal state. The first pass records each broker order's first Submit and its highest
    /// LocalOrderId among intents that are neither rejected nor operator-resolved. Example: submit
    /// 5 and replace 7 for broker order B, both reconciled: 5 is skipped because 7 is higher, and 7
    /// is added unless B is observed as filled, cancelled, expired or rejected.
    /// </summary>
    private HashSet<long> OwnedTerminalEvidenceRequests()
    {
        var evidence = new HashSet<long>();
        var slots = RunningSlots();
        // Without running slots no evidence is requested.
        if (slots.Length == 0) return evidence;
        var submits = new Dictionary<string, ExecutionIntent>(StringComparer.Ordinal);
        var oldest = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var intent in journal.Data.Intents)
        {
            if (intent.BrokerOrderId is not { } id) continue;
            if (intent.Kind == ExecutionCommandKind.Submit) submits.TryAdd(id, intent);
            if (intent.Status is not (ExecutionIntentStatus.Rejected or ExecutionIntentStatus.OperatorResolved) && (!oldest.TryGetValue(id, out var local) || intent.LocalOrderId > local)) oldest[id] = intent.LocalOrderId;
        }
        foreach (var intent in journal.Data.Intents)
        {
            if (intent.Status != ExecutionIntentStatus.Reconciled || intent.BrokerOrderId is not { } id) continue;
            // The oldest lookup cannot miss here, because a Reconciled intent was itself counted
            // in the first pass.
            if (!submits.TryGetValue(id, out var submit) || oldest[id] > intent.LocalOrderId) continue;
            if (slots.Any(slot => slot.LifecycleCommands.ContainsKey(submit.LocalOrderId) && (!slot.LifecycleOrders.TryGetValue(id, out var order) || ObservedOrderKind(order) is not (StrategyOrderUpdateKind.Filled or StrategyOrderUpdateKind.Cancelled or StrategyOrderUpdateKind.Expired or StrategyOrderUpdateKind.Rejected)))) evidence.Add(intent.LocalOrderId);
        }
        return evidence;
    }

    /// <summary>
    /// Status matching is exact and case-sensitive. A working status with a positive filled
    /// quantity counts as partially filled. An unrecognized status yields null, which the evidence
    /// check treats as non-terminal.
    /// </summary>
    private static StrategyOrderUpdateKind? ObservedOrderKind(BrokerOrder order) => order.Status switch
    {
        "Accepted" or "Working" or "Placed" or "Submitted" or "PreSubmitted" => order.FilledQuantity is > 0 ? StrategyOrderUpdateKind.PartiallyFilled : StrategyOrderUpdateKind.Accepted,
        "PartiallyFilled" or "PartialFill" or "Fill" => StrategyOrderUpdateKind.PartiallyFilled,
        "Filled" or "FinalFill" => StrategyOrderUpdateKind.Filled,
        "Cancelled" or "ApiCancelled" => StrategyOrderUpdateKind.Cancelled,
        "Expired" => StrategyOrderUpdateKind.Expired,
        "Rejected" => StrategyOrderUpdateKind.Rejected,
        _ => null,
    };

    /// <summary>
    /// Replaces or, with null, detaches the live source under the session lock, and only while no
    /// strategy runs and the session is not armed. A subscription is validated and, when a broker
    /// is connected, checked against its instrument mapping. Afterwards all bar, delivery and event
    /// state is cleared so nothing from the previous source carries over, and the cursor starts at
    /// the snapshot's last ordinal, or 0.
    /// </summary>
    public Task AttachMarketSourceAsync(ILiveMarketFeed? source, CancellationToken cancellationToken = default) =>
        Locked(() =>
        {
            if (HasRunningStrategies || state == ExecutionState.Armed)
                throw ExecutionProtocol.Error("FeedState", "Stop the strategy and disarm before changing the live data source.");
            var current = source?.Snapshot;
            var subscription = current?.Subscription;
            if (subscription is not null)
            {
                DatabentoLiveFeed.ValidateSubscription(subscription);
                if (connection is not null)
                    ValidateLiveMapping(subscription);
            }
            liveMarketSource = source;
            liveMarketSession = current?.SessionId;
            liveMarketCursor = current?.LastOrdinal ?? 0;
            currentLiveRecord = null;
            liveMarketWatermark = null;
            formingBars.Clear();
            delivered.Clear();
            deliveredWatermark = null;
            currentEvent = null;
            return Task.CompletedTask;
        }, cancellationToken, false);

    /// <summary>
    /// An attached source always wins. Without a connection the broker counts as disconnected. With
    /// a connection but no observations, a Faulted snapshot is returned only when the session
    /// itself is faulted.
    /// </summary>
    private LiveMarketSnapshot CurrentMarketData()
    {
        if (liveMarketSource is not null) return liveMarketSource.Snapshot;
        if (connection is null) return LiveMarketSnapshot.DisconnectedBroker;
        var identity = ExecutionConnectionIdentity.Fingerprint(connection);
        var label = connection.Provider.ToString();
        if (observed is null)
            return state != ExecutionState.Faulted
                ? LiveMarketSnapshot.DisconnectedBroker
                : new(LiveMarketSourceKind.ConnectedBroker, LiveMarketState.Faulted, identity, label, "broker-quotes", null, [], [], null, ordinal, "Broker observations are unavailable; the account read has not completed.");

        var quotes = observed.Quotes.Select(quote =>
        {
            // Single throws if the connection lists no instrument, or several, for a quoted
            // symbol.
            var instrument = connection.Instruments.Single(i => i.Symbol == quote.Symbol);
            // Negative broker instrument ids become 0, and the checked conversion throws on
            // overflow.
            var provenance = new LiveMarketProvenance(identity, label, "broker-quotes", quote.Symbol, quote.Symbol, instrument.Currency ?? connection.Currency, checked((uint)Math.Max(0, instrument.BrokerInstrumentId)), 0);
            return new LiveMarketQuote(provenance, quote.Bid, quote.Ask, quote.BidSize, quote.AskSize, quote.ObservedUtc, observed.CapturedUtc, Nanos(quote.ObservedUtc), Nanos(quote.ObservedUtc), Nanos(observed.CapturedUtc), 0u, 0, quote.IsMarketOpen, quote.IsDelayed);
        }).ToArray();
        // A disconnected session wins; otherwise quotes are stale whenever observations are
        // unhealthy or incomplete.
        var marketState = state == ExecutionState.Disconnected
            ? LiveMarketState.Disconnected
            : !brokerObservationsHealthy || !observed.Complete ? LiveMarketState.Stale : LiveMarketState.Streaming;
        return new(LiveMarketSourceKind.ConnectedBroker, marketState, identity, label, "broker-quotes", null, quotes, [], observed.CapturedUtc, ordinal, "Quotes supplied by the connected order broker; sizes are shown when supplied. Additional depth is unavailable.");
    }

    /// <summary>
    /// Unix-epoch nanoseconds: a tick is 100 ns, so one second after the epoch, 10,000,000 ticks,
    /// gives 1,000,000,000. Times before the epoch give 0, and overflow throws.
    /// </summary>
    private static ulong Nanos(DateTimeOffset time) =>
        time >= DateTimeOffset.UnixEpoch ? checked((ulong)(time.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks) * 100UL) : 0UL;

    /// <summary>
    /// With an attached source, the session must match the one captured at attach and still be
    /// streaming. The returned array holds every quote in the snapshot, not only the order
    /// symbol's. The Stale error is flagged QuoteUnavailable.
    /// </summary>
    private LiveMarketQuote[] RiskQuotes(string orderSymbol)
    {
        var market = CurrentMarketData();
        if (liveMarketSource is not null && (market.SessionId != liveMarketSession || market.State != LiveMarketState.Streaming))
            throw ExecutionProtocol.Error("FeedState", "The selected market source disconnected or changed session. Reconcile and reattach explicitly.");
        if (!LiveMarketReadiness.IsReady(market, ReadinessMarketSymbols([orderSymbol]), clock.GetUtcNow(), MaximumMarketAgeMilliseconds, false, connection))
            throw new ExecutionException("Stale", "Risk pricing requires fresh open-market quotes from the same selected-source snapshot.") { QuoteUnavailable = true };
        return market.Quotes;
    }

    /// <summary>
    /// A scheduled observation checks the observation symbol set; otherwise the readiness symbols
    /// plus the extra ones are checked. An attached source must keep its session and map a
    /// subscription covering every required symbol.
    /// </summary>
    private void ValidateLiveReady(string[] additionalSymbols, bool scheduledObservation = false)
    {
        var market = CurrentMarketData();
        var requiredSymbols = scheduledObservation ? ObservationMarketSymbols() : ReadinessMarketSymbols(additionalSymbols);
        if (liveMarketSource is not null)
        {
            if (market.SessionId != liveMarketSession || market.Subscription is null)
                throw ExecutionProtocol.Error("FeedState", "The selected external market session changed or has no mapped subscription.");
            ValidateLiveMapping(market.Subscription, requiredSymbols);
        }
        if (!LiveMarketReadiness.IsReady(market, requiredSymbols, clock.GetUtcNow(), MaximumMarketAgeMilliseconds, directTrading, connection))
            throw new ExecutionException("Stale", "Every instrument required by the current action, running strategies or account exposure requires a valid quote and known open trading status from the selected market source.") { QuoteUnavailable = true };
        // Without direct trading, a currency conversion is evaluated for each required instrument
        // the connection lists.
        if (!directTrading)
            foreach (var instrument in connection.Instruments.Where(i => requiredSymbols.Contains(i.Symbol, StringComparer.Ordinal)))
                CurrencyConversion(instrument);
        // With running strategies, any slot using trade mode requires trades; otherwise the
        // default feed decides. Broker quotes carry no trade events, so trade mode needs an
        // attached source.
        var tradesRequired = HasRunningStrategies
            ? RunningSlots().Any(slot => slot.Definition.Feed.Mode == ExecutionMarketMode.Trades)
            : defaultMarketFeed.Mode == ExecutionMarketMode.Trades;
        if (tradesRequired && liveMarketSource is null)
            throw ExecutionProtocol.Error("FeedMode", "The connected broker adapter does not supply trade events. Select a trade-capable live source.");
    }

    public ExecutionStrategyLogEntry[] ReadStrategyLog(long afterSequence = 0)
    {
        // Returns a copy of entries numbered above afterSequence, so a reader can pass the last
        // sequence it saw to get only newer lines.
        lock (strategyLogGate) return [.. strategyLog.Where(x => x.Sequence > afterSequence)];
    }

    private IDisposable CaptureStrategyConsole()
    {
        // Slot id, name (falling back to the id) and activation are captured once, so every line
        // written while this scope is open keeps this attribution.
        var slot = currentSlot;
        var id = slot.Id;
        var name = slot.Definition?.Name ?? id;
        var activation = slot.ActivationId;
        // Sequence numbers increase under the lock, and the oldest entries are dropped once the
        // log exceeds MaximumStrategyLogEntries.
        return ExecutionStrategyConsole.Begin((channel, text) => { lock (strategyLogGate) { strategyLog.Enqueue(new(++strategyLogSequence, clock.GetUtcNow(), id, name, activation, channel, text)); while (strategyLog.Count > MaximumStrategyLogEntries) strategyLog.Dequeue(); } });
    }

    /// <summary>
    /// Passes no slice review, so the whole plan is submitted.
    /// </summary>
    public Task<ExecutionIntent> SubmitPositionAdjustmentAsync(PositionAdjustmentPlan plan, string connectionIdentity, string idempotencyKey, CancellationToken cancellationToken = default, IReadOnlyList<BrokerOrder>? closingOrders = null, bool allowClosingOrderRequotes = false) =>
        SubmitReviewedPositionAsync(plan, connectionIdentity, idempotencyKey, null, cancellationToken, null, closingOrders?.ToArray(), allowClosingOrderRequotes);

    public Task<ExecutionIntent> SubmitPositionSliceAsync(PositionAdjustmentPlan plan, PositionSliceReview review, string connectionIdentity, string idempotencyKey, CancellationToken cancellationToken = default, IReadOnlyList<BrokerOrder>? closingOrders = null, bool allowClosingOrderRequotes = false) =>
        SubmitReviewedPositionAsync(plan, connectionIdentity, idempotencyKey, review, cancellationToken, null, closingOrders?.ToArray(), allowClosingOrderRequotes);

    /// <summary>
    /// One review goes straight to the single-slice path. Two or more must be non-null, distinct by
    /// row id, on the plan's instrument and not close-by-position rows. They must share net
    /// quantity, net average price, fill evidence and quantity sign. They are merged into one
    /// combined review: rows of -3 and -2 become -5 under row id "selected-rows", and the original
    /// rows are passed along as well.
    /// </summary>
    public Task<ExecutionIntent> SubmitPositionSlicesAsync(PositionAdjustmentPlan plan, IReadOnlyList<PositionSliceReview> reviews, string connectionIdentity, string idempotencyKey, CancellationToken cancellationToken = default, IReadOnlyList<BrokerOrder>? closingOrders = null, bool allowClosingOrderRequotes = false)
    {
        ArgumentNullException.ThrowIfNull(reviews);
        var selected = reviews.ToArray();
        if (selected.Length == 1)
            return SubmitPositionSliceAsync(plan, selected[0], connectionIdentity, idempotencyKey, cancellationToken, closingOrders, allowClosingOrderRequotes);
        if (selected.Length < 2
            || selected.Any(r => r is null || r.Symbol != plan.Symbol || r.CloseByPositionId)
            || selected.Select(r => r.RowId).Distinct(StringComparer.Ordinal).Count() != selected.Length)
            throw ExecutionProtocol.Error("PositionAction", "Select distinct net-position rows of the same instrument.");
        var first = selected[0];
        if (selected.Any(r => r.NetQuantity != first.NetQuantity || r.NetAveragePrice != first.NetAveragePrice || r.FillEvidence != first.FillEvidence || Math.Sign(r.Quantity) != Math.Sign(first.Quantity)))
            throw ExecutionProtocol.Error("PositionChanged", "Selected rows must share the same current position evidence.");
        var combined = first with { RowId = "selected-rows", Quantity = selected.Sum(r => r.Quantity), IsBrokerLeg = false, EntryPrice = null, EntryTimeUtc = null };
        return SubmitReviewedPositionAsync(plan, connectionIdentity, idempotencyKey, combined, cancellationToken, selected, closingOrders?.ToArray(), allowClosingOrderRequotes);
    }
}
