using System.Collections.Concurrent;
using WelviTor.Engine;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
namespace WelviTor.Execution;

public sealed partial class ExecutionSession : IAsyncDisposable
{
    private async Task DrainCooperativeCommands()
    {
        // Passes repeat only while armed, while no cooperative yield is pending and while no
        // account refresh is due. Any of these stops the drain between commands.
        while (state == ExecutionState.Armed && !cooperativePulseYielded && !CooperativeAccountRefreshNeeded)
        {
            var progressed = false;
            foreach (var slot in RunningSlots())
            {
                // OwnedByCurrentInstance and the cancellation drain work on currentSlot, so it
                // must point at the slot being drained.
                currentSlot = slot;
                // Capacity reduction is broker-state bound: RefreshAccount retires this
                // queue while enqueueing a cancellation first. Without this ordering point a set of
                // follower turns could send a long exit while its capacity-reducing cancel is still local.
                await DrainSellCapacityCancellations(CancellationToken.None).ConfigureAwait(false);
                // A slot that is waiting for a quote or a schedule, or that has nothing queued,
                // counts as no progress.
                if (slot.QuoteWaitStatus is not null || slot.ScheduledWait || !HasCurrentQueuedCommands) continue;
                progressed = true;
                if (lifecycle is not null)
                {
                    await DrainLifecycle(CancellationToken.None).ConfigureAwait(false);
                    continue;
                }
                // Validate every queued command against the same broker image that
                // produced this turn. Sending just the head would reject valid
                // respond-immediately CLOSE+OPEN turns with a stale missing-close.
                // A broker rejection marks its duplicate tail stale while leaving
                // later unrelated strategy commands runnable.
                while (HasCurrentQueuedCommands && slot.QuoteWaitStatus is null && state == ExecutionState.Armed)
                {
                    // Earlier in the loop, HasCurrentQueuedCommands confirms this slot still owns
                    // a queued command, so First finds one. The command is removed before it is
                    // sent, so a send that throws never leaves it queued to be resent.
                    var intent = queued.First(OwnedByCurrentInstance);
                    queued.Remove(intent);
                    await Send(intent, CancellationToken.None).ConfigureAwait(false);
                    // A deferred market failure surfaces after each send, so no further command
                    // goes out once one is pending.
                    ThrowDeferredMarketFailure();
                }
            }
            // A pass in which no slot ran ends the drain; without this check the outer loop would
            // spin forever.
            if (!progressed) break;
        }
    }

    private void RecordBackgroundTiming(long started, double gapMs, double accountMs, double deliveryMs, double dispatchMs)
    {
        var processingMs = clock.GetElapsedTime(started).TotalMilliseconds;
        // Backlog is the market ordinals not yet consumed, never below zero. For example, last
        // ordinal 1500 and cursor 400 gives 1100, which reaches the 1024 threshold and gets
        // logged.
        var backlog = Math.Max(0, (liveMarketSource?.Snapshot.LastOrdinal ?? liveMarketCursor) - liveMarketCursor);
        var oldestQueuedMs = queued.Count is 0 ? 0 : Math.Max(0,
            (clock.GetUtcNow() - queued.Min(i => i.RecordedUtc)).TotalMilliseconds);
        // All four measures under their thresholds means a healthy pass, and nothing is recorded.
        if (processingMs < 1_000 && gapMs < 1_000 && backlog < 1_024 && oldestQueuedMs < 1_000) return;
        // Timing entries are throttled to at most one burst every five seconds.
        if (lastBackgroundTimingLog is { } logged && clock.GetElapsedTime(logged).TotalSeconds < 5) return;
        var slots = RunningSlots();
        // With no running slots nothing is logged and the throttle timestamp is left unchanged.
        if (slots.Length is 0) return;
        lastBackgroundTimingLog = clock.GetTimestamp();
        var text = FormattableString.Invariant($"TIMING STUDIO_SCHEDULER ObservedUtc={clock.GetUtcNow():O} PollGapMs={gapMs:F1} PollMs={processingMs:F1} AccountMs={accountMs:F1} DeliveryMs={deliveryMs:F1} DispatchMs={dispatchMs:F1} Backlog={backlog} BatchRemaining={Math.Max(0,(cooperativeMarketBatchEnd ?? liveMarketCursor) - liveMarketCursor)} Queued={queued.Count} OldestQueuedMs={oldestQueuedMs:F1} Sent={cooperativeDispatches} Yielded={cooperativePulseYielded} Journal={journal.Data.Intents.Length}");
        lock (strategyLogGate)
        {
            // Every running slot gets the same timing text. The log is then trimmed from the
            // oldest end to its maximum size.
            foreach (var slot in slots)
                strategyLog.Enqueue(new(++strategyLogSequence, clock.GetUtcNow(), slot.Id,
                    DiagnosticText.Sanitize(slot.Definition?.Name ?? slot.Id), slot.ActivationId, "timing", text));
            while (strategyLog.Count > MaximumStrategyLogEntries) strategyLog.Dequeue();
        }
    }
    private ExecutionSellCapacitySnapshot? CaptureSellCapacity(ExecutionCommand command)
    {
        // Capacity is checked only for Lightspeed sell limit submits and replaces. Every other
        // command returns null.
        if (broker is not LightspeedExecutionBroker || observed is null
            || command.Kind == ExecutionCommandKind.Cancel || command.Order.Side != OrderSide.Sell
            || command.Order.Type != OrderType.Limit) return null;
        // SingleOrDefault throws if the observed image holds two positions for one symbol.
        var symbol = command.Order.Symbol; var held = observed.Positions.SingleOrDefault(p => p.Symbol == symbol)?.Quantity ?? 0m;
        var target = command.Kind == ExecutionCommandKind.Replace
            ? observed.Orders.SingleOrDefault(o => o.BrokerOrderId == command.BrokerOrderId)
            : null;
        var unsent = IntentIndex.Pending.Concat(queued).Where(intent => intent.Order.Symbol == symbol
            && IsUnfilledSellOpen(intent)).ToArray();
        decimal reserved = 0;
        // Each working sell-open order of this symbol reserves its largest pending quantity less
        // what has filled, never below zero. For example, an order for 100 with 30 filled and an
        // unsent replace for 150 reserves 150 − 30 = 120. Cover-short orders and the order being
        // replaced are left out.
        foreach (var order in observed.Orders.Where(order => order.Symbol == symbol
            && order.Side == OrderSide.Sell && !order.IsShortSale
            && order.BrokerOrderId != command.BrokerOrderId))
            reserved += Math.Max(0, unsent.Where(intent => intent.BrokerOrderId == order.BrokerOrderId)
                .Select(intent => intent.Order.Quantity).Append(order.Quantity).Max() - (order.FilledQuantity ?? 0));
        // Every other unsent sell-open submit for the symbol also counts in full; only the
        // command's own local order is left out, and a replace is counted with its order above.
        reserved += unsent.Where(intent => intent.IdempotencyKey != command.IdempotencyKey
            && intent.Kind != ExecutionCommandKind.Replace).Sum(intent => intent.Order.Quantity);
        // A replace keeps the short-sale flag of its target order. A new order may short only when
        // nothing is held and nothing is reserved, margin short selling is enabled, and either
        // direct trading or the risk policy allows shorts.
        var shortOrderCapable = target?.IsShortSale ?? (held <= 0 && reserved == 0
            && connection!.LightspeedMarginShortSelling && (directTrading || risk!.AllowShort));
        // The requested quantity excludes what the target has already filled. For example,
        // replacing an order that has 50 filled with one for 200 asks for 150.
        return new(held, reserved, command.Order.Quantity - (target?.FilledQuantity ?? 0), shortOrderCapable);
    }
    private async Task DrainSellCapacityCancellations(CancellationToken token)
    {
        // Only the cancels at the head of this instance's queue are sent early, and only while a
        // sell-capacity reconciliation is pending.
        while (currentSlot.SellCapacityReconcileAfter is not null && HasCurrentQueuedCommands
            && queued.First(OwnedByCurrentInstance).Kind == ExecutionCommandKind.Cancel)
        {
            var intent = queued.First(OwnedByCurrentInstance); queued.Remove(intent);
            var cancel = await Send(intent, token).ConfigureAwait(false);
            if (lifecycle is not null && lifecycleCommands.TryGetValue(intent.LocalOrderId, out var command))
                QueueLifecycle(CommandNotification(cancel, command, StrategyEventSource.BrokerResponse,
                    cancel.Status == ExecutionIntentStatus.Rejected ? StrategyOrderUpdateKind.Rejected : StrategyOrderUpdateKind.Acknowledged));
            ThrowDeferredMarketFailure();
            // The drain stops as soon as a send or its outcome leaves the session not armed.
            if (state != ExecutionState.Armed) return;
        }
    }
    private void PauseForSellCapacity(StrategySlot slot)
    {
        // The slot waits for a reconciliation newer than the current sequence and a fresh quote
        // after the current cursor. Clearing the forming bars stops stale partial bars from
        // resuming.
        slot.Error = null; slot.SellCapacityReconcileAfter = accountReconciliationSequence;
        slot.QuoteWaitOrdinal = liveMarketCursor; var market = CurrentMarketData();
        slot.QuoteWaitQuotes = slot.Definition!.Symbols.ToDictionary(symbol => symbol,
            symbol => market.Quotes.Count(q => q.Source.Symbol == symbol) == 1 ? market.Quotes.Single(q => q.Source.Symbol == symbol) : null, StringComparer.Ordinal);
        slot.FormingBars.Clear();
        slot.QuoteWaitStatus = "Waiting for broker sell-capacity reconciliation and a fresh quote. " +
            "The unsent targets are retired; a new strategy decision resumes automatically. " +
            "No old request is resent.";
        // currentSlot is borrowed for OwnedByCurrentInstance and restored even if the journal save
        // throws.
        var previous = currentSlot;
        try
        {
            currentSlot = slot;
            // Cancels stay queued so capacity-reducing cancellations still reach the broker. Every
            // other command this instance has queued is retired as NotSent and is never resent.
            var retired = queued.Where(intent => OwnedByCurrentInstance(intent) && intent.Kind != ExecutionCommandKind.Cancel).Select(intent => intent with
            {
                Status = ExecutionIntentStatus.Rejected, ErrorCode = "NotSent",
                CommandDiagnostic = new(BrokerProvider.Lightspeed, ExecutionCommandFailureStage.BeforeRequest,
                    ExecutionCommandFailureReason.LocalValidation, null, null, null, null, null) { AdapterErrorCode = "LightspeedSellCapacityChanged" }
            }).ToArray();
            // Retired intents are journaled before they leave the queue, so each dropped command
            // keeps a rejected record.
            if (retired.Length is not 0) journal.Save(journal.Data with { Intents = [.. journal.Data.Intents, .. retired] });
            queued.RemoveAll(intent => OwnedByCurrentInstance(intent) && intent.Kind != ExecutionCommandKind.Cancel);
            foreach (var intent in retired)
                if (lifecycle is not null && lifecycleCommands.TryGetValue(intent.LocalOrderId, out var command))
                    QueueLifecycle(CommandNotification(intent, command, StrategyEventSource.Replay, StrategyOrderUpdateKind.Rejected));
        }
        finally { currentSlot = previous; }
    }
    private bool HasRunningStrategies => strategySlots.Values.Any(s => s.Runtime is not null);
    private bool HasStopCleanupFailure => idleSlot.StopCleanupFailed || strategySlots.Values.Any(s => s.StopCleanupFailed);
    private bool CanAppendRunningInstruments => connection?.Provider == BrokerProvider.Lightspeed
        && broker is IExecutionInstrumentSelectionConfiguration && HasRunningStrategies
        && !HasStopCleanupFailure && directTrading && risk is null && state == ExecutionState.Armed;
    private bool CanConfigureInstrumentsCore => CanAppendRunningInstruments || connection is not null
        && !HasRunningStrategies && !HasStopCleanupFailure && risk is null
        && (!trustedCode && (state is ExecutionState.Connected or ExecutionState.Reconciled
            || state == ExecutionState.Faulted && recoverableBrokerQuoteFault)
        || directTrading && state == ExecutionState.Armed);
    private StrategySlot[] RunningSlots() => strategySlots.Values.Where(s => s.Runtime is not null).ToArray();
    private bool CurrentStateRecoveryScopeIsIdle(ExecutionIntent intent) => !RunningSlots().Any(s =>
        s.Id == intent.StrategyInstanceId || s.Definition.Symbols.Contains(intent.Order.Symbol, StringComparer.Ordinal));
    private bool InCurrentScope(string symbol) => currentSlot.Definition is null || currentSlot.Definition.Symbols.Contains(symbol, StringComparer.Ordinal);
    private bool OwnedByCurrentInstance(ExecutionIntent intent) => intent.StrategyInstanceId == currentSlot.Id && intent.StrategyActivationId == currentSlot.ActivationId;
    public Task StartStrategyInstanceAsync(ExecutionStrategyInstanceDefinition selected, CancellationToken cancellationToken = default) => StartStrategyInstanceCoreAsync(selected, null, cancellationToken);
    private async Task StartStrategyInstanceCoreAsync(ExecutionStrategyInstanceDefinition selected, StrategyUpdate? update, CancellationToken cancellationToken, FeedRecovery? recovery = null)
    {
        // The instance start of the session generation that this build uses (ExecutionSession.StrategyStart.cs).
        await Locked(() =>
        {
            if (recovery is not null) feedRecoveries[selected.Id] = recovery;
            return StartStrategyAsync(selected, cancellationToken);
        }, cancellationToken, releaseOwnership: false).ConfigureAwait(false);
        await WarmIndicators(selected.Id, cancellationToken).ConfigureAwait(false);
#if EXECUTION_HOST_GENERATION // an older start path written against another host model
        StrategySlot? warmingSlot = null; StrategyActivation? activation = null;
        IndicatorHistoryRequest[] requests = [];
        await Locked(async () =>
        {
            ArgumentNullException.ThrowIfNull(selected);
            // Multiple running instances are permitted; hidden recovery detaches only its
            // admitted checkpoint, and a changed update still needs every peer to leave cleanly.
            if (strategyUpdates.Count != 0) throw StrategyProtocol.Rejected("Strategy instance update is already in progress");
            ExecutionProtocol.Text(selected.Id, 64);
            if (connection?.Provider != BrokerProvider.Lightspeed && broker is not PaperExecutionBroker
                && state is ExecutionState.Created or ExecutionState.Connected or ExecutionState.Reconciled
                && observed is not null)
            {
                var foreign = journal.Data.Intents.Select(i => i.Order.Symbol).Concat(observed.Orders.Select(o => o.Order.Symbol))
                    .Concat(observed.Positions.Select(p => p.Symbol)).Where(
                    symbol => !selected.Symbols.Contains(symbol, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).Take(16).ToArray();
                if (foreign.Length is not 0) throw StrategyProtocol.Rejected(
                    $"Reconcile or close broker orders/positions outside IStrategy.Symbols before starting their strategy: {string.Join(", ", foreign)}");
            }
            if (strategySlots.ContainsKey(selected.Id)) throw StrategyProtocol.Rejected("Strategy instance already exists");
            activation = new StrategyActivation(Guid.NewGuid());
            // Account/quote transports follow pump-or-dispatch context: ConfigureAwait(false) could
            // leave the shared connection in that invisible context and deadlock normal host I/O.
            await ValidateActivation(selected.Symbols, activation, cancellationToken).ConfigureAwait(true);
            var instrument = status is null ? null : selected.Symbols.Select(symbol => status.Instruments.SingleOrDefault(i => i.Symbol == symbol && i.Status == ExecutionInstrumentRoutingStatus.Ready)).FirstOrDefault(value => value is not null);
            var marketIdentity = connection?.Provider == BrokerProvider.Lightspeed && instrument is not null
                ? new StrategyMarketIdentity(ExecutionCanonical.LightspeedMarketIdentityVersion, instrument.Symbol, connection.LightspeedAccountKey!,
                    (status?.LightspeedSessionConnected == true ? status.LightspeedReceiverHostname : connection.Hostname).Value, instrument.Route!, instrument.ConfigHash!) : null;
            var runtime = FallbackManager.WithFeedFallback(new ExecutionStrategyRuntime(selected, marketIdentity));
            if (journal.Data.RejectedActivations?.Contains(activation.ActivationId) == true) throw StrategyProtocol.Rejected("Strategy activation already exists");
            // Do not admit nor state-hash a slot unless the ready broker
            // image proves its selected feed. HISTORICAL demands the benchmark source and
            // requires its feed-scoped Studio/Lightspeed option before LIVE.
            if (state == ExecutionState.Armed && status is null) throw StrategyProtocol.Invalid("ReadinessUnknown");
            if (status is not null && FallbackManager.FeedValidationFailure(runtime.Definition, BrokerAccountSnapshot.Empty, status) is { } feedFailure)
                throw StrategyProtocol.Rejected(feedFailure.Code, feedFailure.Diagnostic, feedFailure.Remediation);
            if (update is null)
            {
                // Oracle uses the existing lifecycle invariant; extra symbols
                // prove multi-symbol IStrategy signal arrays reach the engine unchanged.
                var expected = string.Join('|', selected.Symbols.Order(StringComparer.Ordinal));
                if (selected.Source.LogicalName is "WelviTor.Oracle.OracleHarness" && (runtime.Strategy.Symbols.Length != selected.Symbols.Length || runtime.Strategy.Symbols.Order(StringComparer.Ordinal).Any(s => !selected.Symbols.Contains(s, StringComparer.Ordinal))))
                    throw StrategyProtocol.Rejected("Symbols", $"Event Oracle lifecycle expects exactly {expected}"); var schedule = StrategyScheduleEvaluator.CompileSchedule(runtime.Strategy.WakeRules);
                // Validate/publish every chart bounded buffer before first callback.
                foreach (var symbol in selected.Symbols) foreach (var interval in selected.Feed.ChartIntervals.OrderBy(v => v, StringComparer.Ordinal))
                        if (schedule.HistoryRuleIds.TryGetValue(interval, out var rules)) foreach (var id in rules) if (runtime.PreflightHistory(symbol, interval, runtime.ScheduleHistoryBounds(new(id, default, StrategyWakeKind.Every, 0, activation.Version), DateTimeOffset.MinValue, 0)) is { } failure) throw failure;
                // The log is cleared for a fresh instance, but sequences continue past the last
                // one so numbers are never reused.
                lock (strategyLogGate)
                {
                    var latest = strategyLog.LastOrDefault()?.Sequence ?? strategyLogSequence;
                    strategyLog.Clear(); strategyLogSequence = latest + 1;
                }
            }
            else if (update.AuthenticatedRuntime.Strategy.Symbols.Order(StringComparer.Ordinal).SequenceEqual(selected.Symbols.Order(StringComparer.Ordinal), StringComparer.Ordinal))
            {
                // The expected state hash is copied and then wiped after the refresh.
                var expected = update.ExpectedStateSha256Bytes.ToArray();
                await Refresh(cancellationToken, requireReady: state == ExecutionState.Armed).ConfigureAwait(true);
                ThrowDeferredMarketFailure();
                Array.Clear(expected);
            }
            else
            {
                await Refresh(cancellationToken).ConfigureAwait(true);
                ThrowDeferredMarketFailure();
                // Changing symbols requires no open orders and no nonzero positions on the new
                // definition's symbols.
                if (runtime.Definition.Symbols.Any(symbol => broker.Generation.Open.Orders.Any(o => o.Symbol == symbol) || (observed?.Positions.Any(p => p.Symbol == symbol && p.Quantity != 0) == true))) throw StrategyProtocol.Rejected("Flatten the replaced strategy's symbols before changing the strategy, interval, symbols, or feeds");
            }
            var slot = new StrategySlot { Runtime = runtime, Id = selected.Id, State = ExecutionStrategyInstanceState.Armed, ActivationId = activation.ActivationId.ToString()!,
                Warmed = update is not null, Definition = selected };
            // Reset/discard above is synchronous and could mark a peer as retired.
            // Preserve Studio v3's only-one-update invariant at the actual slot insertion.
            if (strategyUpdates.Count != 0) throw StrategyProtocol.Rejected("Strategy instance update is already in progress");
            // A competing replacement is rejected instead of overwriting the peer.
            if (strategySlots.ContainsKey(selected.Id)) throw StrategyProtocol.Rejected("Strategy instance already exists");
            // A slot carries either an update or a feed recovery, never both.
            if (update is not null) strategyUpdates[selected.Id] = update;
            else if (recovery is not null) feedRecoveries[selected.Id] = recovery;
            strategySlots[selected.Id] = slot;
            currentSlot = slot;
            warmingSlot = slot;
        }, cancellationToken, releaseOwnership: false).ConfigureAwait(false);
        // Chart-scope history runs outside the session lock and before LIVE.
        if (warmingSlot is not null && requests.Length is not 0)
            await WarmIndicators(warmingSlot, activation!, requests, cancellationToken).ConfigureAwait(false);
#endif
    }
    public Task StopStrategyInstanceAsync(string instanceId, CancellationToken cancellationToken = default) => Locked(() =>
    {
        // Pending update and feed-recovery state are dropped before the stop, so neither restarts
        // the instance.
        strategyUpdates.Remove(instanceId);
        RevokeFeedRecovery(instanceId);
        return StopInstanceAndCancelOrders(instanceId, cancellationToken);
    }, cancellationToken, releaseOwnership: false);
    public Task RemoveStrategyInstanceAsync(string instanceId, CancellationToken cancellationToken = default) => Locked(() =>
    {
        ExecutionProtocol.Text(instanceId, 64);
        if (strategySlots.TryGetValue(instanceId, out var slot))
        {
            // Only a stopped slot can be removed. A missing id is not an error.
            if (slot.Runtime is not null) throw ExecutionProtocol.Error("StrategyInstance", "Stop this strategy instance before removing it.");
            // Remove only the identified stopped terminal and a
            // stopped candidate; a terminal peer cannot subsequently graft its vanished callback
            // or order history onto it. A newly running peer remains an independent conflict.
            strategyUpdates.Remove(instanceId); RevokeFeedRecovery(instanceId);
            strategySlots.Remove(instanceId);
            // currentSlot must not keep pointing at a removed slot.
            if (ReferenceEquals(currentSlot, slot)) currentSlot = idleSlot;
        }
        return Task.CompletedTask;
    }, cancellationToken, releaseOwnership: false);
    public Task ConfigureInstrumentsAsync(ExecutionInstrument[] instruments, CancellationToken cancellationToken = default)
        => ConfigureInstrumentSelectionAsync(instruments, null, cancellationToken);
    // An explicit empty quote list means “request no symbol” during a transient faulted
    // image. The ordinary all-trade helper omits the argument above and retains instruments.
    public Task ConfigureInstrumentsAsync(ExecutionInstrument[] instruments, string[] quoteSymbols, CancellationToken cancellationToken = default)
    {
        // Null is refused here because a null quote list means "keep the current quote symbols" in
        // the shared path.
        ArgumentNullException.ThrowIfNull(quoteSymbols);
        return ConfigureInstrumentSelectionAsync(instruments, quoteSymbols, cancellationToken);
    }
    private Task ConfigureInstrumentSelectionAsync(ExecutionInstrument[] instruments, string[]? quoteSymbols, CancellationToken cancellationToken)
        => Locked(() => ApplyInstrumentConfigurationAsync(instruments, quoteSymbols, cancellationToken), cancellationToken);
#if EXECUTION_HOST_GENERATION // an older configuration path written against another host model
    private Task ConfigureInstrumentSelectionAsync(ExecutionInstrument[] instruments, string[]? quoteSymbols, CancellationToken cancellationToken) => Locked(async () =>
    {
        if (!CanConfigureInstrumentsCore || broker is not IExecutionInstrumentSelectionConfiguration configurable)
            throw new ExecutionException("InstrumentPolicyLocked", "Instrument selection can be changed only when Lightspeed supports safe retargeting and there are no running instances, stop cleanup failures, or unsafe-indeterminate state.", 409);
        await configurable.ConfigureInstrumentsAsync(instruments, quoteSymbols, cancellationToken).ConfigureAwait(false);
        await Refresh(cancellationToken).ConfigureAwait(false);
        ThrowDeferredMarketFailure();
        // Ordinary idle configuration retires changed quote prerequisites. A live draft proves
        // provider-state compatibility, including unchanged quotes for its running symbols.
        if (state != ExecutionState.Armed || cooperativePulseYielded || cooperativeDispatches != 0)
            foreach (var slot in strategySlots.Values)
                if (slot.Definition is not null && slot.State is ExecutionStrategyInstanceState.Armed or ExecutionStrategyInstanceState.AwaitingTreasuries)
                    OnStartupValidationFailure(slot, null);
    }, cancellationToken, releaseOwnership: false);
#endif
    private void StopCore(bool normalCompletion = true)
    {
        // Every running slot is stopped even if one fails. The first failure is rethrown with its
        // original stack after currentSlot returns to idle.
        strategyUpdates.Clear(); feedRecoveries.Clear(); Exception? cleanupFailure = null;
        foreach (var slot in RunningSlots())
        {
            currentSlot = slot;
            try { StopCurrentCore(normalCompletion); }
            catch (Exception error) { cleanupFailure ??= error; }
        }
        currentSlot = idleSlot;
        if (cleanupFailure is not null) ExceptionDispatchInfo.Capture(cleanupFailure).Throw();
    }
    private ExecutionStrategyInstanceSnapshot[] InstanceSnapshots() => strategySlots.Values.Where(s => s.Definition is not null).Select(s =>
        new ExecutionStrategyInstanceSnapshot(s.Id, s.Definition!.Name, s.Definition.Source.Key, s.Definition.Source.LogicalName, s.Definition.Source.StrategyType, s.Definition.Source.Artifact.SourceSha256, s.Definition.Symbols, s.Definition.Source.Parameters, s.Definition.Feed, s.State, s.Error) { ErrorCode = s.ErrorCode, ActivationId = s.ActivationId,
        IsUpdating = strategyUpdates.ContainsKey(s.Id), IsRecoveringFeed = feedRecoveries.ContainsKey(s.Id), FeedRecoveryStatus = feedRecoveries.GetValueOrDefault(s.Id)?.Status,
        IsStopping = stoppingStrategies.TryGetValue(s.Id, out var c) && !c.Paused, QuoteWaitStatus = s.Runtime is null ? null : s.QuoteWaitStatus, ScheduleStatus = s.Runtime is null ? null : s.ScheduleStatus, WarmupStatus = s.WarmupStatus, IsWarmingUp = s.Warming && s.Runtime is not null }).ToArray();
    private void InvokeStrategy(Action action, string callback, ExecutionStrategyRuntime? selected = null)
    {
        // Execution, cancellation and accounting exceptions pass through unwrapped. Other errors
        // are described for the callback, and only the first diagnostic is kept on the slot.
        try { action(); }
        catch (Exception error) when (error is not ExecutionException and not OperationCanceledException and not PendingOrderAccountingUnavailableException)
        {
            var described = (selected ?? runtime)?.Describe(error, callback);
            if (described is null) throw;
            var slot = currentSlot;
            slot.FailureDiagnostic ??= described.Message;
            throw described;
        }
    }
    /// <summary>
    /// Manual orders and submits that were rejected or operator-resolved are not this instance's
    /// responsibility.
    /// </summary>
    private ExecutionIntent[] InstanceSubmissions(string instanceId) => journal.Data.Intents
        .Where(i => i.Kind == ExecutionCommandKind.Submit && !i.IsManual && i.StrategyInstanceId == instanceId
            && i.Status is not (ExecutionIntentStatus.Rejected or ExecutionIntentStatus.OperatorResolved)).ToArray();
    private BrokerOrder[] InstanceWorkingOrders(string instanceId)
    {
        var submissions = InstanceSubmissions(instanceId);
        // Orders are matched by broker id or client reference, so a submit with no broker id yet
        // is still found.
        return observed?.Orders.Where(order => submissions.Any(i => i.BrokerOrderId == order.BrokerOrderId
            || order.ClientReference == i.IdempotencyKey)).ToArray() ?? [];
    }
    // A journal record can exist without any substrate order identity (for example a
    // submit rejected before send), while its strategy callback still needs the instance.
    private bool InstanceHasUnresolvedOrders(string instanceId) => InstanceWorkingOrders(instanceId).Length is not 0
        || journal.Data.Intents.Any(i => !i.IsManual && i.StrategyInstanceId == instanceId && ExecutionRecoveryPolicy.NeedsConfirmation(i.Status));
    // Removal retains only a stopped instance; cancel its own working orders first.
    private async Task StopInstanceAndCancelOrders(string instanceId, CancellationToken token)
    {
        ExecutionProtocol.Text(instanceId, 64); strategySlots.TryGetValue(instanceId, out var slot);
        Exception? cleanupFailure = null;
        if (slot is not null)
        {
            currentSlot = slot;
            // Drive the now-immutable instance to its terminal lifecycle before broker
            // reconciliation.
            try { StopCurrentCore(); }
            catch (Exception error) { cleanupFailure = error; }
        }
        try
        {
            if (InstanceSubmissions(instanceId).Length is not 0)
            {
                RequireConnection();
                // The stopping record exists before the refresh, marking the instance as stopping
                // while its orders are reconciled.
                stoppingStrategies[instanceId] = new();
                await Refresh(token, false).ConfigureAwait(false);
                // A stale submit between stop detection and fresh reconciliation is not a surviving
                // subject callback; waiting for its journal claim prevents the un-journaled
                // post-stop window locally and in Lightspeed’s C# confirmation queue.
                await CancelStoppedInstanceOrders(instanceId, token, int.MaxValue).ConfigureAwait(false);
                await Refresh(token, false).ConfigureAwait(false);
                // The record stays while orders or unconfirmed intents remain, so a later stop can
                // resume the cleanup.
                if (!InstanceHasUnresolvedOrders(instanceId)) stoppingStrategies.Remove(instanceId);
            }
            // A failure from stopping the instance is rethrown only after its orders have been
            // cancelled and reconciled.
            if (cleanupFailure is not null) throw cleanupFailure;
            if (slot is not null) slot.Error = null;
        }
        catch (Exception cleanupError)
        {
            // Lost cancel/treasury responses are resumable; keep callbacks paused and
            // preserve the stopping records rather than fabricating an idle slot. Keep this
            // dedicated marker instead of borrowing Lightspeed NotSent: it has no request id.
            if (stoppingStrategies.TryGetValue(instanceId, out var cleanup)
                && cleanupError is not ExecutionException { Code: "Unknown" }
                && !ExecutionRecoveryPolicy.IsTransientRead(cleanupError)) cleanup.Paused = true;
            if (slot is not null) slot.Error = cleanupError is ExecutionException
                ? cleanupError.Message : "Strategy callbacks are stopped. Order cleanup could not finish; review Orders and reconcile before restarting.";
            throw;
        }
    }
}
