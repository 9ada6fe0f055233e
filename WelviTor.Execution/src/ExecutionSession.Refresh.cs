/*
 * Keeps the execution session's view of the broker account current and decides when trading may
 * start. Refresh reads a complete broker snapshot and checks it with ValidateSnapshot. It then
 * settles intents and advances the reconciliation time and sequence. It publishes an
 * ExecutionSnapshot before and after folding the data into each running strategy's lifecycle. Both
 * trading-preparation entry points share one core that checks the symbols, the session state and
 * the acknowledgements, and it arms only after Fresh confirms the account data is recent. Feed-gap
 * recovery, strategy stop cleanup and Fault all move the shared currentSlot field between strategy
 * slots, and Fault also clears trading permissions and records a sanitized diagnostic.
 */
using WelviTor.Engine;
using WelviTor.StrategyHost;
using System.Globalization;
using System.Runtime.ExceptionServices;

namespace WelviTor.Execution;

public sealed partial class ExecutionSession : IAsyncDisposable
{
    /// <summary>
    /// Applies one broker read. When confirmedOrderSnapshot is given, it replaces the complete read
    /// for fill display, intent settlement and strategy lifecycles. The complete read is still the
    /// one validated and stored in observed. onReadCompleted runs straight after the read and
    /// before validation, so the caller learns the read finished even if validation then throws.
    /// </summary>
    private async Task Refresh(CancellationToken token, bool notifyStrategies = true, Action? onReadCompleted = null, BrokerSnapshot? confirmedOrderSnapshot = null)
    {
        BrokerSnapshot complete = await GetCompleteSnapshotAsync(token);
        BrokerSnapshot validated = confirmedOrderSnapshot ?? complete;
        onReadCompleted?.Invoke();
        ValidateSnapshot(complete);
        if (complete.Account.AccountKey != connection!.AccountKey) throw ExecutionProtocol.Error("Account", "The broker account changed while connected.");
        // The display fill archive sees the validated snapshot, so a confirmed order snapshot
        // decides which fills are shown.
        displayFills = displayFillArchive.Observe(connection, validated);
        observed = complete;
        // A validated complete read is what makes the broker's observations usable again.
        brokerObservationsHealthy = true;
        SettleIntents(validated);
        // The reconciliation time only moves when the snapshot is complete.
        if (observed.Complete)
            reconciledAt = clock.GetTimestamp();
        // Each completed read is new account evidence for strategies waiting on a reconciliation.
        accountReconciliationSequence++;
        // Published once before strategies run so handlers see the new account state, then again
        // after their lifecycle views are folded.
        Publish();
        // Lifecycle refresh only happens while armed. Each running slot that has a lifecycle
        // becomes currentSlot in turn, because RefreshLifecycleAsync works on the current slot.
        // The finally block restores the previous owner even if a refresh throws.
        if (notifyStrategies && state == ExecutionState.Armed)
        {
            var owner = currentSlot;
            try
            {
                foreach (var slot in RunningSlots().Where(s => s.Lifecycle is not null))
                {
                    currentSlot = slot;
                    await RefreshLifecycleAsync(validated, token).ConfigureAwait(false);
                }
            }
            finally { currentSlot = owner; }
        }
        Publish();
    }

    /// <summary>
    /// Direct-trading entry point: the caller supplies both acknowledgements, and positionAction is
    /// false.
    /// </summary>
    public Task PrepareTradingAsync(
        bool acknowledgeLive,
        bool acknowledgeTrustedCode,
        string[] symbols,
        CancellationToken cancellationToken = default)
        => PrepareTradingCore(
            acknowledgeLive,
            acknowledgeTrustedCode,
            symbols,
            false,
            cancellationToken);

    /// <summary>
    /// Position actions pass true for the trusted-code acknowledgement, so only the live
    /// acknowledgement comes from the caller.
    /// </summary>
    public Task PreparePositionTradingAsync(
        bool acknowledgeLive,
        string[] symbols,
        CancellationToken cancellationToken = default)
        => PrepareTradingCore(acknowledgeLive, true, symbols, true, cancellationToken);

    private Task PrepareTradingCore(
        bool acknowledgeLive,
        bool acknowledgeTrustedCode,
        string[] symbols,
        bool positionAction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(symbols);
        // Works on a copy so the checked selection cannot change under the caller. The count and
        // duplicate checks run before Locked is entered.
        string[] selected = symbols.ToArray();
        // Example: ["A","A"] has length 2 but only 1 ordinal-distinct value, so it is rejected; 0
        // or 33 symbols are rejected too.
        if (selected.Length is < 1 or > 32 ||
            selected.Distinct(StringComparer.Ordinal).Count() != selected.Length)
            throw ExecutionProtocol.Error(
                "QuoteScope",
                "Select between 1 and 32 distinct applied instruments before trading.");
        return Locked(() =>
        {
            RequireConnection();
            // Reconciled always passes. Armed passes only when direct trading is already on or
            // this is a position action. Any other state is rejected, as is Armed with only
            // strategies running and no position action.
            if (state != ExecutionState.Reconciled &&
                (state != ExecutionState.Armed || !(directTrading || positionAction)))
                throw ExecutionProtocol.Error("State", "Reconcile the account before starting a strategy or submitting an order.");
            // Trusted code must always be acknowledged. The live acknowledgement is demanded only
            // for the Live environment, because && binds tighter than ||.
            if (!acknowledgeTrustedCode || connection!.Environment == BrokerEnvironment.Live && !acknowledgeLive)
                throw ExecutionProtocol.Error("Acknowledgement", "Explicit trusted-code and, for LIVE, live-trading acknowledgements are required.");
            // positionActionSymbols is widened to this selection only while the checks run. The
            // finally block restores the previous value on every path, including throws and early
            // returns.
            string[] previousPositionSymbols = positionActionSymbols;
            if (positionAction)
            {
                // Every selected symbol must exist among the connection's instruments before any
                // per-symbol check runs.
                if (selected.Any(symbol => connection.Instruments.All(i => i.Symbol != symbol)))
                    throw ExecutionProtocol.Error("InstrumentMapping", "The reviewed position instrument is not mapped.");
                positionActionSymbols = selected;
            }
            try
            {
                foreach (string symbol in selected)
                {
                    // Each symbol must be an applied quote symbol and resolve to an instrument;
                    // the first failure throws and leaves the state unchanged.
                    RequireAppliedQuoteSymbol(symbol);
                    DemandResolvedInstrument(symbol);
                }
                // A position action on a session armed for strategies is checked for freshness and
                // authorization without switching the session into direct trading.
                if (positionAction && state == ExecutionState.Armed && !directTrading)
                {
                    Fresh(selected);
                    AuthorizeSubmission();
                    return Task.CompletedTask;
                }
                // Both flags are set before the checks because FreshAccount accepts missing risk
                // limits only when directTrading is true. If Fresh or AuthorizeSubmission throws,
                // both flags are rolled back to their earlier values.
                bool wasDirect = directTrading;
                bool wasScoped = scopedReadiness;
                directTrading = true;
                scopedReadiness = true;
                try
                {
                    Fresh(selected);
                    AuthorizeSubmission();
                }
                catch
                {
                    directTrading = wasDirect;
                    scopedReadiness = wasScoped;
                    throw;
                }
                // Only on the first switch into direct trading does the live market cursor move to
                // the feed's latest ordinal and the watermark get cleared. A session already
                // trading directly keeps its cursor.
                if (!wasDirect && liveMarketSource is not null)
                    liveMarketCursor = liveMarketSource.Snapshot.LastOrdinal;
                if (!wasDirect)
                    liveMarketWatermark = null;
                // Arming also records that trusted code was acknowledged and clears any earlier
                // diagnostic.
                trustedCode = true;
                state = ExecutionState.Armed;
                diagnostic = null;
                return Task.CompletedTask;
            }
            finally
            {
                positionActionSymbols = previousPositionSymbols;
            }
        }, cancellationToken, false);
    }

    /// <summary>
    /// Init-only switch; TryBeginFeedRecovery does nothing while it is false.
    /// </summary>
    public bool AutomaticallyRecoverFeedGaps { get; init; }

    /// <summary>
    /// Reads the published snapshot under snapshotGate rather than live fields, so callers outside
    /// the session lock see one consistent state. Polling is required only when armed and either a
    /// strategy is running or an instance is recovering from a feed gap. With no connection, the
    /// environment is null and the count is 0.
    /// </summary>
    public (bool Required, BrokerEnvironment? ArmedEnvironment, int InstrumentCount)
        StrategyPollingStatus
    {
        get
        {
            ExecutionSnapshot visible;
            lock (snapshotGate) visible = snapshot!;
            return (visible.State == ExecutionState.Armed &&
                    (visible.StrategyRunning ||
                     visible.StrategyInstances.Any(s => s.IsRecoveringFeed)),
                    visible.Connection?.Environment,
                    visible.Connection?.Instruments.Length ?? 0);
        }
    }

    public bool RequiresStrategyPolling => StrategyPollingStatus.Required;

    /// <summary>
    /// Removing an id that is not present changes nothing. When the last recovery ends and no
    /// strategy is running, the cursor moves to the feed's latest ordinal, and the watermark and
    /// current record are cleared.
    /// </summary>
    private void RevokeFeedRecovery(string instanceId)
    {
        if (feedRecoveries.Remove(instanceId) && feedRecoveries.Count == 0 &&
            !HasRunningStrategies && liveMarketSource is not null)
        {
            liveMarketCursor = liveMarketSource.Snapshot.LastOrdinal;
            liveMarketWatermark = null;
            currentLiveRecord = null;
        }
    }

    /// <summary>
    /// Returns false with no side effects unless every condition holds. The option must be on and
    /// the error must be a FeedGap carrying a history gap. The session must be armed on Lightspeed
    /// with trusted code and no failed stop cleanup. The feed must be streaming in the gap's
    /// session, with the gap starting at the current cursor and skipping at least one record. No
    /// recovery or strategy update may be pending. Example: cursor 100 and first available 103
    /// passes, since 103 &gt; 101.
    /// </summary>
    private bool TryBeginFeedRecovery(ExecutionException error)
    {
        if (!AutomaticallyRecoverFeedGaps || error.Code != "FeedGap" ||
            error.HistoryGap is not { } gap || state != ExecutionState.Armed ||
            connection?.Provider != BrokerProvider.Lightspeed ||
            !trustedCode || HasStopCleanupFailure ||
            liveMarketSource?.Snapshot is not { State: LiveMarketState.Streaming } liveSnapshot ||
            liveSnapshot.SessionId != liveMarketSession ||
            gap.SessionId != liveSnapshot.SessionId ||
            gap.RequestedOrdinal != liveMarketCursor ||
            gap.FirstAvailableOrdinal <= gap.RequestedOrdinal + 1 ||
            gap.LastOrdinal < gap.FirstAvailableOrdinal ||
            feedRecoveries.Count > 0 || strategyUpdates.Count > 0) return false;
        StrategySlot[] slots = RunningSlots();
        if (slots.Length == 0) return false;
        DateTimeOffset now = clock.GetUtcNow();
        // The queue holds attempt times in insertion order, so expired entries older than ten
        // minutes are dropped from the front. With fewer than three left, this attempt is counted
        // and flagged to reconcile. Otherwise recovery still goes ahead, but with reconcile false
        // and no new entry.
        while (feedRecoveryAttempts.TryPeek(out DateTimeOffset oldest) &&
               now - oldest >= TimeSpan.FromMinutes(10))
            feedRecoveryAttempts.Dequeue();
        bool reconcile = feedRecoveryAttempts.Count < 3;
        if (reconcile) feedRecoveryAttempts.Enqueue(now);
        // Each running slot gets a recovery record with its definition snapshot, activation id,
        // connection fingerprint, feed session, a deadline two minutes ahead and the reconcile
        // flag. The Count check above guarantees the dictionary starts empty.
        foreach (StrategySlot slot in slots)
            feedRecoveries.Add(slot.Id, new FeedRecovery(
                ExecutionProtocol.Snapshot(slot.Definition!),
                slot.ActivationId,
                ExecutionConnectionIdentity.Fingerprint(connection),
                liveSnapshot.SessionId!,
                now.AddMinutes(2),
                reconcile));
        // Stops each strategy as an abnormal completion, so OnFinish is skipped. The slot is then
        // set back from Faulted to Stopped with no error, and a stop cleanup entry is added unless
        // one already exists.
        foreach (StrategySlot slot in slots)
        {
            currentSlot = slot;
            StopCurrentCore(false);
            slot.State = ExecutionStrategyInstanceState.Stopped;
            slot.Error = slot.ErrorCode = null;
            stoppingStrategies.TryAdd(slot.Id, new StrategyStopCleanup());
        }
        currentSlot = idleSlot;
        // Example: requested 100 and first available 103 reports 103 - 100 - 1 = 2 missing
        // records.
        diagnostic =
            $"Recovering feed history after {gap.FirstAvailableOrdinal - gap.RequestedOrdinal - 1} " +
            "missing records. Confirming strategy-owned cancellations before fresh-data restart. Positions remain unchanged.";
        // If the record cannot be saved, this throws after the strategies have already been
        // stopped and their recoveries registered.
        if (!faultHistory.Append(new ExecutionFaultRecord(
                now, "FeedGapRecovery", diagnostic,
                slots.Select(slot => slot.Id).ToArray())))
            throw ExecutionProtocol.Error("Journal",
                "Feed recovery stopped because its diagnostic could not be saved.");
        return true;
    }

    /// <summary>
    /// Rejects a snapshot if any of these hold: it is incomplete or belongs to another account or
    /// currency; its capture time is not UTC or lies in the future; any list exceeds
    /// MaximumLifecycleIdentities; or it has duplicate position symbols, order ids, fill ids or
    /// quote symbols under ordinal comparison. Order history is only length-checked here.
    /// </summary>
    private void ValidateSnapshot(BrokerSnapshot value)
    {
        if (!value.Complete || value.Account.AccountKey != connection!.AccountKey ||
            value.Account.Currency != connection.Currency ||
            (value.CapturedUtc.Offset != TimeSpan.Zero || value.CapturedUtc > clock.GetUtcNow()) ||
            value.Positions.Length > MaximumLifecycleIdentities ||
            value.Orders.Length > MaximumLifecycleIdentities ||
            value.OrderHistory.Length > MaximumLifecycleIdentities ||
            value.Fills.Length > MaximumLifecycleIdentities ||
            value.Positions.Select(p => p.Symbol).Distinct(StringComparer.Ordinal).Count() != value.Positions.Length ||
            value.Orders.Select(p => p.BrokerOrderId).Distinct(StringComparer.Ordinal).Count() != value.Orders.Length ||
            value.Fills.Select(p => p.FillId).Distinct(StringComparer.Ordinal).Count() != value.Fills.Length ||
            value.Quotes.Select(p => p.Symbol).Distinct(StringComparer.Ordinal).Count() != value.Quotes.Length)
            throw ExecutionProtocol.Error("Reconcile", "The broker snapshot is incomplete, inconsistent or belongs to another account.");
        // Positions, open orders and quotes must use mapped symbols; order history is not checked
        // here. A miss throws with RequiresInstrumentMapping set, which separates it from other
        // reconcile failures.
        foreach (string symbol in value.Positions.Select(p => p.Symbol)
            .Concat(value.Orders.Select(o => o.Symbol))
            .Concat(value.Quotes.Select(q => q.Symbol)))
            if (!connection.Instruments.Any(i => i.Symbol == symbol))
                throw new ExecutionException("Reconcile",
                    "The account has an unmapped broker exposure. Find and apply its instrument; reconciliation will run again.")
                { RequiresInstrumentMapping = true };
        // The last argument to ExecutionProtocol.Order is true only for a fully filled Lightspeed
        // FinalFill order that is no longer among the open orders. That is the same fill case in
        // which MatchesSubmittedTerms supplies missing prices.
        foreach (BrokerOrder order in value.Orders.Concat(value.OrderHistory))
        {
            ExecutionProtocol.Text(order.BrokerOrderId, 256);
            ExecutionOrder mapped = FromBroker(order);
            ExecutionProtocol.Order(mapped, connection,
                connection.Provider == BrokerProvider.Lightspeed &&
                order.Status == "FinalFill" && order.Quantity > 0 &&
                order.FilledQuantity == order.Quantity &&
                value.Orders.All(o => o.BrokerOrderId != order.BrokerOrderId));
            // Filled quantity must lie between 0 and the order quantity inclusive.
            if (order.FilledQuantity < 0 || order.FilledQuantity > order.Quantity)
                throw ExecutionProtocol.Error("Reconcile", "Invalid broker filled quantity.");
        }
        // Each fill needs a positive quantity and price, a UTC timestamp and a defined side enum
        // value.
        foreach (BrokerFill fill in value.Fills)
            if (fill.Quantity <= 0 || fill.Price <= 0 || fill.TimestampUtc.Offset != TimeSpan.Zero || !Enum.IsDefined(fill.Side))
                throw ExecutionProtocol.Error("Reconcile", "Invalid broker fill. This release supports positive-price contracts only.");
        // A zero spread (ask equal to bid) is accepted. Sizes may be zero, and the observation
        // time must be UTC and not in the future.
        foreach (BrokerQuote quote in value.Quotes)
            if (quote.Bid <= 0 || quote.Ask < quote.Bid || quote.BidSize < 0 || quote.AskSize < 0 || quote.ObservedUtc.Offset != TimeSpan.Zero || quote.ObservedUtc > clock.GetUtcNow())
                throw ExecutionProtocol.Error("Market", "Invalid broker quote. This release supports positive-price contracts only.");
    }

    /// <summary>
    /// Checks account freshness first, then live readiness that includes the extra symbols.
    /// </summary>
    private void Fresh(params string[] additionalSymbols)
    {
        FreshAccount();
        ValidateLiveReady(additionalSymbols, false);
    }

    /// <summary>
    /// Same account check, but live readiness is checked as a scheduled observation with no extra
    /// symbols.
    /// </summary>
    private void FreshForObservation()
    {
        FreshAccount();
        ValidateLiveReady([], scheduledObservation: true);
    }

    /// <summary>
    /// Throws Stale in four cases: there is no observed snapshot; no risk limits are armed and
    /// direct trading is off; the monotonic time since reconciledAt exceeds
    /// MaximumReconcileAgeMilliseconds; or the snapshot's wall-clock age is negative or over that
    /// limit. The message names the first reason in that order, or else lists both ages.
    /// </summary>
    private void FreshAccount()
    {
        if (observed is null || (risk is null && !directTrading ||
            clock.GetElapsedTime(reconciledAt).TotalMilliseconds > MaximumReconcileAgeMilliseconds ||
            (clock.GetUtcNow() - observed.CapturedUtc).TotalMilliseconds is var age && (age < 0 ||
                age > MaximumReconcileAgeMilliseconds)))
            throw ExecutionProtocol.Error("Stale",
                $"Broker reconciliation is stale. {(observed is null ? "No complete broker account snapshot is available." : risk is null && !directTrading ? "No account risk limits are armed." : string.Create(CultureInfo.InvariantCulture, $"Snapshot captured: {observed.CapturedUtc:O}; checked: {clock.GetUtcNow():O}; snapshot age: {(clock.GetUtcNow() - observed.CapturedUtc).TotalMilliseconds:F0} ms; time since full reconciliation: {clock.GetElapsedTime(reconciledAt).TotalMilliseconds:F0} ms; account-age limit: {MaximumReconcileAgeMilliseconds} ms."))} This is broker account freshness, not market quote freshness. Reconcile the account; no uncertain request is resent.");
    }

    /// <summary>
    /// Looks only at the last observed open orders. A null observed snapshot or an unknown id
    /// throws the Order error.
    /// </summary>
    private BrokerOrder KnownOrder(string id)
    {
        RequireConnection();
        ExecutionProtocol.Text(id, 256);
        return observed?.Orders.SingleOrDefault(o => o.BrokerOrderId == id)
            ?? throw ExecutionProtocol.Error("Order", "Reconcile the broker order before changing it.");
    }

    /// <summary>
    /// For a fully filled Lightspeed FinalFill order, limit or stop prices the broker leaves null
    /// are taken from the expected order before comparing, so such a report can still match. All
    /// other orders are compared exactly as reported.
    /// </summary>
    private bool MatchesSubmittedTerms(BrokerOrder brokerOrder, ExecutionOrder expected)
    {
        ExecutionOrder submitted = FromBroker(brokerOrder);
        if (connection!.Provider == BrokerProvider.Lightspeed &&
            brokerOrder.Status == "FinalFill" && brokerOrder.Quantity > 0 &&
            brokerOrder.FilledQuantity == brokerOrder.Quantity)
            submitted = submitted with
            {
                LimitPrice = submitted.LimitPrice ?? expected.LimitPrice,
                StopPrice = submitted.StopPrice ?? expected.StopPrice
            };
        return Same(submitted, expected);
    }

    /// <summary>
    /// Keeps only the order terms; status and filled quantity are dropped, so Same compares
    /// requested terms.
    /// </summary>
    private static ExecutionOrder FromBroker(BrokerOrder order) => new(
        order.Symbol, order.Side, order.Quantity, order.Type, order.LimitPrice,
        order.StopPrice, order.TimeInForce, order.ExpiresAt);

    /// <summary>
    /// Detaches the runtime and clears the started flag first. Only if the strategy had started
    /// does it run cleanup on this thread, with orders disabled and no cancellation token: bind a
    /// fresh external context, call OnFinish only on normal completion, then call OnStop.
    /// Unbinding, queue removal, lifecycle clearing and slot state updates run whatever happens.
    /// The first error is kept, and every failure except one from OnFinish sets stopCleanupFailed.
    /// </summary>
    private void StopCurrentCore(bool normalCompletion = true)
    {
        using var _ = CaptureStrategyConsole();
        ExecutionStrategyRuntime? previous = runtime;
        bool shouldFinish = strategyStarted;
        runtime = null;
        strategyStarted = false;
        CancellationToken previousToken = callbackToken;
        Exception? cleanupError = null;
        try
        {
            if (previous is not null && shouldFinish)
            {
                callbackThread = Environment.CurrentManagedThreadId;
                ordersAllowed = false;
                callbackToken = CancellationToken.None;
                WelviTor.Engine.ReplayContext cleanupContext =
                    WelviTor.Engine.ReplayContext.CreateExternal(
                        new Backend(this));
                try
                {
                    InvokeStrategy(() =>
                    {
                        (previous.Strategy as WelviTor.Engine.IStrategyContextAware)?
                            .BindContext(cleanupContext);
                    }, "BindContext", previous);
                }
                catch (Exception error)
                {
                    cleanupError = error;
                    stopCleanupFailed = true;
                }
                if (normalCompletion)
                    try
                    {
                        InvokeStrategy(() => previous.Strategy.OnFinish(cleanupContext),
                            "OnFinish", previous);
                    }
                    catch (Exception error) { cleanupError ??= error; }
                try
                {
                    InvokeStrategy(() => previous.Strategy.OnStop(cleanupContext),
                        "OnStop", previous);
                }
                catch (Exception error)
                {
                    cleanupError ??= error;
                    stopCleanupFailed = true;
                }
            }
        }
        finally
        {
            try
            {
                InvokeStrategy(() =>
                {
                    (previous?.Strategy as WelviTor.Engine.IStrategyContextAware)?
                        .UnbindContext();
                }, "UnbindContext", previous);
            }
            catch (Exception error)
            {
                cleanupError ??= error;
                stopCleanupFailed = true;
            }
            finally
            {
                callbackThread = 0;
                ordersAllowed = false;
                callbackToken = previousToken;
                queued.RemoveAll(OwnedByCurrentInstance);
                ClearLifecycle();
                // The slot is Stopped only after a normal completion with no cleanup error. A
                // recorded FailureDiagnostic takes precedence over both generic error texts.
                currentSlot.State = normalCompletion && cleanupError is null
                    ? ExecutionStrategyInstanceState.Stopped
                    : ExecutionStrategyInstanceState.Faulted;
                currentSlot.Error = currentSlot.FailureDiagnostic ?? (cleanupError is not null
                    ? "Strategy stop cleanup failed. Review this strategy before restarting."
                    : normalCompletion
                    ? null
                    : "The shared account execution session faulted. Reconcile before restarting.");
                // The runtime is disposed only after the slot state has been updated.
                previous?.Dispose();
            }
        }
        // Rethrows the first cleanup error with its original stack trace after all cleanup has
        // run.
        if (cleanupError is not null) ExceptionDispatchInfo.Capture(cleanupError).Throw();
    }

    /// <summary>
    /// The strategy key and source hash come from the first running slot only. Order cleanup counts
    /// as pending while any stopping strategy is not paused.
    /// </summary>
    private void Publish()
    {
        ExecutionSnapshot value = new(1, state, connection, risk, observed, journal.Data.Intents,
            HasRunningStrategies,
            RunningSlots().FirstOrDefault()?.Definition?.Source.Key,
            RunningSlots().FirstOrDefault()?.Definition?.Source.Artifact.SourceSha256,
            diagnostic, ordinal)
        {
            DisplayFills = displayFills.ToArray(),
            DirectTrading = directTrading,
            VerifiedPriceInstruments = broker is IExecutionPriceRules priceRules
                ? priceRules.GetVerifiedPriceInstruments()
                : Array.Empty<ExecutionInstrument>(),
            StrategyInstances = InstanceSnapshots(),
            StrategyOrderCleanupPending = stoppingStrategies.Values.Any(s => !s.Paused),
            AppliedQuoteSymbols = AppliedQuoteSymbols(),
            RequiredQuoteSymbols = RequiredMarketSymbols(),
            MarketFeed = defaultMarketFeed,
            MarketData = CurrentMarketData(),
            CurrentMarketRecord = currentLiveRecord
        };
        // Replaced under snapshotGate, the same lock StrategyPollingStatus reads under, so readers
        // never see a half-updated pair of snapshot and configuration flag.
        lock (snapshotGate)
        {
            snapshot = ExecutionProtocol.Snapshot(value);
            publishedCanConfigureInstruments =
                CanConfigureInstrumentsCore && broker is IExecutionInstrumentConfiguration;
        }
    }

    /// <summary>
    /// Handlers are taken once from the delegate, and each runs on its own. An exception from one
    /// handler is discarded so the others still run.
    /// </summary>
    private void Notify()
    {
        Action? handlers = Changed;
        if (handlers is null) return;
        foreach (Action handler in handlers.GetInvocationList())
        {
            try
            {
                handler();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The nested finally blocks run disconnect, broker disposal, journal disposal and gate
    /// disposal in that order, each even if an earlier step throws. The flag then makes later calls
    /// return at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        try
        {
            await DisconnectAsync(default).ConfigureAwait(false);
        }
        finally
        {
            disposed = true;
            try
            {
                await broker.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    journal.Dispose();
                }
                finally
                {
                    gate.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Only execution errors carry their own code; the three other cases map to fixed codes, and
    /// every result is sanitized.
    /// </summary>
    private static string FaultCode(Exception error)
        => WelviTor.StrategyHost.DiagnosticText.Sanitize(error switch {
            ExecutionException execution => execution.Code,
            PendingOrderAccountingUnavailableException => "AccountingUnavailable",
            OperationCanceledException => "Cancelled",
            _ => "Operation"
        });

    /// <summary>
    /// Execution errors keep their message, and accounting errors use the standard message of a new
    /// instance. Cancellation and other types get fixed texts, and other types expose only their
    /// type name. Strategy errors are prefixed with the current slot's strategy name.
    /// </summary>
    private void Fault(Exception error, string stage)
    {
        string detail = error switch
        {
            ExecutionException execution => execution.Message,
            PendingOrderAccountingUnavailableException => new PendingOrderAccountingUnavailableException().Message,
            OperationCanceledException => "The execution operation was cancelled. Review the account before restarting.",
            _ => $"Execution failed ({error.GetType().Name}). Review the account before restarting."
        };
        if (error is ExecutionException { Code: "StrategyError" } &&
            currentSlot.Definition is { } strategyDefinition)
            detail = $"Strategy '{strategyDefinition.Name}': {detail}";
        Fault(detail, FaultCode(error), stage);
    }

    /// <summary>
    /// The first fault with a diagnostic wins, and later calls return without change. Affected
    /// slots are gathered before stopping, including slots that are running, started or in feed
    /// recovery. Permissions are cleared before the strategies are stopped.
    /// </summary>
    private void Fault(string message, string code = "Execution", string stage = "Execution")
    {
        if (state == ExecutionState.Faulted && diagnostic is not null) return;
        StrategySlot[] affected = strategySlots.Values
            .Where(slot => slot.Runtime is not null || slot.Started ||
                           feedRecoveries.ContainsKey(slot.Id))
            .ToArray();
        string faultDetail = DiagnosticText.Sanitize($"{stage} · {code}: {message}");
        // Example: a 12,500-character detail keeps its first 12,000 characters followed by "
        // [truncated]".
        if (faultDetail.Length > 12000)
            faultDetail = faultDetail[..12000] +
                          " [truncated]";
        code = DiagnosticText.Sanitize(code);
        // An over-long code after sanitizing falls back to the generic Execution code.
        if (code.Length > 128) code = "Execution";
        state = ExecutionState.Faulted;
        trustedCode = false;
        risk = null;
        directTrading = false;
        scopedReadiness = false;
        recoverableBrokerQuoteFault = false;
        // A failure while stopping only sets the cleanup flag, so the fault is always recorded.
        try { StopCore(false); } catch { stopCleanupFailed = true; }
        diagnostic = faultDetail + (HasStopCleanupFailure ? " Strategy stop cleanup also failed." : "");
        DateTimeOffset failedAtUtc = clock.GetUtcNow();
        // When the fault history cannot be written, the diagnostic itself tells the user to copy
        // the details.
        if (!faultHistory.Append(new ExecutionFaultRecord(
                failedAtUtc, code, diagnostic,
                affected.Select(slot => slot.Id).ToArray())))
            diagnostic += " Fault history could not be saved; copy these details before closing Studio.";
        // Each affected slot becomes Faulted with the same diagnostic and code and gets an error
        // log entry with the next sequence number. The log is then trimmed from its oldest end to
        // MaximumStrategyLogEntries.
        lock (strategyLogGate)
        {
            foreach (StrategySlot slot in affected)
            {
                slot.State = ExecutionStrategyInstanceState.Faulted;
                slot.Error = diagnostic;
                slot.ErrorCode = code;
                strategyLog.Enqueue(new(++strategyLogSequence, failedAtUtc,
                    slot.Id,
                    DiagnosticText.Sanitize(slot.Definition?.Name ?? slot.Id),
                    slot.ActivationId, "error", diagnostic));
            }
            while (strategyLog.Count > MaximumStrategyLogEntries) strategyLog.Dequeue();
        }
    }
}
