/*
 * Starts one strategy instance on the armed account session, and applies instrument catalogue
 * changes while connected. StartStrategyAsync first checks pending feed recovery or update work,
 * account readiness and authorization. It then validates the instance's identity, symbol scope,
 * feed settings and instrument exclusivity, reuses or creates its slot, resets the slot's wait and
 * schedule state, and runs the strategy's OnStart through Callback.
 * ApplyInstrumentConfigurationAsync validates a candidate connection against symbols with
 * positions or orders: while strategies run it may only add instruments and quote selections;
 * otherwise it reconfigures the broker, drops observed account state and readiness flags, and
 * returns the session to Connected.
 */
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Security.Cryptography;
using WelviTor.Engine;
using WelviTor.Strategies;

namespace WelviTor.Execution;

public sealed partial class ExecutionSession : IAsyncDisposable
{
    /// <summary>
    /// Checks that fail before the slot is touched throw without changing slot state. Once the slot
    /// is marked Running, any startup exception marks it Faulted, records a diagnostic and an error
    /// code, and rethrows.
    /// </summary>
    public async Task StartStrategyAsync(ExecutionStrategyInstanceDefinition selected, CancellationToken cancellationToken = default)
    {
        // Filled inside the OnStart callback; an empty array means the slot does not enter warmup.
        IndicatorHistoryRequest[] requests = [];
        StrategySlot? warmingSlot = null;
        string? activation = null;
        cancellationToken.ThrowIfCancellationRequested();
        // A recovery record means this start is the restart step of feed recovery, so the record
        // is flagged as starting and given a visible status.
        var recovery = feedRecoveries.GetValueOrDefault(selected.Id);
        if (recovery != null)
        {
            DemandFeedRecovery(recovery);
            recovery.Starting = true;
            recovery.Status = "Recovering feed · restarting strategy";
        }
        else if (feedRecoveries.ContainsKey(selected.Id))
        {
            throw ExecutionProtocol.Error("FeedGap", "This strategy is recovering its feed. Stop it to cancel automatic recovery before starting manually.");
        }
        var update = strategyUpdates.GetValueOrDefault(selected.Id);
        // Same pattern as feed recovery: a non-null update is checked, while a key mapped to null
        // blocks the start.
        if (update != null) DemandStrategyUpdate(selected.Id, update); else if (strategyUpdates.ContainsKey(selected.Id)) throw ExecutionProtocol.Error("StrategyUpdate", "This instance is updating. Stop or wait for the update before starting it.");
        RequireArmed();
        // A readiness or authorization failure faults the session before rethrowing, because it
        // means the account changed under an armed session.
        try { Fresh(); AuthorizeSubmission(); }
        catch { Fault("Account readiness or trading authorization changed. Reconcile before restarting strategies.", "Execution", "Execution"); throw; }
        if (!trustedCode) throw ExecutionProtocol.Error("State", "Acknowledge trusted code and arm the account before starting a strategy.");
        ArgumentNullException.ThrowIfNull(selected);
        // The checks and the slot below use the result of Snapshot, not selected.
        var copy = ExecutionProtocol.Snapshot(selected);
        ExecutionProtocol.Text(copy.Id, 64);
        ExecutionProtocol.Text(copy.Name, 128);
        // For example "trend_1-a" passes, while "trend 1" or a non-ASCII letter fails.
        if (copy.Id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
            throw ExecutionProtocol.Error("StrategyInstance", "Use an ASCII alphanumeric instance identity with optional dash or underscore.");
        // Symbols must be 1 to 32 ordinally distinct entries, each matching a configured
        // instrument symbol exactly; ["AAA","AAA"] fails the distinct-count check.
        if (copy.Source == null || copy.Symbols == null || copy.Symbols.Length is < 1 or > 32 || copy.Symbols.Distinct(StringComparer.Ordinal).Count() != copy.Symbols.Length
            || copy.Symbols.Any(symbol => !connection.Instruments.Any(i => i.Symbol == symbol)))
            throw ExecutionProtocol.Error("StrategyScope", "Assign one or more distinct verified account instruments to this strategy instance.");
        if (copy.Symbols.Any(symbol => !AppliedQuoteSymbols().Contains(symbol, StringComparer.Ordinal)))
            throw ExecutionProtocol.Error("QuoteScope", "Apply every instrument assigned to this strategy before starting it.");
        // The interval is validated for every mode and must lie between 1 and 86400 seconds.
        if (copy.Feed == null || !Enum.IsDefined(copy.Feed.Mode) || copy.Feed.BarIntervalSeconds is < 1 or > 86400)
            throw ExecutionProtocol.Error("Feed", "Select Quotes, Trades, or midpoint bars with a valid interval.");
        if (copy.Feed.Mode == ExecutionMarketMode.Trades && liveMarketSource == null)
            throw ExecutionProtocol.Error("FeedMode", "The connected broker does not supply trade events. Select a trade-capable live source.");
        // A stopped or faulted slot with the same Id is reused rather than replaced.
        StrategySlot? existing = strategySlots.TryGetValue(copy.Id, out var slot) ? slot : null;
        if (existing?.Runtime != null) throw ExecutionProtocol.Error("StrategyInstance", "This strategy instance is already running.");
        // Overlap is checked ordinally against every running slot, so two instances sharing even
        // one symbol cannot run together.
        if (RunningSlots().Any(s => s.Definition.Symbols.Intersect(copy.Symbols, StringComparer.Ordinal).Any()))
            throw ExecutionProtocol.Error("StrategyScope", "Running strategies must use separate instruments. This broker reports net account positions, so shared-symbol strategy ownership cannot be isolated.");
        // The cap counts stored slots, including stopped ones; restarting an existing slot is
        // still allowed at 32.
        if (existing == null && strategySlots.Count >= 32) throw ExecutionProtocol.Error("StrategyInstance", "This account session supports at most 32 strategy instances.");
        foreach (string symbol in copy.Symbols) DemandResolvedInstrument(symbol);
        if (InstanceHasUnresolvedOrders(copy.Id)) throw ExecutionProtocol.Error("StrategyOrdersPending", "This strategy still has working or unresolved orders from an earlier activation. Use Stop this strategy to cancel its pending orders, then reconcile before restarting.");
        Fresh(copy.Symbols);
        // Without a live source, the delivered map is seeded with the latest observed quote time
        // per symbol and only moves forward. Single requires exactly one observed quote per
        // symbol, else it throws.
        if (scopedReadiness && liveMarketSource == null)
        {
            foreach (var symbol in copy.Symbols)
            {
                var observedTimestamp = observed!.Quotes.Single(q => q.Symbol == symbol).ObservedUtc;
                if (!delivered.TryGetValue(symbol, out var previous) || observedTimestamp > previous) delivered[symbol] = observedTimestamp;
            }
        }
        // The shared live cursor resets to the source's last ordinal only when no strategy is
        // running, so running strategies keep their position.
        if (!HasRunningStrategies && liveMarketSource != null)
        {
            liveMarketCursor = liveMarketSource.Snapshot.LastOrdinal;
            liveMarketWatermark = null;
            currentLiveRecord = null;
        }
        // Per-activation wait, schedule and error fields are cleared, and the slot gets a fresh
        // ActivationId of 32 hex digits (format "N").
        existing ??= new StrategySlot(copy.Id);
        currentSlot = existing;
        existing.QuoteWaitStatus = null;
        existing.QuoteWaitReconcileAfter = null;
        existing.SellCapacityReconcileAfter = null;
        existing.QuoteWaitOrdinal = 0;
        existing.QuoteWaitQuotes.Clear();
        existing.ScheduledWait = false;
        existing.ScheduleStatus = null;
        existing.ResumeAfter = null;
        existing.ResumeOrdinal = 0;
        existing.ActivationId = Guid.NewGuid().ToString("N");
        // Without a live source the start ordinal is 0.
        existing.LiveStartOrdinal = liveMarketSource?.Snapshot.LastOrdinal ?? 0;
        existing.LiveMarketWatermark = null;
        existing.ErrorCode = null;
        existing.Definition = copy;
        existing.State = ExecutionStrategyInstanceState.Running;
        existing.Error = null;
        existing.FailureDiagnostic = null;
        // The slot is stored as Running before the strategy code runs.
        strategySlots[copy.Id] = existing;
        try
        {
            using var console = CaptureStrategyConsole();
            // A runtime prepared by a pending update is used once and cleared from the update;
            // otherwise one is constructed from the instance source.
            runtime = update?.PreparedRuntime ?? new ExecutionStrategyRuntime(copy.Source);
            if (update != null) update.PreparedRuntime = null;
            currentEvent = null;
            formingBars.Clear();
            currentSlot.MarketHistory = new MarketHistoryRecorder();
            StartLifecycle();
            strategyStarted = false;
            stopCleanupFailed = false;
            // strategyStarted becomes true only after OnStart returns, so a throw inside OnStart
            // leaves it false and skips the history request collection.
            await Callback(() =>
            {
                (runtime.Strategy as IStrategyContextAware)?.BeginRun();
                ((IReplayStrategy)runtime.Strategy).OnStart(ReplayContext.CreateExternal(new Backend(this)));
                strategyStarted = true;
                requests = (runtime.Strategy as IBarHistoryStrategy)?.HistoryRequests.ToArray() ?? [];
            }, cancellationToken, nameof(IReplayStrategy.OnStart)).ConfigureAwait(false);
            // A slot left without a Runtime after the callback ends the start here, with no warmup
            // fields set.
            if (existing.Runtime == null) return;
            existing.Warming = requests.Length != 0;
            existing.WarmupStatus = existing.Warming ? "Loading indicator history…" : null;
            warmingSlot = existing;
            activation = existing.ActivationId;
        }
        catch (Exception exception)
        {
            // Only a StrategyError supplies the diagnostic, and an existing diagnostic is kept.
            if (exception is ExecutionException { Code: "StrategyError" } && existing.FailureDiagnostic == null)
            {
                existing.FailureDiagnostic = exception.Message;
            }
            existing.State = ExecutionStrategyInstanceState.Faulted;
            // Error is set first so Fault can see it; afterwards it is replaced by the session
            // diagnostic, together with the mapped fault code.
            existing.Error = existing.FailureDiagnostic ?? "Strategy startup failed. Reconcile the shared account before restarting.";
            Fault(exception, "Strategy startup");
            existing.Error = diagnostic; existing.ErrorCode = FaultCode(exception); throw;
        }
    }

    /// <summary>
    /// Every validation runs before any broker call, so a rejected change leaves the connection
    /// untouched.
    /// </summary>
    private async Task ApplyInstrumentConfigurationAsync(ExecutionInstrument[] instruments, string[]? quoteSymbols, CancellationToken cancellationToken)
    {
        RequireConnection();
        if (!CanConfigureInstrumentsCore)
            throw ExecutionProtocol.Error("State", "Stop all strategies and disarm before applying instrument changes.");
        if (broker is not IExecutionInstrumentConfiguration configuration)
            throw ExecutionProtocol.Error("Instruments", "This adapter cannot update instruments while connected. Disconnect, edit instruments, then reconnect.");
        // The candidate connection comes from a with-expression and has its catalogue restored
        // before it is validated.
        ExecutionConnection next = connection with { Instruments = ExecutionProtocol.Snapshot(instruments), QuoteSymbols = quoteSymbols?.ToArray() };
        next = LightspeedStockPriceRules.RestoreCatalogue(next);
        ExecutionProtocol.Connection(next);
        RequireQuoteScopeCapability(next);
        if (quoteSymbols != null && broker is not IExecutionInstrumentSelectionConfiguration && ExecutionProtocol.AppliedQuoteSymbols(next).Length != next.Instruments.Length)
            throw ExecutionProtocol.Error("QuoteScope", "This broker adapter cannot apply an independent quote selection.");
        DemandRetainedInstrumentMappings(next);
        // exposed holds symbols with a nonzero position or any order; with no observed state it is
        // empty, so no mapping is protected by this check.
        HashSet<string> exposed = observed?.Positions.Where(p => p.Quantity != 0m).Select(p => p.Symbol)
            .Concat(observed.Orders.Select(o => o.Symbol)).ToHashSet(StringComparer.Ordinal) ?? [];
        // Only the exposed subset of current instruments must be preserved in next, so unexposed
        // instruments can still be removed or remapped.
        if (!ExecutionConnectionIdentity.PreservesMappings(connection with { Instruments = connection.Instruments.Where(i => exposed.Contains(i.Symbol)).ToArray(), QuoteSymbols = null }, next))
            throw ExecutionProtocol.Error("Instruments", "An instrument with a broker position or open order cannot be removed or changed.");
        if (HasRunningStrategies)
        {
            // The new quote selection must include the applied one: applied [A,B] with next
            // [A,B,C] passes, while next [A,C] fails.
            if (!CanAppendRunningInstruments || !ExecutionConnectionIdentity.PreservesMappings(connection, next)
                || AppliedQuoteSymbols().Except(ExecutionProtocol.AppliedQuoteSymbols(next), StringComparer.Ordinal).Any())
                throw ExecutionProtocol.Error("Instruments", "While strategies run, only additional Lightspeed contracts and quote selections may be applied. Existing mappings and selections must remain unchanged.");
            // The broker is configured first; connection and journal change only after that call
            // succeeds.
            await ((IExecutionInstrumentSelectionConfiguration)broker).ConfigureInstrumentsAsync(next.Instruments, ExecutionProtocol.AppliedQuoteSymbols(next), cancellationToken).ConfigureAwait(false);
            connection = next;
            // If the save fails, the in-memory connection already holds next when the fault is
            // raised.
            try { journal.Save(journal.Data with { Connection = next }); }
            catch { Fault("The extended instrument catalogue could not be saved. Reconcile before restarting.", "Execution", "Execution"); throw; }
            diagnostic = "Additional instruments applied. Running strategies continue; new strategies require their own current market data.";
            return;
        }
        // An armed session is disarmed before the broker call, so a failing broker call still
        // leaves trading off.
        if (directTrading)
        {
            directTrading = false;
            trustedCode = false;
            scopedReadiness = false;
            state = ExecutionState.Reconciled;
        }
        recoverableBrokerQuoteFault = false;
        // An independent quote selection goes through the selection interface; otherwise the plain
        // configuration call receives the instruments alone.
        if (quoteSymbols != null && broker is IExecutionInstrumentSelectionConfiguration selection)
            await selection.ConfigureInstrumentsAsync(next.Instruments, ExecutionProtocol.AppliedQuoteSymbols(next), cancellationToken).ConfigureAwait(false);
        else
            await configuration.ConfigureInstrumentsAsync(next.Instruments, cancellationToken).ConfigureAwait(false);
        // After reconfiguration, observed account, risk, readiness and delivered-quote state are
        // dropped, so trading needs a fresh reconcile.
        connection = next;
        observed = null;
        risk = null;
        directTrading = false;
        trustedCode = false;
        scopedReadiness = false;
        delivered.Clear();
        deliveredWatermark = null;
        try { journal.Save(journal.Data with { Connection = next }); }
        catch { Fault("Instrument configuration changed but its journal could not be saved. Disconnect and restore journal access before reconnecting.", "Execution", "Execution"); throw; }
        // Slots keep their definitions but lose their partial bars and current event.
        foreach (var slot in strategySlots.Values)
        {
            slot.FormingBars.Clear();
            slot.CurrentEvent = null;
        }
        currentLiveRecord = null;
        liveMarketWatermark = null;
        // The session returns to Connected, not Reconciled, whatever state it had before.
        state = ExecutionState.Connected;
        diagnostic = "Instrument mappings changed. Reconcile account before trading.";
    }
}
