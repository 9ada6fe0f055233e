/*
 * Advances the session through queued live market records and sends journaled execution intents to
 * the broker. PumpMarketEventsAsync reads records past liveMarketCursor and enforces contiguous
 * ordinals and non-decreasing receive times. It hands each valid trade or quote to the running
 * slots that watch its symbol, and pauses or throws on stale or invalidated data. SubmitAsync
 * reuses a matching unsent intent, records commands blocked by the trading window, runs readiness,
 * risk and authorization checks, and journals the intent before calling the broker. It then
 * persists the broker's outcome and stops or pauses only the owning strategy. Both paths share
 * deferMarketCommands, the cooperative batch fields, the cursor and the journal.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using WelviTor.Engine;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
namespace WelviTor.Execution;
public sealed partial class ExecutionSession : IAsyncDisposable
{
    /// <summary>
    /// Processes at most maximumRecords new records per call. In cooperative mode the count is
    /// capped further, and the loop also stops once an account refresh is needed or 250 ms have
    /// passed after at least one record was handled.
    /// </summary>
    private async Task PumpMarketEventsAsync(int maximumRecords, CancellationToken token)
    {
        // A true value means an enclosing call had already deferred commands. In that case this
        // call skips the batch-boundary bookkeeping and leaves the pulse-yield flag alone; the
        // finally block restores the value.
        bool outerDeferredCommands = deferMarketCommands;
        if (cooperativeMarketPolling) deferMarketCommands = true;
        try
        {
        // The snapshot is taken once per call. A session change or a non-streaming state throws
        // FeedState before any record is consumed.
        LiveMarketSnapshot market = liveMarketSource.Snapshot;
        if (market.SessionId != liveMarketSession || market.State != LiveMarketState.Streaming)
            throw ExecutionProtocol.Error("FeedState", "The selected live feed is no longer streaming. No alternate feed was selected.");
        int processedRecords = 0;
        // Start of the 250 ms fairness window checked inside the loop.
        long fairnessTimestamp = clock.GetTimestamp();
        if (cooperativeMarketPolling)
            maximumRecords = Math.Min(maximumRecords, MaximumCooperativeMarketRecords);
        // The result may include ordinals at or below the cursor; the loop skips those.
        LiveMarketRecord[] records = liveMarketSource.ReadAfter(liveMarketCursor);
        // The outermost cooperative call fixes a batch end when no boundary is recorded for this
        // session. Example: cursor 10 and records 11..15 give an end of 15, so record 16, if it
        // arrives later, waits for a later call. An empty read fixes the end at the cursor.
        if (cooperativeMarketPolling && !outerDeferredCommands &&
            (cooperativeMarketBatchEnd is not { } recordedBoundary || cooperativeMarketBatchSession != market.SessionId))
        {
            cooperativeMarketBatchEnd = records.Length == 0 ? liveMarketCursor : records[^1].Ordinal;
            cooperativeMarketBatchSession = market.SessionId;
        }
        foreach (LiveMarketRecord nextRecord in records)
        {
            if (nextRecord.Ordinal <= liveMarketCursor) continue;
            if (cooperativeMarketPolling && !outerDeferredCommands &&
                nextRecord.Ordinal > cooperativeMarketBatchEnd!.Value) break;
            // The limit is checked before a record is consumed, so a maximumRecords of zero
            // processes nothing.
            if (processedRecords >= maximumRecords ||
                (cooperativeMarketPolling &&
                 (CooperativeAccountRefreshNeeded ||
                  processedRecords > 0 &&
                  clock.GetElapsedTime(fairnessTimestamp).TotalMilliseconds >= 250)))
            {
                // Yield between event batches. Only the outermost cooperative
                // caller records that this pulse yielded.
                if (cooperativeMarketPolling && !outerDeferredCommands) cooperativePulseYielded = true;
                break;
            }
            // After old ordinals are skipped, the next one must be exactly cursor + 1. Example:
            // cursor 10 and next ordinal 12 throws FeedGap without moving the cursor.
            if (nextRecord.Ordinal != liveMarketCursor + 1)
                throw ExecutionProtocol.Error("FeedGap", "The live event stream has a gap.");
            UpdateQuoteWaits();
            FreshForObservation();
            // The cursor advances before delivery, so a throw during delivery still leaves this
            // record counted as consumed.
            liveMarketCursor = nextRecord.Ordinal;
            processedRecords++;
            currentLiveRecord = nextRecord;
            // Only IReplayStrategy slots that are not already waiting are paused; `continue` also
            // skips the FeedGap check below.
            if (AutomaticallyWaitForFreshQuotes && nextRecord.InvalidatedSymbol is { } missing)
            {
                // An invalidated instrument pauses the strategies that use it until
                // a new valid observation arrives; the record is not delivered.
                foreach (StrategySlot slot in RunningSlots().Where(slot =>
                    slot.Strategy is IReplayStrategy && slot.WaitingForQuotes is null
                    && slot.QuoteSymbols.Contains(missing, StringComparer.Ordinal)))
                    PauseForQuotes(slot, missing + ": quote or trading status unavailable.");
                continue;
            }
            // Throws only if no scheduled or running wait already covers the symbol. With
            // scopedReadiness, `&&` binds tighter than `||`: the symbol matters if it is an
            // exposure symbol outside direct trading, or if any running slot quotes it. Otherwise
            // it matters if it is a readiness market symbol.
            if (nextRecord.InvalidatedSymbol is { } invalidated &&
                !ScheduledWaitingSymbols().Contains(invalidated) &&
                !RunningSlots().Any(slot => slot.WaitingForQuotes is not null && slot.WaitingForQuotes.Contains(invalidated, StringComparer.Ordinal)) &&
                (scopedReadiness
                ? !directTrading &&
                  ExposureQuoteSymbols().Contains(invalidated, StringComparer.Ordinal) ||
                  RunningSlots().Any(slot => slot.QuoteSymbols.Contains(invalidated, StringComparer.Ordinal))
                : ReadinessMarketSymbols().Contains(invalidated, StringComparer.Ordinal)))
                throw ExecutionProtocol.Error("FeedGap", "A selected instrument lost its valid quote or trading status during the queued event history.");
            // Quote fields take precedence over trade fields. A record with neither has a null
            // symbol and therefore no affected slots.
            ulong? observed = nextRecord.Quote?.ReceiveNanoseconds ?? nextRecord.Trade?.ReceiveNanoseconds;
            string? incomingSymbol = nextRecord.Quote?.Source.Symbol ?? nextRecord.Trade?.Source.Symbol;
            StrategySlot[] affectedSlots = RunningSlots().Where(slot =>
                incomingSymbol is not null &&
                slot.QuoteSymbols.Contains(
                    incomingSymbol,
                    StringComparer.Ordinal)).ToArray();
            if (observed is ulong observedNanoseconds)
            {
                foreach (StrategySlot affectedSlot in affectedSlots)
                {
                    // Each slot's watermark may stay equal but never decrease. Example: watermark
                    // 1000 accepts 1000 but rejects 999 with FeedOrder.
                    if (affectedSlot.LiveMarketWatermark is { } slotWatermark &&
                        observedNanoseconds < slotWatermark)
                        throw ExecutionProtocol.Error("FeedOrder", $"The selected live source would move strategy '{affectedSlot.Definition.Name}' observation time backwards for '{incomingSymbol}'. Receive timestamp {observedNanoseconds} precedes {slotWatermark}.");
                    affectedSlot.LiveMarketWatermark = observedNanoseconds;
                }
                // The session-wide watermark is kept only while no strategy is running and the
                // symbol is one the session delivers.
                if (!HasRunningStrategies &&
                    MarketDeliverySymbols().Contains(incomingSymbol, StringComparer.Ordinal))
                {
                    if (liveMarketWatermark is { } watermark &&
                        observedNanoseconds < watermark)
                        throw ExecutionProtocol.Error("FeedOrder", "The selected live source would move strategy observation time backwards.");
                    liveMarketWatermark = observedNanoseconds;
                }
            }
            foreach (StrategySlot slot in affectedSlots)
            {
                // currentSlot is reassigned for every affected slot before delivery and stays on
                // the last one after the loop.
                currentSlot = slot;
                // In Trades mode, quote records are ignored; in the other modes, trade records are
                // ignored.
                if (marketFeed.Mode == ExecutionMarketMode.Trades)
                {
                    if (nextRecord.Trade is { } trade)
                    {
                        // A trade is delivered only when it comes from the same session, its
                        // trading status allows execution, its masked flag bits are clear and it
                        // is not future-dated. Its age must also be within
                        // MaximumMarketAgeMilliseconds, unless direct trading disallows unknown
                        // trading status. The checked ordinal increment throws on overflow.
                        if (trade.Source.SessionId == liveMarketSession &&
                            LiveMarketReadiness.TradingStatusAllowsExecution(
                                trade.IsTrading,
                                connection,
                                market) &&
                            (trade.Flags & 0b101100) == 0 && clock.GetUtcNow() >= trade.ObservedUtc &&
                            (directTrading && !LiveMarketReadiness.AllowsUnknownTradingStatus(
                                connection,
                                market) ||
                             (clock.GetUtcNow() - trade.ObservedUtc).TotalMilliseconds <=
                             MaximumMarketAgeMilliseconds))
                            await DeliverEvent(new WelviTor.Engine.Trade(trade.ObservedUtc, trade.Source.Symbol, checked(ordinal + 1), trade.Price, trade.Size), token).ConfigureAwait(false);
                        else if (AutomaticallyWaitForFreshQuotes)
                            PauseForQuotes(slot, "Queued trade is stale or unreliable; waiting for a new valid observation.");
                        else throw ExecutionProtocol.Error("Stale", "A queued live trade is stale or unreliable.");
                    }
                }
                else if (nextRecord.Quote is { } quote)
                {
                    // Readiness is judged on a copy of the snapshot whose Quotes hold only this
                    // record, so each quote is assessed on its own.
                    if (quote.Source.SessionId != liveMarketSession || !LiveMarketReadiness.IsReady(market with { Quotes = [quote] }, [quote.Source.Symbol], clock.GetUtcNow(), MaximumMarketAgeMilliseconds, directTrading, connection))
                    {
                        if (AutomaticallyWaitForFreshQuotes)
                            PauseForQuotes(slot, "Queued quote is stale or unreliable; waiting for a new valid observation.");
                        else throw ExecutionProtocol.Error("Stale", "A queued live quote is stale or unreliable.");
                        // Moves to the next affected slot; the other slots judge the same record
                        // independently.
                        continue;
                    }
                    // Provider nanoseconds become ticks by dividing by 100. Example: 1,500 ns
                    // gives 15 ticks, 1.5 µs after the Unix epoch. The checked cast throws if the
                    // quotient exceeds long.
                    if (marketFeed.Mode == ExecutionMarketMode.Quotes) await DeliverEvent(new WelviTor.Engine.Quote(quote.ObservedUtc, quote.Source.Symbol, checked(ordinal + 1), quote.Bid, quote.Ask, quote.BidSize, quote.AskSize) { ReceivedUtc = quote.ReceivedUtc, ProviderEventUtc = System.DateTimeOffset.UnixEpoch.AddTicks(checked((long)(quote.EventNanoseconds / 100))), ProviderReceivedUtc = System.DateTimeOffset.UnixEpoch.AddTicks(checked((long)(quote.ReceiveNanoseconds / 100))), ProviderSentUtc = System.DateTimeOffset.UnixEpoch.AddTicks(checked((long)(quote.SendNanoseconds / 100))) }, token).ConfigureAwait(false);
                    else await DeliverCurrent(new BrokerQuote(quote.Source.Symbol, quote.Bid, quote.Ask, quote.ObservedUtc, false, true), token).ConfigureAwait(false);
                }
            }
        }
        }
        finally
        {
            // Restored even when a throw interrupts the pump, so an enclosing caller's deferral
            // setting survives.
            deferMarketCommands = outerDeferredCommands;
        }
    }

    /// <summary>
    /// Returns the journaled intent, updated from the broker outcome, or throws. Once the intent is
    /// journaled, any failure is recorded as Unknown and faults the session.
    /// </summary>
    public async Task<ExecutionIntent> SubmitAsync(ExecutionIntent intent, CancellationToken token)
    {
        // The match requires every field to be equal and an Unknown status with NotSent or
        // RateLimit, and the match is returned without sending. SingleOrDefault throws if more
        // than one entry matches.
        if (journal.Data.Intents.SingleOrDefault(item =>
            item.IdempotencyKey == intent.IdempotencyKey &&
            item.Kind == intent.Kind &&
            item.StrategyInstanceId == intent.StrategyInstanceId &&
            item.Order == intent.Order &&
            item.BrokerOrderId == intent.BrokerOrderId &&
            item.PositionClose == intent.PositionClose &&
            item.SellCapacityAtDecision == intent.SellCapacityAtDecision &&
            item.Status == ExecutionIntentStatus.Unknown &&
            (item.ErrorCode == "NotSent" || item.ErrorCode == "RateLimit")) is { } reusable)
        {
            return reusable;
        }
        // Never persist or acknowledge a command once the caller has
        // cancelled it.
        token.ThrowIfCancellationRequested();
        // When the window is closed, RecordUnsentQuoteCommand records the command. Single then
        // requires exactly one journal entry with this key.
        if (!CommandTradingWindowOpen(intent))
        {
            RecordUnsentQuoteCommand(intent, "TradingWindow", "trading-window", false);
            // The command is recorded as unsent; return its journaled outcome.
            return journal.Data.Intents.Single(item => item.IdempotencyKey == intent.IdempotencyKey);
        }
        // A cancellation is deliberately allowed without market readiness and
        // risk checks. Ordinary orders must pass them first.
        if (intent.Kind != ExecutionCommandKind.Cancel)
        {
        try
        {
            // Only errors accepted by CanWaitForQuoteError are recorded as unsent before
            // rethrowing. Any other failure propagates without a journal entry.
            Fresh(intent.Order.Symbol);
            CheckRisk(new ExecutionCommand(intent.IdempotencyKey, intent.Kind, intent.Order, intent.BrokerOrderId), intent.StrategyInstanceId, false);
            // Submission rights are checked now, immediately before the
            // intent may become a real broker submission.
            AuthorizeSubmission();
        }
        catch (ExecutionException exception) when (CanWaitForQuoteError(exception))
        {
            RecordUnsentQuoteCommand(intent, "Stale", "market-readiness", true);
            throw;
        }
        }
        // The intent is journaled before the broker is called. From here on, any exception is
        // treated by the catch block as an unknown outcome.
        journal.Save(journal.Data with { Intents = [.. journal.Data.Intents, intent] });
        // Submission timestamps are collected only outside direct trading.
        if (!directTrading) submittedAt.Add(clock.GetTimestamp());
        try
        {
            ExecutionCommand command = new(intent.IdempotencyKey, intent.Kind, intent.Order, intent.BrokerOrderId) { IsManual = intent.IsManual, PositionClose = intent.PositionClose, SellCapacityAtDecision = intent.SellCapacityAtDecision };
            LightspeedQuotePreflightException? quotePreflightFailure = null;
            // RunContinuationsAsynchronously keeps completion inside the preflight callback from
            // running awaiting continuations inline.
            TaskCompletionSource preflightFinished = new(TaskCreationOptions.RunContinuationsAsynchronously);
            if (cooperativeMarketPolling) cooperativeDispatches++;
            // A broker with preflight support re-runs Fresh and CheckRisk inside its validated
            // path. preflightFinished completes in the finally block whether those checks pass or
            // throw.
            BrokerCommandResult result = broker is IExecutionCommandPreflight checkedBroker
                ? await AwaitCommandWithMarketDelivery(
                    checkedBroker.ExecuteValidatedAsync(
                        command,
                        () => {
                            // The captured failure is reset on each invocation, so only the latest
                            // preflight attempt decides the pause path below.
                            try { quotePreflightFailure = null; Fresh(command.Order!.Symbol); CheckRisk(command); }
                            catch (LightspeedQuotePreflightException exception) { quotePreflightFailure = exception; throw; }
                            finally { preflightFinished.TrySetResult(); }
                        },
                        intent.Token),
                    preflightFinished.Task).ConfigureAwait(false)
                : await broker.ExecuteAsync(command, intent.Token).ConfigureAwait(false);
            // This throw is caught below, so an acknowledgement without an order id is journaled
            // as Unknown with error Transport.
            if (result.Accepted && string.IsNullOrWhiteSpace(result.BrokerOrderId)) throw ExecutionProtocol.Error("Response", "Broker acknowledgement lacks an order identity.");
            // Unknown wins over Accepted, and Accepted gives Acknowledged; anything else is
            // Rejected. NotSent is kept only at the BeforeRequest stage, and RateLimit only when
            // the diagnostic confirms it; otherwise the code is BrokerRejected. Example: NotSent
            // at the Request stage becomes BrokerRejected.
            ExecutionIntent updated = intent with { BrokerOrderId = result.BrokerOrderId ?? intent.BrokerOrderId, Status = result.Unknown ? ExecutionIntentStatus.Unknown : result.Accepted ? ExecutionIntentStatus.Acknowledged : ExecutionIntentStatus.Rejected, ErrorCode = result.Unknown ? "Unknown" : result.Accepted ? null : result.ErrorCode == "NotSent" && result.CommandDiagnostic?.Stage == ExecutionCommandFailureStage.BeforeRequest ? "NotSent" : result.ErrorCode == "RateLimit" && ExecutionCommandDiagnostics.IsSaxoRateLimitRejection(result.CommandDiagnostic) ? "RateLimit" : "BrokerRejected", CommandDiagnostic = ExecutionCommandDiagnostics.Safe(result.CommandDiagnostic, connection.Provider), Timing = result.Timing };
            PersistIntent(updated);
            // A rejected request is not a working order. Only the strategy
            // that made this decision is stopped or paused.
            if (updated.Status == ExecutionIntentStatus.Rejected && !ExecutionCommandDiagnostics.IsConfirmedFinalNoOp(updated) &&
                updated.StrategyInstanceId is { } ownerId &&
                strategySlots.TryGetValue(ownerId, out StrategySlot? ownerSlot) &&
                ownerSlot.ActivationId == updated.StrategyActivationId)
            {
                // Set first; the quote-preflight path below clears it again.
                ownerSlot.Error = $"Local request {updated.LocalOrderId} was rejected. {ExecutionCommandDiagnostics.Describe(updated.CommandDiagnostic)} Review Journal and stop this strategy before correcting its parameters. A rejected request is not a working order.";
                // Only unsent non-cancel commands of a slot with a runtime reach the pause-or-stop
                // choice; other rejections leave just the error text.
                if (updated.ErrorCode == "NotSent" && updated.Kind != ExecutionCommandKind.Cancel && ownerSlot.Runtime is not null)
                {
                    // A quote preflight failure before the request pauses the strategy to wait for
                    // quotes instead of stopping it.
                    if (quotePreflightFailure is not null &&
                        updated.CommandDiagnostic?.Stage == ExecutionCommandFailureStage.BeforeRequest)
                    {
                        ownerSlot.Error = null;
                        PauseForQuotes(ownerSlot, quotePreflightFailure.Message);
                        RejectUnsentQuoteCommands();
                    }
                    else if (broker is LightspeedExecutionBroker && ExecutionCommandDiagnostics.IsSellCapacityReplan(updated))
                    {
                        // A sell-capacity rejection pauses the strategy for an
                        // automatic sell-capacity recovery.
                        try { PauseForSellCapacity(ownerSlot); }
                        catch
                        {
                            // If the pause cannot be recorded, the strategy is stopped and its
                            // sell-capacity and quote-wait fields are cleared.
                            StopLocallyRejectedStrategy(ownerSlot, updated);
                            ownerSlot.SellCapacityReconcileAfter = null;
                            ownerSlot.QuoteWaitStatus = null;
                            ownerSlot.Error += " Automatic sell-capacity recovery could not be recorded; review Journal storage before restarting.";
                        }
                    }
                    else StopLocallyRejectedStrategy(ownerSlot, updated);
                }
            }
            // The session is faulted but the updated intent is still returned to the caller.
            if (result.Unknown) Fault($"The broker command outcome is unknown. Reconcile; do not resend. {ExecutionCommandDiagnostics.Describe(updated.CommandDiagnostic)}");
            return updated;
        }
        catch (Exception exception)
        {
            // The intent is already journaled, so the command may have reached
            // the broker and its outcome is now unknown.
            ExecutionCommandDiagnostic diagnostic = ExecutionCommandDiagnostics.FromException(exception, connection.Provider, ExecutionCommandFailureStage.Request);
            // The original intent, not the broker-updated one, is persisted here, because the
            // failure may have happened before a result existed.
            PersistIntent(intent with { Status = ExecutionIntentStatus.Unknown, ErrorCode = "Transport", CommandDiagnostic = diagnostic });
            Fault($"The broker command outcome is unknown. Reconcile; do not resend. {diagnostic.Description}");
            // Rethrown as an ExecutionException with code Unknown that carries the diagnostic, so
            // callers can tell it apart from a rejection.
            throw new ExecutionException("Unknown", $"The command may have reached the broker. Its status is unknown. {diagnostic.Description} Review Journal for automatic broker confirmation; do not resend until its broker status is known.") { CommandDiagnostic = diagnostic };
        }
    }
}
