/*
 * Replaces a running strategy's code, cancels broker orders, builds broker reconciliation
 * snapshots and extends the connection's instruments from account discovery. A code update first
 * checks that the slot still holds the activation that was validated. It then builds the new
 * runtime, registers it in strategyUpdates, stops the instance and cancels its orders, and finally
 * checks the journal for unknown outcomes or failed cleanup. Snapshots use the most specific
 * reconciliation interface the broker implements. Discovery replaces the shared connection and
 * marks broker observations unhealthy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelviTor.Execution;

public sealed partial class ExecutionSession : IAsyncDisposable
{
    /// <summary>
    /// Mismatches throw instead of returning, so the caller must validate again; an unchanged
    /// source key returns without stopping anything.
    /// </summary>
    private async Task UpdateStrategyCodeAsync(string id, ExecutionStrategyInstanceDefinition copy, StrategyUpdate update, string expectedSourceKey, string expectedActivationId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        RequireArmed();
        // The slot must still hold a runtime with the same source key and activation id that
        // validation saw, and no update may already be registered for this instance.
        if (!strategySlots.TryGetValue(copy.Id, out StrategySlot? slot) || slot.Runtime == null || slot.Definition?.Source.Key != expectedSourceKey || slot.ActivationId != expectedActivationId || strategyUpdates.ContainsKey(copy.Id))
                throw ExecutionProtocol.Error("StrategyUpdate", "The running activation changed during validation. Validate again to update it.");

        // Symbols are compared after ordinal sorting, so ["B","A"] matches ["A","B"]; a changed
        // name, strategy type, instrument set or feed is rejected.
        if (copy.Name != slot.Definition.Name || copy.Source.StrategyType != slot.Definition.Source.StrategyType || !copy.Symbols.Order(StringComparer.Ordinal).SequenceEqual(slot.Definition.Symbols.Order(StringComparer.Ordinal)) || copy.Feed != slot.Definition.Feed)
            throw ExecutionProtocol.Error("StrategyUpdate", "An automatic code update must preserve the instance, strategy type, instruments and event feed.");

        if (copy.Source.Key == expectedSourceKey) return;

        // The runtime is built before the update is registered or the instance stopped, so a
        // construction failure leaves the running strategy untouched; console output during
        // construction is captured.
        using (CaptureStrategyConsole())
            update.PreparedRuntime = new ExecutionStrategyRuntime(copy.Source);
        // Once registered, a concurrent update for the same instance fails the earlier slot check.
        strategyUpdates.Add(copy.Id, update);
        await StopInstanceAndCancelOrders(copy.Id, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        DemandStrategyUpdate(copy.Id, update);
        // An Unknown status on one of this strategy's non-manual intents means the broker may have
        // acted, so the update stops here and nothing is resent.
        if (journal.Data.Intents.Any(i => !i.IsManual && i.StrategyInstanceId == copy.Id && i.Status == ExecutionIntentStatus.Unknown))
            throw ExecutionProtocol.Error("StrategyUpdate", "Update stopped: a broker outcome is unknown. No request is resent and the strategy remains stopped.");

        // A clean pause would permit restart. Keep update mode until this instance is observed clean.
        if (strategySlots[copy.Id].StopCleanupFailed || (stoppingStrategies.TryGetValue(copy.Id, out StrategyStopCleanup? stop) && stop.Paused))
            throw ExecutionProtocol.Error("StrategyUpdate", "Update stopped: order cleanup needs attention. Review this instance's Journal before restarting.");
        bool ready = !InstanceHasUnresolvedOrders(copy.Id);
    }

    public async Task<ExecutionIntent> CancelAsync(string idempotencyKey, string brokerOrderId, BrokerOrder? reviewed, CancellationToken cancellationToken, string? connectionIdentity = null)
    {
        if (connectionIdentity != null) RequireReviewedConnection(connectionIdentity);
        // Replaying a key for the same cancel and order returns the recorded intent without
        // sending again; SingleOrDefault throws if several intents share the key.
        ExecutionIntent? existing = journal.Data.Intents.SingleOrDefault(i => i.IdempotencyKey == idempotencyKey);
        if (existing != null) { if (existing.Kind != ExecutionCommandKind.Cancel || existing.BrokerOrderId != brokerOrderId) throw ExecutionProtocol.Error("Idempotency", "The idempotency key was used for another command."); return existing; }
        BrokerOrder current = KnownOrder(brokerOrderId);
        // Only symbol, side and type are compared; any difference aborts with nothing sent.
        if (reviewed != null && (reviewed.Symbol != current.Symbol || reviewed.Side != current.Side || reviewed.Type != current.Type)) throw ExecutionProtocol.Error("PendingOrder", "The reviewed broker order identity changed; no cancellation was sent.");
        return await Send(Prepare(new ExecutionCommand(idempotencyKey, ExecutionCommandKind.Cancel, FromBroker(current), brokerOrderId)), cancellationToken).ConfigureAwait(false);
    }

    async Task<BrokerSnapshot> GetCompleteSnapshotAsync(CancellationToken token)
    {
        HashSet<long> ownedTerminalRequests = OwnedTerminalEvidenceRequests();
        IExecutionScopedReconciliation? scoped = broker as IExecutionScopedReconciliation;
        // Besides intents needing confirmation or owned terminal evidence, this includes intents
        // recorded since midnight UTC thirteen days before today that are operator-resolved or are
        // submit rejections diagnosed as rate-limit or duplicate. For a non-submit intent, the
        // original submit reference is the key of the submit intent with the same broker order id.
        if (broker is IExecutionHistoryScopedReconciliation historyScoped) return await historyScoped.ReconcileAsync(UnresolvedQuoteSymbols(), journal.Data.Intents.Where(i => ExecutionRecoveryPolicy.NeedsConfirmation(i.Status) || ownedTerminalRequests.Contains(i.LocalOrderId) || (i.RecordedUtc >= new DateTimeOffset(clock.GetUtcNow().UtcDateTime.Date, TimeSpan.Zero).AddDays(-13) && (i.Status == ExecutionIntentStatus.OperatorResolved || (i.Status == ExecutionIntentStatus.Rejected && i.Kind == ExecutionCommandKind.Submit && (ExecutionCommandDiagnostics.IsSaxoRateLimitRejection(i.CommandDiagnostic) || ExecutionCommandDiagnostics.IsSaxoDuplicateRejection(i.CommandDiagnostic)))))).Select(i=>new ExecutionReconciliationRequest(i.IdempotencyKey,i.BrokerOrderId,i.RecordedUtc,i.Kind,i.Order){ObserveOwnedTerminal=ownedTerminalRequests.Contains(i.LocalOrderId),OriginalSubmitReference=i.Kind==ExecutionCommandKind.Submit?i.IdempotencyKey:journal.Data.Intents.SingleOrDefault(s=>s.Kind==ExecutionCommandKind.Submit&&s.BrokerOrderId!=null&&s.BrokerOrderId==i.BrokerOrderId)?.IdempotencyKey}).ToArray(), token).ConfigureAwait(false);
        // When history-scoped reconciliation is unavailable, symbol-scoped is used if present,
        // otherwise full reconciliation.
        return scoped == null
            ? await broker.ReconcileAsync(token).ConfigureAwait(false)
            : await scoped.ReconcileAsync(UnresolvedQuoteSymbols(), token).ConfigureAwait(false);
    }

    async Task<bool> ConfigureAccountInstrumentsAsync(CancellationToken token)
    {
        // Without both interfaces, or when discovery returns nothing, the result is false and the
        // connection is unchanged.
        if (broker is not IExecutionAccountInstrumentDiscovery discovery || broker is not IExecutionInstrumentSelectionConfiguration configuration)
            return false;
        try
        {
            ExecutionInstrument[] discovered = await discovery.DiscoverAccountInstrumentsAsync(token).ConfigureAwait(false);
            if (discovered.Length == 0) return false;
            // Discovered instruments are appended after the existing ones, and the candidate is
            // validated and checked to keep every mapping before the broker is configured.
            ExecutionConnection candidate = connection with
            {
                Instruments = [.. connection.Instruments, .. ExecutionProtocol.Snapshot(discovered)],
                QuoteSymbols = ExecutionProtocol.AppliedQuoteSymbols(connection).ToArray()
            };
            ExecutionProtocol.Connection(candidate);
            if (!ExecutionConnectionIdentity.PreservesMappings(connection, candidate)) throw ExecutionProtocol.Error("InstrumentMapping", "Account discovery must preserve every existing catalogue mapping.");
            await configuration.ConfigureInstrumentsAsync(candidate.Instruments, candidate.QuoteSymbols, token).ConfigureAwait(false);
            // The connection is replaced and saved only after the broker accepts the
            // configuration.
            connection = candidate;
            brokerObservationsHealthy = false;
            journal.Save(journal.Data with { Connection = candidate });
            return true;
        }
        catch (ExecutionException ex) when (ex.RequiresInstrumentMapping)
        {
            // A mapping failure marks observations unhealthy and keeps the exception as the
            // pending quote failure before rethrowing.
            brokerObservationsHealthy = false;
            pendingBrokerQuoteFailure = ex;
            throw;
        }
    }
}
