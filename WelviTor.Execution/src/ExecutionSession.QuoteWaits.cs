/*
 * Runs a strategy callback under a context tied to the calling thread, then sends or holds the
 * commands it queued. It gives that context read-only portfolio and pending-order views, and
 * cancels reviewed orders before a manual position close. It also reads position history, works
 * out which quote symbols must be ready, and pauses or resumes strategy slots while quotes are
 * missing or stale. CallbackCore sets callbackThread, ordersAllowed and callbackToken, and Access
 * checks them. PauseForQuotes sets the QuoteWait fields on a slot, and UpdateQuoteWaits clears
 * them once fresh data and broker reconciliation arrive.
 */
using WelviTor.Engine;

namespace WelviTor.Execution;

/// <summary>Owns broker connection, account reads, queued commands and execution state.</summary>
public sealed partial class ExecutionSession : IAsyncDisposable
{
    /// <summary>
    /// Binds the strategy context, invokes the callback, and always unbinds and clears the thread
    /// binding. It then takes one of three paths for queued commands: leave them deferred, send
    /// only leading cancels (managed order clock), or drain lifecycle or queued commands. Failures
    /// from bind or the callback are rethrown after cleanup.
    /// </summary>
    private async Task CallbackCore(Action action, CancellationToken token, string callback)
    {
        // Disposed in the outer finally, so captured strategy console output is released on every
        // return and exception path.
        var output = CaptureStrategyConsole();

        try
        {
            // These three fields must be set before any strategy code runs, because Access
            // compares the current managed thread id with callbackThread and mutating calls also
            // need ordersAllowed.
            AuthorizeSubmission();
            callbackToken = token;
            callbackThread = Environment.CurrentManagedThreadId;
            ordersAllowed = true;

            // When the strategy does not implement the interface, aware is null and both the bind
            // and unbind lambdas do nothing.
            var aware = runtime?.Strategy as IStrategyContextAware;

            Exception? failure = null;

            try
            {
                token.ThrowIfCancellationRequested();

                // The context is backed by this session, so context calls made inside the callback
                // go through Access on this thread.
                InvokeStrategy(
                    () => aware?.BindContext(ReplayContext.CreateExternal(new Backend(this))),
                    nameof(aware.BindContext),
                    null);

                InvokeStrategy(action, callback, null);
            }
            catch (Exception error)
            {
                // Recorded so that a fault during UnbindContext does not replace the callback's
                // own exception; the original is rethrown unchanged.
                failure = error;
                throw;
            }
            finally
            {
                // The catch filter only applies when the callback already failed. If the callback
                // succeeded and unbind throws, that unbind exception propagates and no queued
                // command is sent.
                try
                {
                    InvokeStrategy(
                        () => aware?.UnbindContext(),
                        nameof(aware.UnbindContext),
                        null);
                }
                catch when (failure is not null)
                {
                    // Preserve the primary callback failure; expose the cleanup fault.
                    stopCleanupFailed = true;
                }
                finally
                {
                    // Reset even when unbind fails. After this point Access rejects every caller,
                    // including later completion callbacks on this same thread.
                    callbackThread = 0;
                    ordersAllowed = false;
                }
            }

            // Deferred mode returns with everything the callback queued still in the queue.
            if (deferMarketCommands)
            {
                return;
            }

            // Managed order clock path: only cancels at the head of this instance's queue are sent
            // now. The first in-window submission stops the loop and stays queued with everything
            // behind it.
            if (managedOrderClockCallback)
            {
                while (HasCurrentQueuedCommands)
                {
                    RequireArmed();
                    // Each pass re-reads the first queued command owned by the current instance,
                    // because the previous pass removed its predecessor.
                    var next = queued.First(OwnedByCurrentInstance);

                    if (next.Kind == ExecutionCommandKind.Cancel)
                    {
                        // Removed before sending, so a failed or cancelled Send does not leave the
                        // cancel queued to be sent again.
                        queued.Remove(next);
                        var answer = await Send(next, token).ConfigureAwait(false);

                        // A notification is queued only when lifecycle tracking exists and this
                        // local order id was registered; it reports Rejected or Acknowledged
                        // depending on the broker answer.
                        if (lifecycle is not null &&
                            lifecycleCommands.TryGetValue(next.LocalOrderId, out var context))
                        {
                            QueueLifecycle(CommandNotification(
                                answer,
                                context,
                                StrategyEventSource.LocalIntent,
                                answer.Status == ExecutionIntentStatus.Rejected
                                    ? StrategyOrderUpdateKind.Rejected
                                    : StrategyOrderUpdateKind.Acknowledged));
                        }

                        // Do not interpret OnOrder in the middle of a callback. Keep
                        // the cancellation and all same-bar submissions in FIFO order,
                        // then close only the completed bar and run completion callbacks.
                        continue;
                    }

                    // A submission outside its trading window is dropped from the queue and
                    // recorded as unsent with the trading-window reason. Scanning then moves on to
                    // the next owned command.
                    if (!CommandTradingWindowOpen(next))
                    {
                        queued.Remove(next);
                        RecordUnsentQuoteCommand(
                            next,
                            "TradingWindow",
                            "trading-window",
                            true);
                        continue;
                    }

                    break;
                }

                return;
            }

            // Lifecycle path: any stored lifecycle failure is raised before draining, so nothing
            // is drained after a failure.
            if (lifecycle is not null)
            {
                ThrowLifecycleFailure();
                await DrainLifecycle(token).ConfigureAwait(false);
                return;
            }

            // Plain path: sends this instance's commands in FIFO order. It stops as soon as the
            // current slot enters a quote wait (for example through PauseForQuotes), leaving the
            // rest queued.
            while (HasCurrentQueuedCommands && currentSlot!.QuoteWaitStatus is null)
            {
                RequireArmed();
                var next = queued.First(OwnedByCurrentInstance);
                queued.Remove(next);
                await Send(next, token).ConfigureAwait(false);
                // Checked after every send so that a deferred market failure stops the remaining
                // commands from going out.
                ThrowDeferredMarketFailure();
            }
        }
        finally
        {
            output?.Dispose();
        }
    }
    /// <summary>
    /// callbackThread is 0 whenever no callback is active. Example: during a callback on thread 12,
    /// a read from thread 12 passes, a read from thread 7 throws, and a mutating call throws once
    /// ordersAllowed has been reset.
    /// </summary>
    private void Access(bool mutate = false)
    {
        if (callbackThread == 0 ||
            callbackThread != Environment.CurrentManagedThreadId ||
            (mutate && !ordersAllowed))
        {
            throw ExecutionProtocol.Error(
                "Callback",
                "Execution contexts are available only on the current synchronous callback thread; OnFinish and OnStop cannot place orders.");
        }

        // Uses the token stored by CallbackCore, so a cancelled callback makes every later context
        // access throw.
        callbackToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Builds the research-style portfolio from the observed account. It throws instead of
    /// substituting zero when cash is unknown or any cumulative PnL or commission field is null.
    /// </summary>
    private PortfolioSnapshot Portfolio()
    {
        Access();
        var account = observed!.Account;

        if (!account.CashIsKnown ||
            account.RealizedPnl is null ||
            account.Commission is null ||
            account.UnrealizedPnl is null)
        {
            throw ExecutionProtocol.Error(
                "AccountingUnavailable",
                "This strategy requested context.Portfolio, but the broker does not supply its complete cumulative research accounting fields. Use context.TradingPositions for position quantities or context.LiveAccount for broker accounting; unavailable broker values remain null. Update and validate the source, then select that version before restarting.");
        }

        var positions = observed.Positions
            .Select(Research)
            .ToArray();

        // Only one cash balance is reported: the account currency at rate 1m, with cash repeated
        // as the converted amount.
        return new PortfolioSnapshot(
            account.Currency,
            account.Cash,
            account.RealizedPnl.Value,
            account.Commission.Value,
            account.UnrealizedPnl.Value,
            account.Equity,
            Array.AsReadOnly(positions))
        {
            CashBalances = Array.AsReadOnly(
            [
                new CurrencyBalanceSnapshot(
                    account.Currency,
                    account.Cash,
                    1m,
                    null,
                    account.Cash)
            ])
        };
    }

    /// <summary>
    /// Lists open broker orders that map, through the first submit intent, to an intent owned by
    /// the current strategy instance. Orders placed manually or by other instances are skipped.
    /// </summary>
    private IReadOnlyList<PendingOrder> Pending()
    {
        Access();
        var orders = new List<PendingOrder>();

        foreach (var order in observed!.Orders)
        {
            var intent = IntentIndex.FirstSubmitByBrokerId
                .GetValueOrDefault(order.BrokerOrderId);

            if (intent is null || !OwnedByCurrentInstance(intent))
            {
                continue;
            }

            // Every entry receives the current ordinal. A null filled quantity becomes 0m, and
            // HasFilledQuantity keeps "unknown" apart from "zero filled".
            orders.Add(new PendingOrder(
                intent.LocalOrderId,
                order.Symbol,
                order.Side,
                order.Quantity,
                order.Type,
                ordinal,
                order.FilledQuantity ?? 0m,
                order.LimitPrice,
                order.StopPrice,
                order.TimeInForce,
                order.ExpiresAt)
            {
                HasFilledQuantity = order.FilledQuantity is not null,
                Label = intent.Label,
                Comment = intent.Comment
            });
        }

        return Array.AsReadOnly(orders.ToArray());
    }

    /// <summary>
    /// Cancels each reviewed order one at a time. Each cancel must be acknowledged, its request
    /// confirmed, and the order seen finally cancelled or expired before the next one. Any change
    /// in position or orders throws, and no close is sent.
    /// </summary>
    private async Task CancelReviewedPositionOrders(
        PositionAdjustmentPlan plan,
        BrokerOrder[] reviewed,
        CancellationToken token)
    {
        PositionCloseOrders.ValidateReview(plan, observed!, reviewed);

        foreach (var order in reviewed)
        {
            // Re-read on every pass because Refresh replaces observed. A missing position yields
            // null, which never equals a numeric plan quantity.
            var quantity = observed!.Positions
                .SingleOrDefault(position => position.Symbol == plan.Symbol)?
                .Quantity;

            if (quantity != plan.CurrentQuantity)
            {
                throw ExecutionProtocol.Error(
                    "PositionChanged",
                    "The position changed during cancellation. Review the remaining position; no close was sent.");
            }

            // SingleOrDefault throws if the broker id appears more than once. A vanished order
            // yields null and fails the comparison, as does any difference from the reviewed
            // order.
            if (observed.Orders.SingleOrDefault(o => o.BrokerOrderId == order.BrokerOrderId) != order)
            {
                throw ExecutionProtocol.Error(
                    "PositionChanged",
                    "A reviewed order changed during cancellation. Review Orders; no close was sent.");
            }

            // A fresh id with no dashes is used for every manual cancel, so a retry after an error
            // never reuses an earlier request id.
            var cancel = Prepare(new ExecutionCommand(
                Guid.NewGuid().ToString("N"),
                ExecutionCommandKind.Cancel,
                FromBroker(order),
                order.BrokerOrderId)
            {
                IsManual = true
            });

            var answer = await Send(cancel, token).ConfigureAwait(false);

            // Unknown gets its own message because the request may still reach the broker; it is
            // left to the journal and not resent.
            if (answer.Status == ExecutionIntentStatus.Unknown)
            {
                throw ExecutionProtocol.Error(
                    "Unknown",
                    $"Cancellation request {answer.LocalOrderId} awaits broker confirmation. No closing order was sent. Follow it in Journal; it will not be resent.");
            }

            if (answer.Status != ExecutionIntentStatus.Acknowledged)
            {
                throw ExecutionProtocol.Error(
                    "PositionOrdersPending",
                    $"Cancellation request {answer.LocalOrderId} was not acknowledged. No closing order was sent. Review Orders and Journal.");
            }

            await ConfirmPositionRequests(plan.Symbol, token).ConfigureAwait(false);

            await Refresh(token).ConfigureAwait(false);

            // Passes only if the order has left the open list and history holds a Cancelled or
            // Expired entry with identical symbol, side, quantity and filled quantity. A fill
            // during cancellation changes FilledQuantity, so this throws.
            if (observed!.Orders.Any(o =>
                    o.BrokerOrderId == order.BrokerOrderId) ||
                !observed.OrderHistory.Any(o =>
                    o.BrokerOrderId == order.BrokerOrderId &&
                    o.Symbol == order.Symbol &&
                    o.Side == order.Side &&
                    o.Quantity == order.Quantity &&
                    o.FilledQuantity == order.FilledQuantity &&
                    o.Status is "Cancelled" or "Expired"))
            {
                throw ExecutionProtocol.Error(
                    "PositionOrdersPending",
                    "The broker has not confirmed the reviewed order's final cancellation. No close was sent; reconcile and review again.");
            }
        }

        // After every cancel, the position must still match the plan and no close-blocking
        // candidate order may remain.
        var current = observed!.Positions
            .SingleOrDefault(position => position.Symbol == plan.Symbol)?.Quantity;

        if (current != plan.CurrentQuantity ||
            PositionCloseOrders.Candidates(plan, observed).Length != 0)
        {
            throw ExecutionProtocol.Error(
                "PositionChanged",
                "The position or working orders changed during cancellation. Review the remaining position; no close was sent.");
        }

        // Any journal intent for this symbol still needing confirmation blocks the close, even
        // when it did not come from this review.
        if (journal.Data.Intents.Any(i =>
                i.Order.Symbol == plan.Symbol &&
                ExecutionRecoveryPolicy.NeedsConfirmation(i.Status)))
        {
            throw ExecutionProtocol.Error(
                "Unresolved",
                "A request still awaits broker confirmation. No closing order was sent.");
        }
    }

    /// <summary>
    /// Polls until every journal intent for the symbol is terminal. It allows at most 8 refreshes,
    /// 250 ms apart (7 delays), all within a 5-second limit, and throws at once if any intent's
    /// outcome is uncertain.
    /// </summary>
    private async Task ConfirmPositionRequests(string symbol, CancellationToken token)
    {
        // Fast path: nothing to confirm, so no broker read is made.
        if (journal.Data.Intents.All(i =>
                i.TerminalKind is not null || i.Order.Symbol != symbol))
        {
            return;
        }

        using var timeout = CancellationTokenSource
            .CreateLinkedTokenSource(token);
        // Manual close is a safety action, not a liveness watchdog: a slow broker
        // answer must not promise a later close or leave async Stop unfinished.
        timeout.CancelAfter(TimeSpan.FromSeconds(5));

        try
        {
            for (var read = 0; read < 8; read++)
            {
                // Checked before each refresh, so an uncertain request fails fast instead of using
                // up the retries.
                if (journal.Data.Intents.Any(i =>
                        i.Order.Symbol == symbol &&
                        ExecutionRecoveryPolicy.NeedsConfirmation(i.Status)))
                {
                    throw ExecutionProtocol.Error(
                        "Unresolved",
                        "A request for this instrument has an uncertain outcome. No closing order was sent; follow its broker confirmation in Journal.");
                }

                await Refresh(timeout.Token).ConfigureAwait(false);
                if (journal.Data.Intents.All(i =>
                        i.TerminalKind is not null ||
                        i.Order.Symbol != symbol))
                {
                    return;
                }

                // No delay after the eighth read, because the loop ends there.
                if (read < 7)
                {
                    await Task.Delay(250, timeout.Token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
        }

        // Reached when all 8 reads still show a non-terminal intent, or when the 5-second limit
        // expired and the caller's token did not; caller cancellation propagates instead.
        throw ExecutionProtocol.Error(
            "PositionOrdersPending",
            "Order confirmation is still pending. No closing order was sent and no request was resent. Wait for Journal to reconcile, then review the remaining position again.");
    }
    /// <summary>
    /// Holds the gate only while choosing the source and while validating; the possibly slow read
    /// runs without the gate. A connection swap during the read is detected by reference and
    /// rejected.
    /// </summary>
    public async Task<BrokerPositionHistory> ReadPositionHistoryAsync(CancellationToken cancellationToken = default)
    {
        ExecutionConnection selected;
        IExecutionPositionHistoryBroker? historyBroker = null;
        BrokerSnapshot? fillSnapshot = null;

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            RequireConnection();

            // Lightspeed's reported executions are the authoritative local
            // complete-close source. Avoid a second broker read that can lag or
            // time out while the already-owned execution page remains usable.
            if (connection!.Provider == BrokerProvider.Lightspeed &&
                Snapshot.PositionDisplaySnapshot is { } displaySnapshot)
            {
                // For this provider, history is rebuilt from the snapshot already held, without
                // calling the broker.
                fillSnapshot = displaySnapshot;
            }
            else if (broker is IExecutionPositionHistoryBroker source)
            {
                historyBroker = source;
            }
            else
            {
                throw ExecutionProtocol.Error(
                    "HistoryUnavailable",
                    "This connection does not provide position history. Reported executions remain available.");
            }

            // Kept so the second gated section can tell whether the connection object was replaced
            // while the gate was released.
            selected = connection!;
        }
        finally
        {
            gate.Release();
        }

        // The fill-based build runs on the thread pool; a token already cancelled before it starts
        // cancels the task.
        var value = fillSnapshot is not null
            ? await Task.Run(
                    () => ExecutionFillHistory.Build(
                        fillSnapshot,
                        selected.Instruments,
                        clock.GetUtcNow()),
                    cancellationToken)
                .ConfigureAwait(false)
            : await historyBroker!.ReadPositionHistoryAsync(cancellationToken)
                .ConfigureAwait(false);

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            RequireConnection();
            if (!ReferenceEquals(connection, selected))
            {
                throw ExecutionProtocol.Error(
                    "HistoryUnavailable",
                    "The account connection changed while history was being read. Refresh history for the current account.");
            }

            // Rejects history for a different account, a capture time not in UTC or later than
            // now, or lists longer than MaximumLifecycleIdentities.
            if (value.AccountKey != connection!.AccountKey ||
                value.CapturedUtc.Offset != TimeSpan.Zero ||
                value.CapturedUtc > clock.GetUtcNow() ||
                value.ClosedPositions.Length > MaximumLifecycleIdentities ||
                value.OpenPositions.Length > MaximumLifecycleIdentities)
            {
                throw ExecutionProtocol.Error(
                    "HistoryUnavailable",
                    "Position history is inconsistent or belongs to another account.");
            }

            // The spreads build new arrays, so the caller does not share array instances with the
            // broker result.
            return value with
            {
                ClosedPositions = [.. value.ClosedPositions],
                OpenPositions = [.. value.OpenPositions]
            };
        }
        finally
        {
            gate.Release();
        }
    }
    /// <summary>
    /// Empty when there is no connection.
    /// </summary>
    private string[] AppliedQuoteSymbols() =>
        connection is null ? [] : ExecutionProtocol.AppliedQuoteSymbols(connection);

    /// <summary>
    /// Symbols of pending and queued intents whose status needs broker confirmation, de-duplicated
    /// and sorted ordinally for a stable order.
    /// </summary>
    private string[] UnresolvedQuoteSymbols() =>
        IntentIndex.Pending.Concat(queued)
            .Where(i => ExecutionRecoveryPolicy.NeedsConfirmation(i.Status))
            .Select(i => i.Order.Symbol)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Open exposure: symbols with a non-zero position, every open order, and unresolved intents;
    /// duplicates are kept here.
    /// </summary>
    private IEnumerable<string> ExposureQuoteSymbols()
    {
        return (observed?.Positions
                .Where(p => p.Quantity != 0)
                .Select(p => p.Symbol) ?? [])
            .Concat(observed?.Orders.Select(o => o.Symbol) ?? [])
            .Concat(UnresolvedQuoteSymbols());
    }

    private string[] RequiredMarketSymbols() =>
        connection ==
        null
            ? []
            : ExecutionProtocol.RequiredQuoteSymbols(
                connection,
                ExposureQuoteSymbols());

    /// <summary>
    /// Works out the symbols whose quotes must be ready. The applied set includes position-action
    /// symbols. Scoped readiness uses only running slots that are neither scheduled nor
    /// quote-waiting; otherwise applied symbols minus scheduled-waiting ones. Exposure symbols are
    /// added unless trading is direct.
    /// </summary>
    private string[] ReadinessMarketSymbols(
        IEnumerable<string>? additionalSymbols = null)
    {
        if (connection is null)
        {
            return [];
        }

        var applied = connection with
        {
            QuoteSymbols = AppliedQuoteSymbols()
                .Union(positionActionSymbols,
                    StringComparer.Ordinal)
                .ToArray()
        };
        var strategySymbols = scopedReadiness
            ? RunningSlots()
                .Where(slot =>
                    !slot.ScheduledWait && slot.QuoteWaitStatus is null)
                .SelectMany(slot => slot.Definition.Symbols)
            : AppliedQuoteSymbols()
                .Except(ScheduledWaitingSymbols(), StringComparer.Ordinal);

        return ExecutionReadinessScope.RequiredSymbols(
            applied,
            strategySymbols.Concat(additionalSymbols ?? []),
            directTrading
                ? []
                : ExposureQuoteSymbols());
    }

    /// <summary>
    /// Symbols of running slots whose wait is scheduled; these are excluded from observation and
    /// readiness.
    /// </summary>
    private HashSet<string> ScheduledWaitingSymbols() =>
        RunningSlots()
            .Where(slot => slot.ScheduledWait)
            .SelectMany(slot => slot.Definition.Symbols)
            .ToHashSet(StringComparer.Ordinal);

    private string[] ObservationMarketSymbols() =>
        ReadinessMarketSymbols().Except(ScheduledWaitingSymbols(), StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Scoped mode delivers only running slots' symbols; otherwise every applied quote symbol.
    /// </summary>
    private string[] MarketDeliverySymbols()
    {
        if (!scopedReadiness)
            return AppliedQuoteSymbols();
        return RunningSlots().SelectMany(slot => slot.Definition.Symbols).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// When the applied quote set differs in size from the instrument list, the adapter must
    /// support scoped reconciliation or the connection is rejected.
    /// </summary>
    private void RequireQuoteScopeCapability(ExecutionConnection value)
    {
        if (ExecutionProtocol.AppliedQuoteSymbols(value).Length !=
                value.Instruments.Length &&
            broker is not IExecutionScopedReconciliation)
        {
            throw ExecutionProtocol.Error(
                "QuoteScope",
                "This broker adapter cannot reconcile an independent quote selection.");
        }
    }

    /// <summary>
    /// Position-action symbols are allowed even when no strategy applied them.
    /// </summary>
    private void RequireAppliedQuoteSymbol(string symbol)
    {
        if (!AppliedQuoteSymbols().Contains(symbol, StringComparer.Ordinal) &&
            !positionActionSymbols.Contains(symbol, StringComparer.Ordinal))
        {
            throw ExecutionProtocol.Error(
                "QuoteScope",
                "Select and apply this instrument for a strategy before submitting or replacing an order.");
        }
    }

    public bool AutomaticallyWaitForFreshQuotes { get; init; }

    /// <summary>
    /// True only when automatic waiting is enabled, the error is a quote-unavailable one, the
    /// session is armed, and the current slot has a runtime and has started. currentSlot must be
    /// non-null here.
    /// </summary>
    private bool CanWaitForQuoteError(ExecutionException error) =>
        AutomaticallyWaitForFreshQuotes &&
        error.QuoteUnavailable &&
        state == ExecutionState.Armed &&
        currentSlot!.Runtime is not null &&
        currentSlot.Started;

    /// <summary>
    /// The first pause records the market cursor, the reconciliation sequence and a quote baseline,
    /// and clears forming bars. Later pauses only replace the status text.
    /// </summary>
    private void PauseForQuotes(
        StrategySlot slot,
        string reason)
    {
        if (slot.QuoteWaitStatus is null)
        {
            slot.QuoteWaitOrdinal = liveMarketCursor;
            slot.QuoteWaitReconcileAfter = accountReconciliationSequence;
            var data = CurrentMarketData();
            var missing = slot.Definition.Symbols
                .Where(symbol => !LiveMarketReadiness.IsReady(
                    data,
                    [symbol],
                    clock.GetUtcNow(),
                    MaximumMarketAgeMilliseconds,
                    directTrading,
                    connection))
                .ToArray();
            // Baseline per symbol: only the missing ones, or all symbols when none is missing.
            // Each value is the single quote for that symbol, or null when there are none or
            // several. Example: symbols A and B with only A stale gives {A: current A quote}.
            slot.QuoteWaitQuotes = (missing.Length == 0
                    ? slot.Definition.Symbols
                    : missing)
                .ToDictionary(
                    symbol => symbol,
                    symbol => data.Quotes.Count(q => q.Source.Symbol == symbol) == 1
                        ? data.Quotes.Single(q => q.Source.Symbol == symbol) : null,
                    StringComparer.Ordinal);
            slot.FormingBars.Clear();
        }

        slot.QuoteWaitStatus =
            $"Waiting for fresh quotes · {reason}" +
            " Callbacks resume automatically when market data and broker confirmation are ready. No old request is resent. Stop cancels this wait.";

        // Queued commands of this slot's current activation are rejected. While a sell-capacity
        // reconciliation is pending, queued cancels alone do not trigger this.
        if (queued.Any(i => i.StrategyInstanceId == slot.Id &&
                           i.StrategyActivationId == slot.ActivationId &&
                           (slot.SellCapacityReconcileAfter is null ||
                            i.Kind != ExecutionCommandKind.Cancel)))
        {
            var previous = currentSlot;
            try
            {
                // RejectUnsentQuoteCommands works on currentSlot, so the slot is swapped in
                // temporarily and restored in finally.
                currentSlot = slot;
                RejectUnsentQuoteCommands();
            }
            finally
            {
                currentSlot = previous;
            }
        }
    }

    /// <summary>
    /// Runs only while armed and streaming, and only on the expected session when a live source
    /// exists. Each non-scheduled running slot is paused if any symbol is not ready. A waiting slot
    /// resumes only after reconciliation, with no request awaiting confirmation, and once every
    /// baseline quote has changed.
    /// </summary>
    private void UpdateQuoteWaits()
    {
        if (state != ExecutionState.Armed)
        {
            return;
        }

        var data = CurrentMarketData();

        if (data.State != LiveMarketState.Streaming ||
            (liveMarketSource is not null && data.SessionId != liveMarketSession))
        {
            return;
        }

        foreach (var slot in RunningSlots().Where(s => !s.ScheduledWait))
        {
            var missing = slot.Definition.Symbols.Where(symbol =>
                !LiveMarketReadiness.IsReady(
                    data,
                    [symbol],
                    clock.GetUtcNow(),
                    MaximumMarketAgeMilliseconds,
                    directTrading,
                    connection)).ToArray();

            if (missing.Length != 0)
            {
                // Also refreshes the reason for a slot that is already waiting, without resetting
                // its baseline.
                PauseForQuotes(
                    slot,
                    $"{string.Join(", ", missing)}: missing, stale or non-executable quote/trading status.");
                continue;
            }

            if (slot.QuoteWaitStatus is null)
            {
                continue;
            }
            // Needs healthy observations and a reconciliation newer than the one at pause time.
            // Example: paused at sequence 4, it can resume only once the sequence reaches 5.
            if (slot.QuoteWaitReconcileAfter is { } cancelEpoch &&
                (!brokerObservationsHealthy ||
                 accountReconciliationSequence <= cancelEpoch))
            {
                continue;
            }
            if (slot.SellCapacityReconcileAfter is { } sellEpoch &&
                (!brokerObservationsHealthy ||
                 accountReconciliationSequence <= sellEpoch))
            {
                continue;
            }

            // Any request still awaiting confirmation keeps the slot paused, with a different
            // reason.
            if (IntentIndex.Pending.Any(i =>
                    ExecutionRecoveryPolicy.NeedsConfirmation(i.Status)))
            {
                PauseForQuotes(
                    slot,
                    "Fresh quotes received; waiting for exact broker confirmation of outstanding requests.");
                continue;
            }

            // Without a live source the ordinal check is skipped; otherwise new market data must
            // have arrived after the pause cursor.
            if (liveMarketSource is null || data.LastOrdinal > slot.QuoteWaitOrdinal)
            {
                // For each baseline symbol, exactly one current quote must exist; SingleOrDefault
                // throws if there are several. It must differ from the baseline in a timestamp,
                // price or size, while a null baseline accepts any present quote.
                if (slot.QuoteWaitQuotes.All(pair =>
                    {
                        var then = pair.Value;
                        var now = data.Quotes.SingleOrDefault(
                            q => q.Source.Symbol == pair.Key);
                        return now is not null &&
                               (then is null ||
                                (now.ReceivedUtc > then.ReceivedUtc ||
                                 now.ObservedUtc >
                                 then.ObservedUtc ||
                                 now.Bid != then.Bid ||
                                 now.Ask != then.Ask ||
                                 now.BidSize != then.BidSize ||
                                 now.AskSize != then.AskSize));
                    }))
                {
                    AuthorizeSubmission();
                    // LiveStartOrdinal is never lowered. Example: LiveStartOrdinal 10,
                    // QuoteWaitOrdinal 40, LastOrdinal 55 gives max(10, max(40, 54)) = 54.
                    slot.LiveStartOrdinal =
                        Math.Max(
                        slot.LiveStartOrdinal,
                        Math.Max(slot.QuoteWaitOrdinal, data.LastOrdinal - 1));
                    // All wait fields are cleared together, so the next PauseForQuotes captures a
                    // new baseline.
                    slot.QuoteWaitStatus = null;
                    slot.QuoteWaitReconcileAfter = null;
                    slot.SellCapacityReconcileAfter = null;
                    slot.QuoteWaitQuotes.Clear();
                }
            }
        }
    }
}
