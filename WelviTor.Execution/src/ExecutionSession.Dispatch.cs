using WelviTor.Engine;
using WelviTor.Strategies;

namespace WelviTor.Execution;

/// <summary>The command dispatch, risk reservation and strategy lifecycle bookkeeping of the session.</summary>
public sealed partial class ExecutionSession
{
    private struct ReportedFill { public decimal filled; }

    /// <summary>Rebuilt only when the journal's intent rows are replaced.</summary>
    private IntentLookup IntentIndex =>
        intentLookup is { } lookup && ReferenceEquals(lookup.Rows, journal.Data.Intents)
            ? lookup
            : intentLookup = new(journal.Data.Intents);

    private IStrategyLifecycle? lifecycle { get => currentSlot.Lifecycle; set => currentSlot.Lifecycle = value; }
    private Queue<object> lifecycleQueue => currentSlot.LifecycleQueue;
    private Dictionary<long, long> lifecycleCommands => currentSlot.LifecycleCommands;
    private Dictionary<string, BrokerFill> lifecycleFills => currentSlot.LifecycleFills;
    private Dictionary<string, BrokerOrder> lifecycleOrders => currentSlot.LifecycleOrders;
    private Dictionary<string, BrokerPosition> lifecyclePositions => currentSlot.LifecyclePositions;

    /// <summary>
    /// Sends one prepared intent. A key that is already journaled returns its recorded outcome and
    /// is never sent twice; a reviewed cancel must still match the order the operator saw.
    /// </summary>
    private async Task<ExecutionIntent> Send(ExecutionIntent intent, CancellationToken token,
        BrokerOrder? reviewed = null, string? connectionIdentity = null)
    {
        if (connectionIdentity is not null) RequireReviewedConnection(connectionIdentity);
        if (journal.Data.Intents.SingleOrDefault(i => i.IdempotencyKey == intent.IdempotencyKey) is { } journaled &&
            !(journaled.Status == ExecutionIntentStatus.Unknown && journaled.ErrorCode is "NotSent" or "RateLimit"))
            return journaled;
        if (reviewed is not null)
        {
            var current = KnownOrder(reviewed.BrokerOrderId);
            if (current.Symbol != reviewed.Symbol || current.Side != reviewed.Side || current.Type != reviewed.Type)
                throw ExecutionProtocol.Error("PendingOrder", "The reviewed broker order identity changed; no cancellation was sent.");
        }
        // Cancels stay available to reduce exposure; every other command needs an armed session.
        if (intent.Kind != ExecutionCommandKind.Cancel) RequireArmed();
        else RequireConnection();
        return await SubmitAsync(intent with { Token = token }, token).ConfigureAwait(false);
    }

    /// <summary>The part of an order that can still fill: its quantity less the broker-reported fill.</summary>
    private static ExecutionOrder Reserve(ExecutionOrder order, ref decimal filled)
    {
        var fill = new ReportedFill { filled = filled };
        return Remaining(order, ref fill);
    }

    /// <summary>
    /// Converts quantity times price times contract multiplier into the account currency. Without
    /// a reference rate for a foreign currency the notional is unknown and the check fails closed.
    /// </summary>
    private decimal AccountNotional(string symbol, decimal price, decimal quantity)
    {
        var instrument = connection!.Instruments.Single(i => i.Symbol == symbol);
        var notional = Math.Abs(price * quantity * instrument.ContractMultiplier);
        var currency = instrument.Currency ?? connection.Currency;
        if (currency == connection.Currency) return notional;
        var rates = risk?.ReferenceCurrencyRates?.PerEuro;
        if (rates is null || !rates.TryGetValue(currency, out var from) || !rates.TryGetValue(connection.Currency, out var to))
            throw ExecutionProtocol.Error("Risk", "Select reference currency rates for " + currency + " before trading this instrument.");
        return notional / from * to;
    }

    /// <summary>Only positive-price contracts with a resolved mapping may trade.</summary>
    private void ValidateTradableContract(ExecutionOrder order)
    {
        var instrument = connection!.Instruments.SingleOrDefault(i => i.Symbol == order.Symbol)
            ?? throw ExecutionProtocol.Error("Risk", "The order symbol is not mapped.");
        if (instrument.ContractExpiry is { } expiry &&
            DateOnly.ParseExact(expiry, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) < DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime))
            throw ExecutionProtocol.Error("Risk", "The futures contract has expired. Map the current contract before trading.");
    }

    private static bool IsUnfilledSellOpen(ExecutionIntent intent) =>
        intent.Kind != ExecutionCommandKind.Cancel && intent.Order.Side == OrderSide.Sell && intent.SellCapacityAtDecision?.IsShortSale != true;

    private void QueueLifecycle(object notification) => lifecycleQueue.Enqueue(notification);

    private void TrackLifecycleCommand(ExecutionIntent intent, long orderId)
    {
        if (lifecycle is null) return;
        if (lifecycleCommands.Count >= MaximumLifecycleIdentities) throw LifecycleError("The activation reached its command identity bound.");
        lifecycleCommands[intent.LocalOrderId] = orderId;
    }

    /// <summary>Bounds the notifications of one outer operation so a callback cannot loop forever.</summary>
    private void LifecycleStep()
    {
        if (++lifecycleSteps > MaximumLifecycleSteps) throw new StrategyLifecycleLimitException();
    }

    private ExecutionException LifecycleError(string message) =>
        currentSlot.LifecycleFailure = ExecutionProtocol.Error("Lifecycle", message);

    private void ThrowLifecycleFailure()
    {
        if (currentSlot.LifecycleFailure is { } failure) throw failure;
    }

    /// <summary>
    /// Starts the lifecycle view from the current broker image, so positions and fills that
    /// existed before the start are not reported as new.
    /// </summary>
    private void StartLifecycle()
    {
        ClearLifecycle();
        if (runtime?.Strategy is not IStrategyLifecycle { LifecycleEnabled: true } participant) return;
        lifecycle = participant;
        foreach (var fill in observed?.Fills ?? []) lifecycleFills.TryAdd(fill.FillId, fill);
        foreach (var position in observed?.Positions.Where(p => InCurrentScope(p.Symbol)) ?? []) lifecyclePositions[position.Symbol] = position;
    }

    private void ClearLifecycle()
    {
        lifecycle = null;
        lifecycleQueue.Clear(); lifecycleCommands.Clear(); lifecycleFills.Clear();
        lifecycleOrders.Clear(); lifecyclePositions.Clear();
        currentSlot.LifecycleFailure = null;
    }

    private readonly Dictionary<string, StrategyUpdate> demandedStrategyUpdates = new(StringComparer.Ordinal);

    /// <summary>Accepts a replacement definition only while it still fits the connected catalogue.</summary>
    private void StoreStrategyDefinition(ExecutionStrategyInstanceDefinition definition)
    {
        ExecutionProtocol.Text(definition.Id, 64); ExecutionProtocol.Text(definition.Name, 128);
        if (definition.Symbols is not { Length: >= 1 and <= 32 } symbols || symbols.Distinct(StringComparer.Ordinal).Count() != symbols.Length ||
            symbols.Any(symbol => connection?.Instruments.Any(i => i.Symbol == symbol) != true))
            throw ExecutionProtocol.Error("StrategyScope", "Assign one or more distinct verified account instruments to this strategy instance.");
    }

    /// <summary>Stops the slot's callbacks and hands its owned orders to the background stop cleanup.</summary>
    private void AllocateStrategySlot(ExecutionStrategyInstanceDefinition definition)
    {
        if (!strategySlots.TryGetValue(definition.Id, out var slot) || slot.Runtime is null) return;
        var previous = currentSlot;
        try { currentSlot = slot; StopCurrentCore(); }
        finally { currentSlot = previous; }
        stoppingStrategies.TryAdd(definition.Id, new StrategyStopCleanup());
    }

    private bool NoStrategyOrdersRemain(string instanceId) =>
        strategySlots.TryGetValue(instanceId, out var slot) && slot.Runtime is null &&
        !stoppingStrategies.ContainsKey(instanceId) && !InstanceHasUnresolvedOrders(instanceId);

    /// <summary>A recovery may restart only on the same account and feed session before its deadline.</summary>
    private void DemandFeedRecovery(FeedRecovery recovery)
    {
        if (state != ExecutionState.Armed || connection is null ||
            ExecutionConnectionIdentity.Fingerprint(connection) != recovery.ConnectionIdentity ||
            clock.GetUtcNow() > recovery.Deadline || liveMarketSource?.Snapshot is not { State: LiveMarketState.Streaming } live ||
            live.SessionId != recovery.SessionId || live.SessionId != liveMarketSession)
            throw ExecutionProtocol.Error("FeedGap", "Automatic feed recovery expired or its account or feed session changed. Start the strategy again after review.");
    }

    /// <summary>
    /// Moves every recovery one step: an expired or unpermitted one ends with the strategy
    /// stopped, and one whose order cleanup is confirmed is claimed for a restart.
    /// </summary>
    private FeedRecovery[] AdvanceFeedRecovery()
    {
        var ready = new List<FeedRecovery>();
        foreach (var (id, recovery) in feedRecoveries.ToArray())
        {
            if (recovery.Claimed || recovery.Starting) continue;
            if (!recovery.MayRestart || clock.GetUtcNow() > recovery.Deadline)
            {
                RevokeFeedRecovery(id);
                if (strategySlots.TryGetValue(id, out var slot))
                    slot.Error = recovery.MayRestart
                        ? "Automatic feed recovery timed out. The strategy remains stopped; review Orders and start it again."
                        : "Automatic feed recovery was attempted three times in ten minutes. The strategy remains stopped; review the feed and start it again.";
                continue;
            }
            if (!NoStrategyOrdersRemain(id)) continue;
            recovery.Claimed = true;
            recovery.Status = "Recovering feed · waiting to restart";
            ready.Add(recovery);
        }
        return [.. ready];
    }

    /// <summary>Restarts a claimed recovery outside the session lock, then retires it.</summary>
    private async Task ResumeFeedRecovery(FeedRecovery recovery, CancellationToken token)
    {
        try { await StartStrategyInstanceCoreAsync(recovery.Definition, null, token, recovery).ConfigureAwait(false); }
        catch (Exception error)
        {
            await Locked(() =>
            {
                RevokeFeedRecovery(recovery.Definition.Id);
                if (strategySlots.TryGetValue(recovery.Definition.Id, out var slot))
                    slot.Error = "Automatic feed recovery could not restart the strategy. " + (error is ExecutionException ? error.Message : "Review it before starting again.");
                return Task.CompletedTask;
            }, CancellationToken.None, faultOnError: false).ConfigureAwait(false);
            return;
        }
        await Locked(() =>
        {
            if (feedRecoveries.TryGetValue(recovery.Definition.Id, out var current) && ReferenceEquals(current, recovery))
                feedRecoveries.Remove(recovery.Definition.Id);
            return Task.CompletedTask;
        }, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Lets each running strategy with a managed-order schedule review its orders at the current
    /// time. Only cancellations may come out of this callback.
    /// </summary>
    private async Task CheckManagedOrderTime(CancellationToken token)
    {
        var previous = currentSlot;
        try
        {
            foreach (var slot in RunningSlots())
            {
                if (slot.Strategy is not IManagedOrderClock { ManagedOrderScheduleEnabled: true } schedule) continue;
                currentSlot = slot;
                managedOrderClockCallback = true;
                try { await Callback(() => schedule.CheckManagedOrderTime(ReplayContext.CreateExternal(new Backend(this)), clock.GetUtcNow()), token, nameof(IManagedOrderClock.CheckManagedOrderTime)).ConfigureAwait(false); }
                finally { managedOrderClockCallback = false; }
            }
        }
        finally { currentSlot = previous; }
    }

    /// <summary>Every mapped live symbol must name a connected instrument in its own currency.</summary>
    private void ValidateLiveMapping(DatabentoLiveSubscription subscription, IEnumerable<string>? requiredSymbols = null)
    {
        foreach (var mapping in subscription.Symbols)
            if (connection!.Instruments.SingleOrDefault(i => i.Symbol == mapping.Symbol) is not { } instrument ||
                (instrument.Currency ?? connection.Currency) != mapping.Currency)
                throw new ExecutionException("InstrumentMapping", $"The live symbol {mapping.ProviderSymbol} has no matching instrument in the account catalogue.") { RequiresInstrumentMapping = true };
        if (requiredSymbols?.FirstOrDefault(symbol => subscription.Symbols.All(m => m.Symbol != symbol)) is { } missing)
            throw new ExecutionException("InstrumentMapping", $"The live subscription does not map {missing}.") { RequiresInstrumentMapping = true };
    }

    /// <summary>Fails readiness when an instrument's notional cannot be expressed in the account currency.</summary>
    private void CurrencyConversion(ExecutionInstrument instrument) => _ = AccountNotional(instrument.Symbol, 1m, 1m);

    /// <summary>
    /// Sends one reviewed position close or reduction. The reviewed rows and working orders must
    /// still match the broker; reviewed closing orders are cancelled and confirmed first.
    /// </summary>
    private async Task<ExecutionIntent> SubmitReviewedPositionAsync(PositionAdjustmentPlan plan, string connectionIdentity, string idempotencyKey,
        PositionSliceReview? review, CancellationToken token, PositionSliceReview[]? reviews, BrokerOrder[]? closingOrders, bool allowClosingOrderRequotes)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ExecutionIntent? result = null;
        await Locked(async () =>
        {
            RequireReviewedConnection(connectionIdentity);
            if (journal.Data.Intents.SingleOrDefault(i => i.IdempotencyKey == idempotencyKey) is { } replay) { result = replay; return; }
            RequireArmed();
            await Refresh(token).ConfigureAwait(false);
            if ((observed!.Positions.SingleOrDefault(p => p.Symbol == plan.Symbol)?.Quantity ?? 0m) != plan.CurrentQuantity)
                throw ExecutionProtocol.Error("PositionChanged", "The position changed after review. Refresh Positions; no order was sent.");
            foreach (var row in reviews ?? (review is null ? [] : [review])) row.Validate(observed);
            if (closingOrders is { Length: > 0 }) await CancelReviewedPositionOrders(plan, closingOrders, token).ConfigureAwait(false);
            else if (!allowClosingOrderRequotes && plan.IsRiskReducing && PositionCloseOrders.Candidates(plan, observed).Length != 0)
                throw ExecutionProtocol.Error("PositionOrdersPending", "Working orders could still close this position. Review and cancel them with the close.");
            var close = review is { CloseByPositionId: true } ? review.ExactClose : null;
            if (close is not null && broker is IExecutionPositionCloseBroker positions)
                await positions.ValidatePositionCloseAsync(close, plan.Order, token).ConfigureAwait(false);
            result = await Send(Prepare(new ExecutionCommand(idempotencyKey, ExecutionCommandKind.Submit, plan.Order) { IsManual = true, PositionClose = close }), token).ConfigureAwait(false);
        }, token).ConfigureAwait(false);
        return result!;
    }

    /// <summary>
    /// Confirms journaled requests with an unknown outcome from the broker's own records: a submit
    /// whose client reference names one broker order with its exact terms, a replace whose order
    /// now carries the new terms, or a cancel whose order is final. An order's absence alone
    /// proves nothing, so such requests stay open.
    /// </summary>
    private void SettleIntents(BrokerSnapshot snapshot)
    {
        var history = snapshot.Orders.Concat(snapshot.OrderHistory.Where(h => snapshot.Orders.All(o => o.BrokerOrderId != h.BrokerOrderId))).ToArray();
        var changed = false;
        var intents = journal.Data.Intents.Select(intent =>
        {
            if (!ExecutionRecoveryPolicy.NeedsConfirmation(intent.Status) || intent.Status == ExecutionIntentStatus.Prepared && queued.Contains(intent)) return intent;
            var evidence = intent.Kind switch
            {
                ExecutionCommandKind.Submit => history.Where(o => o.ClientReference == intent.IdempotencyKey).ToArray() is [var order] && MatchesSubmittedTerms(order, intent.Order) ? order : null,
                ExecutionCommandKind.Replace => snapshot.Orders.SingleOrDefault(o => o.BrokerOrderId == intent.BrokerOrderId) is { } order && MatchesSubmittedTerms(order, intent.Order) ? order : null,
                _ => history.SingleOrDefault(o => o.BrokerOrderId == intent.BrokerOrderId) is { Status: "Cancelled" or "Expired" } order && snapshot.Orders.All(o => o.BrokerOrderId != order.BrokerOrderId) ? order : null
            };
            if (evidence is null) return intent;
            changed = true;
            return intent with { Status = ExecutionIntentStatus.Reconciled, BrokerOrderId = evidence.BrokerOrderId, ErrorCode = null };
        }).ToArray();
        if (changed) journal.Save(journal.Data with { Intents = intents });
    }

    /// <summary>
    /// Loads the completed broker bars a newly started strategy asked for, outside the session
    /// lock, then seeds them in one callback of that same activation. The strategy receives market
    /// events only after this; without history it is stopped with the reason.
    /// </summary>
    private async Task WarmIndicators(string instanceId, CancellationToken token)
    {
        if (!strategySlots.TryGetValue(instanceId, out var slot) || !slot.Warming || slot.Runtime?.Strategy is not IBarHistoryStrategy history) return;
        var activation = slot.ActivationId;
        var loaded = new List<(IndicatorHistoryRequest Request, StrategyBar[] Bars)>();
        Exception? failure = null;
        try
        {
            foreach (var request in history.HistoryRequests.ToArray())
            {
                var period = request.Timeframe.TotalMinutes switch
                {
                    1 => BrokerChartPeriod.Minute1, 5 => BrokerChartPeriod.Minute5, 15 => BrokerChartPeriod.Minute15, 30 => BrokerChartPeriod.Minute30,
                    60 => BrokerChartPeriod.Hour1, 1440 => BrokerChartPeriod.Daily, 10080 => BrokerChartPeriod.Weekly,
                    _ => throw ExecutionProtocol.Error("HistoryRequest", "The strategy asked for indicator history in a timeframe the broker does not chart.")
                };
                var bars = broker as IExecutionHistoricalBars ?? throw ExecutionProtocol.Error("HistoryUnavailable", "This broker adapter does not supply the indicator history the strategy needs.");
                var result = await bars.GetHistoricalBarsAsync(new(request.Symbol, period, Math.Clamp(request.Count, 1, BrokerHistoricalBarsValidation.MaximumCount)), token).ConfigureAwait(false);
                loaded.Add((request, [.. result.Bars.Where(b => !b.IsPartial).Select(b => new StrategyBar(request.Symbol, request.Timeframe, request.Source,
                    b.OpenUtc, b.EndUtc, result.CapturedUtc, b.Open, b.High, b.Low, b.Close, b.Volume ?? 0m))]));
            }
        }
        catch (Exception error) when (error is not OperationCanceledException) { failure = error; }
        await Locked(async () =>
        {
            if (!strategySlots.TryGetValue(instanceId, out var current) || current.ActivationId != activation || current.Runtime is null) return;
            currentSlot = current;
            if (failure is null)
                await Callback(() => { foreach (var (request, bars) in loaded) history.SeedHistory(request, bars); }, token, nameof(IBarHistoryStrategy.SeedHistory)).ConfigureAwait(false);
            current.Warming = false;
            current.WarmupStatus = null;
            if (failure is null) return;
            StopCurrentCore(false);
            current.Error = "Indicator history could not be loaded; the strategy was stopped before trading. " + (failure is ExecutionException ? failure.Message : "");
        }, token).ConfigureAwait(false);
    }
}
