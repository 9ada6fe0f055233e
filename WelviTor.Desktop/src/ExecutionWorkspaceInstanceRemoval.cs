/*
 * Removes a strategy instance draft from the workspace, but first confirms that the session and
 * peer selections are the same as when the caller captured them and that the instance is not
 * running. When a live connection exists, the quote symbols are recomputed without this draft. If
 * that changes the applied quote scope, the account is reconfigured with the existing catalogue
 * before the instance is removed from the session. The local list, selection and saved setup are
 * then updated. Only after a quote scope change are the feed history, market source,
 * reconciliation and timer restarted.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace
{
    private async Task RemoveExecutionInstanceSetupAsync(StrategyInstanceDraft? draft, ExecutionSession? session, string originalSelections)
    {
        if (draft is null) return;
        // The session and selections were captured by the caller; if either differs now, removal
        // stops so the user does not delete a row reviewed under different state.
        if (!ReferenceEquals(session, _execution) || !_executionInstances.Contains(draft) ||
            originalSelections != ExecutionPeerInstrumentSelections(""))
            throw new ExecutionException("InstrumentMapping", "The strategy selections or account changed. Review the row before removing it.");
        if (IsExecutionInstanceRunning(draft.Id))
            throw new ExecutionException("StrategyInstance", "Stop this strategy before removing its setup.");
        bool quoteScopeChanged = false;
        var snapshot = _execution?.Snapshot;
        // Without a snapshot, while disconnected, or with no connection, the account is left alone
        // and only the local draft is removed.
        if (snapshot is not null && snapshot.State != ExecutionState.Disconnected && snapshot.Connection is { } connection)
        {
            string[] quoteSymbols = SelectedExecutionQuoteSymbols(draft.Id, Array.Empty<string>());
            quoteScopeChanged = !ExecutionConnectionIdentity.SameQuoteScope(connection, connection with { QuoteSymbols = quoteSymbols });
            if (quoteScopeChanged)
            {
                // Changing quote symbols needs CanConfigureInstruments; otherwise the whole
                // removal aborts before anything is changed.
                if (!_execution!.CanConfigureInstruments)
                    throw new ExecutionException("InstrumentMapping", "Removing this strategy changes the applied quote selection. Stop all strategies before removing it; the catalogue will be retained.");
                // Passes connection.Instruments unchanged so only the quote symbols narrow.
                await _execution.ConfigureInstrumentsAsync(connection.Instruments, quoteSymbols);
            }
            // Asks the session to remove the instance only if the presentation snapshot lists its
            // Id; a draft that the session never registered is removed locally only.
            if (PresentationSnapshot.StrategyInstances.Any(x => x.Id == draft.Id))
                await _execution!.RemoveStrategyInstanceAsync(draft.Id);
        }
        _executionInstances.Remove(draft);
        if (ReferenceEquals(_selectedExecutionInstance, draft)) _selectedExecutionInstance = null;
        // A replacement row is added so the list is never left empty.
        if (_executionInstances.Count == 0) AddExecutionStrategyInstance(false);
        else { RefreshExecutionInstanceRows(); SelectExecutionStrategyInstance((_selectedExecutionInstance ?? _executionInstances[0]).Id); }
        PersistExecutionSetup();
        if (!quoteScopeChanged) return;
        ResetLiveFeedHistory();
        await AttachSelectedLiveMarketSourceAsync();
        await ReconcileExecutionCoreAsync();
        _executionTimer.Start();
        _executionStatus.Text = "Strategy removed and remaining instrument selections applied. The catalogue is retained. Account reconciled. Review current market data before trading.";
    }
}
