/*
 * Background polling for an execution session: it refreshes broker account state, continues
 * strategy stops, and while armed delivers live market events and dispatches queued strategy
 * commands. It also journals unsent commands as local rejections and lets an operator mark an
 * uncertain submission as not accepted. PollBackgroundAsync does its work inside Locked, then
 * resumes any claimed feed recoveries outside the lock and takes the lock again to release their
 * claims. While a broker command or account read is pending, the AwaitXWithMarketDelivery helpers
 * pump market events. They store any pump failure in deferredMarketFailure, and
 * ThrowDeferredMarketFailure rethrows it on the next armed pulse.
 */
using System.Runtime.ExceptionServices;
using WelviTor.Engine;

namespace WelviTor.Execution;

public sealed partial class ExecutionSession : IAsyncDisposable
{
    /// <summary>
    /// Appends a Rejected copy of the intent with ErrorCode "NotSent" and a
    /// BeforeRequest/LocalValidation diagnostic whose broker fields are all null. The lifecycle is
    /// notified only when a handle is registered for the intent's LocalOrderId.
    /// </summary>
    private void RecordUnsentQuoteCommand(
        ExecutionIntent intent,
        string code = "Stale",
        string rule = "market-readiness",
        bool notifyLifecycle = true)
    {
        // An intent whose idempotency key is already journaled is left alone, so repeated calls
        // neither duplicate the entry nor notify again.
        if (journal.Data.Intents.Any(i => i.IdempotencyKey == intent.IdempotencyKey)) return;
        var diagnostic = new ExecutionCommandDiagnostic(
            connection.Provider,
            ExecutionCommandFailureStage.BeforeRequest,
            ExecutionCommandFailureReason.LocalValidation,
            null,
            null,
            null,
            null,
            null);
        // Only Lightspeed connections carry the local code and rule; for other providers those
        // diagnostic fields stay null.
        if (connection.Provider == BrokerProvider.Lightspeed) diagnostic = diagnostic with { LocalErrorCode = code, LocalRule = rule };
        var rejected = intent with
        {
            Status = ExecutionIntentStatus.Rejected,
            ErrorCode = "NotSent",
            CommandDiagnostic = diagnostic
        };
        // The journal is saved as a new array with the rejected entry appended after all existing
        // intents.
        journal.Save(journal.Data with { Intents = journal.Data.Intents.Concat([rejected]).ToArray() });
        if (notifyLifecycle && lifecycle is not null && lifecycleCommands.TryGetValue(intent.LocalOrderId, out var lifecycleHandle))
            QueueLifecycle(CommandNotification(rejected, lifecycleHandle, StrategyEventSource.LocalIntent, StrategyOrderUpdateKind.Rejected));
    }

    /// <summary>
    /// Queued commands owned by another instance are neither journaled nor removed.
    /// </summary>
    private void RejectUnsentQuoteCommands()
    {
        foreach (var intent in queued.Where(OwnedByCurrentInstance).ToArray())
            RecordUnsentQuoteCommand(intent);
        queued.RemoveAll(OwnedByCurrentInstance);
    }

    private void DemandResolvedInstrument(string symbol)
    {
        // A recovery that is still Starting does not block; one past that stage blocks any symbol
        // in its definition, matched ordinally.
        if (feedRecoveries.Values.Any(p => !p.Starting && p.Definition.Symbols.Contains(symbol, StringComparer.Ordinal)))
            throw ExecutionProtocol.Error("FeedGap", $"Strategy feed recovery is confirming orders and fresh quotes for {symbol}. Wait for recovery or stop the recovering strategy before another trading action.");
        // Only an Unknown-status pending intent on this exact symbol blocks, so other instruments
        // stay tradeable.
        var unresolved = IntentIndex.Pending.FirstOrDefault(i => i.Order.Symbol == symbol && i.Status == ExecutionIntentStatus.Unknown);
        if (unresolved is not null) throw ExecutionProtocol.Error("Unresolved", $"Local request {unresolved.LocalOrderId} for {symbol} needs broker confirmation or a recovery review in Journal before further trading in this instrument. Other instruments remain available after reconciliation.");
    }

    public Task ResolveUnacceptedSubmissionAsync(
        ExecutionIntent reviewedIntent,
        ExecutionConnection reviewedConnection,
        string typedRequestReference,
        string operatorEvidence,
        bool brokerNotAcceptedConfirmed,
        bool noPendingCommandConfirmed,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reviewedIntent);
        ArgumentNullException.ThrowIfNull(reviewedConnection);
        // Snapshots are taken before the lock is entered, so every later comparison checks against
        // what the operator reviewed, not against objects that may change meanwhile.
        var expectedIntent = ExecutionProtocol.Snapshot(reviewedIntent);
        var expectedConnection = ExecutionProtocol.Snapshot(reviewedConnection);
        return Locked(async () =>
        {
            RequireConnection();
            // Review needs a Reconciled, disarmed session (no risk object) that is not in
            // trusted-code mode, has no running strategies and has no failed stop cleanup.
            if (state != ExecutionState.Reconciled || risk is not null || trustedCode || HasRunningStrategies || HasStopCleanupFailure)
                throw ExecutionProtocol.Error("ReconciliationReview", "Stop strategies and explicitly reconcile the account while disarmed before reviewing an uncertain submission.");
            var accountMatches = Same(connection, expectedConnection);
            if (!accountMatches)
                throw ExecutionProtocol.Error("ReconciliationReview", "The reviewed broker account or instrument mapping changed. Reopen the resolution review.");
            var current = journal.Data.Intents.SingleOrDefault(intent => intent.LocalOrderId == expectedIntent.LocalOrderId);
            if (current is null || !Same(current, expectedIntent) || current.Kind != ExecutionCommandKind.Submit || current.Status != ExecutionIntentStatus.Unknown || current.Resolution is not null)
                throw ExecutionProtocol.Error("ReconciliationReview", "The selected request changed or is not an unresolved Submit. Reopen its current details.");
            if (!ExecutionRecoveryReview.CanReview(current, connection))
                throw ExecutionProtocol.Error("ReconciliationReview", "This request requires its broker-confirmed terminal status. Only an uncertain submission with no broker ID or this IBKR socket client's locally allocated ID can be reviewed here.");
            // The typed reference must match the idempotency key exactly, and both confirmations
            // must be true.
            if (typedRequestReference != current.IdempotencyKey || !brokerNotAcceptedConfirmed || !noPendingCommandConfirmed)
                throw ExecutionProtocol.Error("ReconciliationReview", "Enter the exact request reference and explicitly confirm independent broker verification of non-acceptance and no pending command.");
            // Its return value is discarded; the call is made only for what it does with the
            // evidence text.
            ExecutionIntentResolutionRules.Evidence(operatorEvidence);
            await Refresh(cancellationToken);
            // Freshness needs a complete snapshot, a reconcile no more than 30 s ago on the
            // monotonic clock, and a capture time neither in the future nor over 30 s old. For
            // example, a capture at 12:00:00 is stale at 12:00:31.
            var fresh = observed is { Complete: true } && clock.GetElapsedTime(reconciledAt).TotalSeconds <= 30d
                && clock.GetUtcNow() is var now && observed.CapturedUtc <= now && now - observed.CapturedUtc <= TimeSpan.FromSeconds(30d);
            if (!fresh)
                throw ExecutionProtocol.Error("ReconciliationReview", "The refreshed broker snapshot is incomplete or stale. Reconcile account and review again.");
            // Refresh may have reconciled the request, so it is read again and must still equal
            // the reviewed snapshot.
            var currentAfterRefresh = journal.Data.Intents.SingleOrDefault(intent => intent.LocalOrderId == expectedIntent.LocalOrderId);
            if (currentAfterRefresh is null || !Same(currentAfterRefresh, expectedIntent))
                throw ExecutionProtocol.Error("ReconciliationReview", "Broker reconciliation changed the selected request. Review its current broker-confirmed status instead of recording non-acceptance.");
            current = currentAfterRefresh;
            // Any open or historical broker order matching the request, or any fill on its broker
            // order ID, shows the broker knew it, which rules out non-acceptance.
            if (observed.Orders.Concat(observed.OrderHistory).Any(order => ExecutionRecoveryReview.Matches(current, order))
                || (current.BrokerOrderId is not null && observed.Fills.Any(fill => fill.BrokerOrderId == current.BrokerOrderId)))
                throw ExecutionProtocol.Error("ReconciliationReview", "Broker history identifies this request. Reconcile that exact order instead of declaring it unaccepted.");
            // A working order on the same symbol blocks review even when it does not match this
            // request.
            if (observed.Orders.Any(order => order.Symbol == current.Order.Symbol))
                throw ExecutionProtocol.Error("ReconciliationReview", "A working order exists for this symbol. Establish its broker status before reviewing non-acceptance.");
            // The resolution keeps the prior status, error code, idempotency key, evidence and
            // both confirmations, plus a snapshot of the intent as it stood before resolution.
            var resolved = current with
            {
                Status = ExecutionIntentStatus.OperatorResolved,
                Resolution = new(ExecutionIntentResolutionKind.OperatorConfirmedNotAccepted, clock.GetUtcNow().ToUniversalTime(),
                    current.Status, current.ErrorCode, current.IdempotencyKey,
                    operatorEvidence, true, true)
                { OriginalIntent = ExecutionProtocol.Snapshot(current) }
            };
            // Replacing by LocalOrderId keeps every other intent, and the order of intents,
            // unchanged.
            journal.Save(journal.Data with { Intents = journal.Data.Intents.Select(intent => intent.LocalOrderId == resolved.LocalOrderId ? resolved : intent).ToArray() });
            // Session state is not changed here, so the account stays Reconciled and disarmed.
            diagnostic = $"The operator recorded independent broker confirmation for local request {current.LocalOrderId}. This is operator evidence, not a broker rejection or fill. The account remains disarmed.";
        }, cancellationToken);
    }

    public Task RecoverRequestsAsync(CancellationToken cancellationToken = default) =>
        Locked(async () =>
        {
            RequireConnection();
            await ReadForRecovery(cancellationToken);
            await ContinueStrategyStops();
            // Only Connected or Faulted sessions move to Reconciled, and only when no stop cleanup
            // has failed; any other state is kept as is.
            if ((state is ExecutionState.Connected or ExecutionState.Faulted) && !HasStopCleanupFailure)
            {
                state = ExecutionState.Reconciled;
                diagnostic = null;
                recoverableBrokerQuoteFault = false;
            }
        }, cancellationToken);

    public async Task PollBackgroundAsync(
        CancellationToken readCancellation = default,
        bool allowCachedAccount = false)
    {
        // Feed recoveries advanced inside the lock are collected here and resumed after the lock
        // is released.
        FeedRecovery[] resume = [];
        await Locked(async () =>
        {
            RequireConnection();
            if (state == ExecutionState.Faulted) throw ExecutionProtocol.Error("State", "Recover account observations before polling strategies.");
            // Per-pulse dispatch budget: the counter, the start time and the yield flag are reset
            // on every poll.
            cooperativeMarketPolling = liveMarketSource is not null;
            // A batch end the cursor has already reached is cleared.
            if (cooperativeMarketBatchEnd <= liveMarketCursor) cooperativeMarketBatchEnd = null;
            cooperativeDispatches = 0;
            cooperativeDispatchStarted = clock.GetTimestamp();
            cooperativePulseYielded = false;
            var pulseStarted = clock.GetTimestamp();
            // Gap since the previous pulse finished; it is 0 on the first pulse.
            var pollGapMs = previousBackgroundPulseEnd is { } previous ? clock.GetElapsedTime(previous).TotalMilliseconds : 0;
            var accountMs = 0d;
            var deliveryMs = 0d;
            var dispatchMs = 0d;
            try
            {
                // A cached account is possible only when the caller allows it and the broker is
                // Lightspeed; otherwise the account is refreshed on every pulse.
                var cachedAccount = allowCachedAccount ? broker as LightspeedExecutionBroker : null;
                var refreshAccount = !allowCachedAccount || BackgroundAccountReadDue()
                    || cachedAccount is not null && !cachedAccount.HasConfirmedOrderState;
                // With no account refresh and no new market data, the pulse publishes nothing and
                // returns; the finally block still records timing.
                if (!refreshAccount && BackgroundMarketUnchanged())
                {
                    skipUnchangedBackgroundPublication = true;
                    return;
                }
                if (refreshAccount)
                {
                    BrokerSnapshot confirmedOrderSnapshot = null;
                    // A confirmed-order snapshot is reused only while no full read is due; if none
                    // is available, confirmedOrderSnapshot stays null and a normal read runs.
                    if (cachedAccount is not null && !BackgroundFullAccountReadDue()) cachedAccount.TryGetConfirmedOrderSnapshot(out confirmedOrderSnapshot);
                    var accountStarted = clock.GetTimestamp();
                    try { await ReadForRecovery(readCancellation, confirmedOrderSnapshot); }
                    finally { accountMs = clock.GetElapsedTime(accountStarted).TotalMilliseconds; }
                }
                await ContinueStrategyStops();
                // After the account read and stop handling, sessions that are not Armed do no
                // market delivery or dispatch.
                if (state != ExecutionState.Armed) return;
                try
                {
                    ThrowDeferredMarketFailure();
                    // When account data is near its age limit, dispatch waits for the next pulse,
                    // which will refresh the account.
                    if (CooperativeAccountRefreshNeeded) return;
                    // Active feed recoveries take the place of normal delivery for this pulse.
                    if (feedRecoveries.Count > 0) resume = AdvanceFeedRecovery();
                    else
                    {
                        // A history guard validates the cursor. Otherwise ReadAfter is called and
                        // its result is discarded.
                        if (liveMarketSource is ILiveMarketHistoryGuard history) history.ValidateCursor(liveMarketCursor);
                        else liveMarketSource?.ReadAfter(liveMarketCursor);
                        UpdateQuoteWaits();
                        var dispatchDeliveryStarted = clock.GetTimestamp();
                        // While this flag is set, HasCurrentQueuedCommands reports false unless a
                        // managed-order clock callback is running, so commands wait for
                        // DrainCooperativeCommands.
                        holdCooperativeDispatch = true;
                        try
                        {
                            await CheckManagedOrderTime(CancellationToken.None);
                            // Lifecycle refresh against the observed snapshot runs only in pulses
                            // that read the account, and currentSlot is set to each running slot
                            // in turn first.
                            if (refreshAccount)
                                foreach (var slot in RunningSlots())
                                {
                                    currentSlot = slot;
                                    await RefreshLifecycleAsync(observed, CancellationToken.None);
                                }
                            await DeliverObservedMarket(CancellationToken.None);
                        }
                        finally
                        {
                            holdCooperativeDispatch = false;
                            deliveryMs = clock.GetElapsedTime(dispatchDeliveryStarted).TotalMilliseconds;
                        }
                        var commandDispatchStarted = clock.GetTimestamp();
                        try { await DrainCooperativeCommands(); }
                        finally { dispatchMs = clock.GetElapsedTime(commandDispatchStarted).TotalMilliseconds; }
                    }
                }
                catch (ExecutionException ex) when (AutomaticallyWaitForFreshQuotes && ex.QuoteUnavailable)
                {
                    // With automatic quote waiting on, a missing quote only updates waits and does
                    // not fault the session.
                    UpdateQuoteWaits();
                }
                catch (ExecutionException ex) when (ex.HistoryGap is not null)
                {
                    // If a history gap starts feed recovery, the pulse ends quietly. If starting
                    // recovery throws, that exception faults the session instead.
                    try { if (TryBeginFeedRecovery(ex)) return; }
                    catch (Exception recovery) { Fault(recovery, "Automatic feed recovery"); throw; }
                    Fault(ex, "Background strategy polling");
                    throw;
                }
                catch (Exception ex) { Fault(ex, "Background strategy polling"); throw; }
            }
            finally
            {
                // Timing is recorded on every exit path, including early returns and faults.
                RecordBackgroundTiming(pulseStarted, pollGapMs, accountMs, deliveryMs, dispatchMs);
                previousBackgroundPulseEnd = clock.GetTimestamp();
            }
        }, readCancellation);
        try { foreach (var operation in resume) await ResumeFeedRecovery(operation, readCancellation); }
        finally
        {
            // The lock is taken again with no cancellation, so claims are released even after a
            // cancelled resume. Operations replaced in feedRecoveries or still Starting keep their
            // flag.
            if (resume.Length > 0)
                await Locked(() =>
                {
                    foreach (var operation in resume)
                        if (!operation.Starting && feedRecoveries.TryGetValue(operation.Definition.Id, out var current) && ReferenceEquals(operation, current)) operation.Claimed = false;
                    return Task.CompletedTask;
                }, CancellationToken.None);
        }
    }

    private async Task ReadForRecovery(
        CancellationToken token,
        BrokerSnapshot confirmedOrderSnapshot = null)
    {
        // Health is captured so it can be restored if the read fails before completing.
        var healthy = brokerObservationsHealthy;
        var readCompleted = false;
        // The callback marks the point where the broker read finished; the catch filters use it to
        // tell read failures from later persistence failures.
        try { await Refresh(token, false, () => readCompleted = true, confirmedOrderSnapshot); }
        catch (OperationCanceledException) when (!readCompleted && token.IsCancellationRequested)
        {
            brokerObservationsHealthy = healthy;
            var failure = deferredMarketFailure;
            if (failure is not null)
            {
                deferredMarketFailure = null;
                Fault(failure.SourceException, "Background strategy polling");
            }
            throw;
        }
        catch (Exception ex) when (!readCompleted && ExecutionRecoveryPolicy.IsTransientRead(ex))
        {
            brokerObservationsHealthy = healthy;
            var failure = deferredMarketFailure;
            if (failure is not null)
            {
                deferredMarketFailure = null;
                Fault(failure.SourceException, "Background strategy polling");
                failure.Throw();
            }
            throw;
        }
        catch (IOException) when (readCompleted)
        {
            var persistence = new ExecutionException("Journal", "The broker read completed, but Studio could not persist its request outcomes. The original journal is retained. Check workspace access before reconciling again.");
            Fault(persistence, "Broker reconciliation");
            throw persistence;
        }
        catch (Exception ex)
        {
            Fault(ex, "Broker reconciliation");
            throw;
        }
    }

    private void DemandRetainedInstrumentMappings(ExecutionConnection proposed)
    {
        // With no journaled intents, any mapping change is accepted.
        if (journal.Data.Intents.Length == 0) return;
        var current = journal.Data.Connection;
        if (!ExecutionConnectionIdentity.SameAccount(current, proposed))
            throw ExecutionProtocol.Error("Journal", "Retained requests belong to another broker account.");
        foreach (var group in journal.Data.Intents.GroupBy(i => i.Order.Symbol, StringComparer.Ordinal))
        {
            // For each symbol that has journaled intents, the current mapping is narrowed to that
            // symbol with quote symbols cleared, and the proposed connection must preserve it.
            var retained = current with
            {
                Instruments = current.Instruments.Where(i => i.Symbol == group.Key).ToArray(),
                QuoteSymbols = []
            };
            if (!ExecutionConnectionIdentity.PreservesMappings(retained, proposed))
                throw ExecutionProtocol.Error("Journal", $"Cannot remove or change {group.Key}: retained request {group.First().LocalOrderId} references its original broker mapping. Journal history is preserved. Unused catalogue instruments can be removed.");
        }
    }
    /// <summary>
    /// Only in cooperative polling. A refresh is needed when there is no snapshot, when the session
    /// is disarmed without direct trading, or when reconcile age or capture age reaches the limit
    /// minus min(1000, limit/2). For a 5000 ms limit that is 4000 ms; for 1200 ms it is 600 ms.
    /// </summary>
    private bool CooperativeAccountRefreshNeeded =>
        cooperativeMarketPolling
        && (observed is null
            || risk is null && !directTrading
            || clock.GetElapsedTime(reconciledAt).TotalMilliseconds
                >= MaximumReconcileAgeMilliseconds - Math.Min(1000d, MaximumReconcileAgeMilliseconds / 2d)
            || (clock.GetUtcNow() - observed.CapturedUtc).TotalMilliseconds
                >= MaximumReconcileAgeMilliseconds - Math.Min(1000d, MaximumReconcileAgeMilliseconds / 2d));

    /// <summary>
    /// The first dispatch in a pulse is allowed if the pulse has not yielded and no refresh is
    /// needed; further dispatches stop at 8 or after 250 ms from the pulse start.
    /// </summary>
    private bool CooperativeDispatchAvailable =>
        !cooperativePulseYielded
        && !CooperativeAccountRefreshNeeded
        && (cooperativeDispatches == 0
            || (cooperativeDispatches < 8
                && clock.GetElapsedTime(cooperativeDispatchStarted).TotalMilliseconds < 250));
    /// <summary>
    /// Cooperative polling considers only the queue head, which must be owned by this instance and
    /// within budget; non-cooperative polling accepts any owned queued command.
    /// </summary>
    private bool HasCurrentQueuedCommands => !holdCooperativeDispatch || managedOrderClockCallback
        ? !cooperativeMarketPolling
            ? queued.Any(OwnedByCurrentInstance)
            : CooperativeDispatchAvailable && queued.Count > 0 && OwnedByCurrentInstance(queued[0])
        : false;
    /// <summary>
    /// Any pending intent forces an account read even when the full-read interval has not elapsed.
    /// </summary>
    private bool BackgroundAccountReadDue() =>
        BackgroundFullAccountReadDue() || IntentIndex.Pending.Length > 0;

    /// <summary>
    /// A Lightspeed broker with queued commands uses 5000 ms, otherwise 1000 ms, capped at half the
    /// reconcile limit. For a 4000 ms limit that gives 2000 ms.
    /// </summary>
    private double BackgroundAccountReadIntervalMilliseconds =>
        Math.Min(broker is LightspeedExecutionBroker && queued.Count > 0 ? 5000d : 1000d,
            MaximumReconcileAgeMilliseconds / 2d);

    private bool BackgroundFullAccountReadDue()
    {
        // A full read is skipped only when an armed, healthy session with live market data has no
        // stops, no recoveries, no slot waiting on a newer reconciliation, no Acknowledged or
        // Unknown pending intent, and a reconcile younger than the interval.
        if (liveMarketSource is not null && observed is not null && state == ExecutionState.Armed
            && brokerObservationsHealthy && stoppingStrategies.Count == 0 && feedRecoveries.Count == 0
            && !RunningSlots().Any(s =>
                s.SellCapacityReconcileAfter >= accountReconciliationSequence
                || s.QuoteWaitReconcileAfter >= accountReconciliationSequence)
            && clock.GetElapsedTime(reconciledAt).TotalMilliseconds < BackgroundAccountReadIntervalMilliseconds
            && !IntentIndex.Pending.Any(i => i.Status is ExecutionIntentStatus.Acknowledged or ExecutionIntentStatus.Unknown))
        {
            return false;
        }
        return true;
    }

    private bool BackgroundMarketUnchanged()
    {
        // Pending commands or lifecycle events always count as a change.
        if (queued.Count != 0 || RunningSlots().Any(s => s.LifecycleQueue.Count > 0)) return false;
        var snapshot = liveMarketSource?.Snapshot;
        // The market is unchanged only while it streams in the same session and no record is newer
        // than the cursor.
        return snapshot?.State == LiveMarketState.Streaming
            && snapshot.SessionId == liveMarketSession
            && snapshot.LastOrdinal == liveMarketCursor;
    }

    private async Task<BrokerCommandResult> AwaitCommandWithMarketDelivery(
        Task<BrokerCommandResult> pending,
        Task preflightFinished)
    {
        // Nested pumps, which set deferMarketCommands, managed-order clock callbacks, stops,
        // recoveries and disarmed sessions all just await the command.
        if (!cooperativeMarketPolling || deferMarketCommands || managedOrderClockCallback
            || stoppingStrategies.Count != 0 || feedRecoveries.Count != 0 || state != ExecutionState.Armed)
            return await pending;
        // Pumping starts only once preflight has completed successfully; a faulted or cancelled
        // preflight falls through to awaiting the command.
        await Task.WhenAny(pending, preflightFinished);
        while (!pending.IsCompleted && preflightFinished.IsCompletedSuccessfully && deferredMarketFailure is null)
        {
            // The session polls every 25 ms and stops pumping once the command completes, the
            // account needs a refresh, or a pump fails.
            await Task.WhenAny(pending, Task.Delay(25));
            if (pending.IsCompleted || CooperativeAccountRefreshNeeded) break;
            var preceding = currentSlot;
            try
            {
                // The flag marks the pump as nested so commands raised during it are deferred, and
                // currentSlot is restored afterwards.
                deferMarketCommands = true;
                if (state == ExecutionState.Armed && liveMarketSource?.Snapshot.LastOrdinal > liveMarketCursor)
                    await PumpMarketEventsAsync(MaximumCooperativeMarketRecords, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // A pump failure is stored rather than thrown so the command result is still
                // awaited; ThrowDeferredMarketFailure surfaces it later.
                deferredMarketFailure = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                deferMarketCommands = false;
                currentSlot = preceding;
            }
        }
        return await pending;
    }

    private async Task<BrokerSnapshot> AwaitAccountReadWithMarketDelivery(Task<BrokerSnapshot> pending)
    {
        if (!cooperativeMarketPolling || deferMarketCommands || state != ExecutionState.Armed
            || stoppingStrategies.Count != 0 || feedRecoveries.Count != 0)
            return await pending;
        while (!pending.IsCompleted && deferredMarketFailure is null)
        {
            await Task.WhenAny(pending, Task.Delay(25));
            if (pending.IsCompleted || CooperativeAccountRefreshNeeded) break;
            // A "Stale" account stops pumping, and any other failure from FreshAccount propagates.
            try { FreshAccount(); }
            catch (ExecutionException ex) when (ex.Code == "Stale") { break; }
            var preceding = currentSlot;
            try
            {
                deferMarketCommands = true;
                if (liveMarketSource?.Snapshot.LastOrdinal > liveMarketCursor)
                    await PumpMarketEventsAsync(MaximumCooperativeMarketRecords, CancellationToken.None);
            }
            catch (Exception ex)
            {
                deferredMarketFailure = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                deferMarketCommands = false;
                currentSlot = preceding;
            }
        }
        return await pending;
    }

    private void ThrowDeferredMarketFailure()
    {
        // Clearing before the rethrow means each stored failure is raised only once.
        var failure = deferredMarketFailure;
        deferredMarketFailure = null;
        failure?.Throw();
    }

    private bool CommandTradingWindowOpen(ExecutionIntent intent)
    {
        // Cancels are never gated. Outside cooperative polling, or without an enabled
        // managed-order schedule, the window counts as open.
        if (!cooperativeMarketPolling || intent.Kind == ExecutionCommandKind.Cancel
            || runtime?.Strategy is not IManagedOrderClock schedule
            || !schedule.ManagedOrderScheduleEnabled)
            return true;
        var aware = runtime.Strategy as IStrategyContextAware;
        using var consoleScope = CaptureStrategyConsole();
        try
        {
            // During the callback the session records the calling thread and disallows orders;
            // both are reset in the finally block even if unbinding fails.
            callbackThread = Environment.CurrentManagedThreadId; ordersAllowed = false;
            callbackToken = CancellationToken.None;
            var context = ReplayContext.CreateExternal(new Backend(this));
            InvokeStrategy(() => aware?.BindContext(context), "BindContext");
            var allowed = false;
            // The strategy decides from the symbol and the current UTC time within an external
            // replay context bound just before.
            InvokeStrategy(() => allowed = schedule.IsManagedOrderTimeAllowed(
                context, intent.Order.Symbol, clock.GetUtcNow()), "ManagedOrderClock");
            return allowed;
        }
        finally
        {
            try { InvokeStrategy(() => aware?.UnbindContext(), "UnbindContext"); }
            finally { callbackThread = 0; ordersAllowed = false; }
        }
    }
}
