/*
 * Supplies the symbol and state predicates used for instrument selection among strategy instances,
 * converts drafts to saved strategies, and applies instrument edits to drafts. A checkbox toggle
 * rewrites the selected draft's symbol set. Applying the instrument dialog's result first checks
 * the dialog's origin. It may then configure the account and require the connection to confirm the
 * catalogue, quote scope and expected state. Only after that are the draft, editors, rows, saved
 * setup and status updated. When the account was applied without preserving running strategies,
 * the feed is restarted and the account is reconciled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace
{
    private static bool DraftSelectsSymbolElsewhere(StrategyInstanceDraft draft, ExecutionInstanceInstrumentsWindow dialog, string symbol) =>
        draft.Id != dialog.InstanceId && draft.Symbols.Contains(symbol);

    private static bool SnapshotSelectsSymbolElsewhere(ExecutionStrategyInstanceSnapshot snapshot, ExecutionInstanceInstrumentsWindow dialog, string symbol) =>
        snapshot.Id != dialog.InstanceId && snapshot.Symbols.Contains(symbol, StringComparer.Ordinal);

    private static bool IsSymbolOutsideCatalogue(ExecutionInstrument[] maps, string symbol) =>
        maps.All(x => x.Symbol != symbol);

    private static bool IsInstrumentOutsideCatalogue(ExecutionInstrument[] maps, ExecutionInstrument instrument) =>
        maps.All(y => y.Symbol != instrument.Symbol);

    private static bool IsDraftSource(ExecutionStrategySource source, StrategyInstanceDraft draft) =>
        source.Key == draft.SourceKey;

    private static bool IsRunningSnapshotOfDraftSource(ExecutionStrategyInstanceSnapshot candidate, StrategyInstanceDraft draft) =>
        candidate.Id == draft.Id && candidate.State == ExecutionStrategyInstanceState.Running && candidate.SourceKey == draft.SourceKey;

    private static bool IsSnapshotOfDraft(ExecutionStrategyInstanceSnapshot snapshot, StrategyInstanceDraft? draft) =>
        snapshot.Id == draft?.Id;

    /// <summary>
    /// A feed that is recovering counts even if the state is not Running.
    /// </summary>
    private static bool IsRunningOrRecovering(ExecutionStrategyInstanceSnapshot snapshot, string id) =>
        snapshot.Id == id && (snapshot.State == ExecutionStrategyInstanceState.Running || snapshot.IsRecoveringFeed);

    private static bool IsMissingFrom(HashSet<string> symbols, string symbol) => !symbols.Contains(symbol);

    private static bool IsQuoteNotApplied(ExecutionSnapshot snapshot, string symbol) =>
        !snapshot.AppliedQuoteSymbols.Contains(symbol, StringComparer.Ordinal);

    /// <summary>
    /// Example: draft symbols {A, B} and a running peer with {B} give true; the draft's own
    /// snapshot never counts.
    /// </summary>
    private static bool OverlapsRunningPeer(ExecutionStrategyInstanceSnapshot snapshot, StrategyInstanceDraft draft) =>
        snapshot.Id != draft.Id && snapshot.State == ExecutionStrategyInstanceState.Running &&
        snapshot.Symbols.Intersect(draft.Symbols, StringComparer.Ordinal).Any();

    private bool IsSelectedInstanceSnapshot(ExecutionStrategyInstanceSnapshot snapshot) =>
        snapshot.Id == _selectedExecutionInstance?.Id;

    private bool IsOtherRunningInstanceSnapshot(ExecutionStrategyInstanceSnapshot snapshot) =>
        snapshot.Id != _selectedExecutionInstance?.Id && snapshot.State == ExecutionStrategyInstanceState.Running;

    /// <summary>
    /// Faulted means a non-empty error or a feed that is still recovering.
    /// </summary>
    private bool IsSelectedInstanceFaulted(ExecutionStrategyInstanceSnapshot snapshot) =>
        snapshot.Id == _selectedExecutionInstance?.Id && (!string.IsNullOrEmpty(snapshot.Error) || snapshot.IsRecoveringFeed);

    /// <summary>
    /// A null scope saves an empty symbol list. Otherwise symbols are sorted ordinally so the saved
    /// order does not depend on set order.
    /// </summary>
    private static ExecutionSavedStrategy SavedStrategyFromDraft(StrategyInstanceDraft draft, string? scope) =>
        new(draft.Id, draft.Name, draft.SourceKey, draft.SourceName, draft.ParametersJson,
            scope is null ? Array.Empty<string>() : draft.Symbols.Order(StringComparer.Ordinal).ToArray(),
            draft.Mode, draft.BarSeconds, draft.ParameterSetName)
        { AutomaticUpdates = draft.AutomaticUpdates };

    private void ToggleExecutionStrategyInstrument(StrategyInstanceDraft? origin, ExecutionInstrument map, bool selected)
    {
        // Ignores events raised while editors are filled programmatically (see the flag set in the
        // apply path) and toggles from a draft that is no longer selected.
        if (_loadingExecutionInstance || origin is null || !ReferenceEquals(_selectedExecutionInstance, origin)) return;
        // Works on a copy so origin.Symbols is replaced as a whole by
        // SetExecutionStrategyInstruments, not changed in place.
        var symbols = new HashSet<string>(origin.Symbols, StringComparer.Ordinal);
        if (selected) symbols.Add(map.Symbol);
        else symbols.Remove(map.Symbol);
        SetExecutionStrategyInstruments(symbols);
    }

    // Applies the instruments and parameters chosen in the instrument dialog. Returns true once everything was saved.
    private async Task<bool> ApplyExecutionInstanceInstrumentsAsync(ExecutionInstanceInstrumentsWindow dialog, StrategyInstanceDraft draft,
        ExecutionInstrument[] maps, string[] quoteSymbols, HashSet<string> chosen, string parameterJson,
        bool applyAccount, bool preserveRunning, bool scopeChanged, bool catalogueChanged)
    {
        // Checked before any account change, and checked again after configuration with the maps
        // and quote symbols that were applied.
        EnsureExecutionInstanceInstrumentOrigin(dialog, false, true, null, null);
        if (applyAccount)
        {
            await RequireExecution().ConfigureInstrumentsAsync(maps, quoteSymbols);
            var connection = RequireExecution().Snapshot.Connection;
            // Rereads the snapshot after configuring. The connection must echo the catalogue and
            // quote scope and be Armed when running strategies are kept, or Connected otherwise.
            // If not, the exception leaves the draft untouched.
            if (connection is null ||
                !ExecutionConnectionIdentity.Equivalent(connection, connection with { Instruments = maps }) ||
                !ExecutionConnectionIdentity.SameQuoteScope(connection, connection with { QuoteSymbols = quoteSymbols }) ||
                RequireExecution().Snapshot.State != (preserveRunning ? ExecutionState.Armed : ExecutionState.Connected))
            {
                throw new ExecutionException("InstrumentMapping", "The account did not confirm the proposed instrument catalogue. Review the connection before trying again.");
            }
        }
        EnsureExecutionInstanceInstrumentOrigin(dialog, false, true, applyAccount ? maps : null, applyAccount ? quoteSymbols : null);
        ExecutionInstrumentsEditor.Text = JsonSerializer.Serialize(maps, Json);
        draft.Symbols = chosen;
        MarkExecutionInstrumentsApplied(draft);
        // The set name becomes custom only when the JSON differs from the draft's current
        // parameters.
        if (draft.ParametersJson != parameterJson) draft.ParameterSetName = "Custom values";
        draft.ParametersJson = parameterJson;
        // Trust is compared against the JSON the dialog opened with, not the draft's current
        // value. Any change of scope or parameters clears the acknowledgement.
        if (scopeChanged || parameterJson != dialog.OriginalParametersJson) draft.Trusted = false;
        if (ReferenceEquals(_selectedExecutionInstance, draft))
        {
            // The flag stops toggle handlers from reacting to these programmatic edits. The
            // finally block clears it even if setting an editor throws, and the form is rebuilt
            // after the flag is cleared.
            _loadingExecutionInstance = true;
            try
            {
                ExecutionParametersEditor.Text = parameterJson;
                ExecutionTrustedCodeAcknowledgement.IsChecked = draft.Trusted;
            }
            finally { _loadingExecutionInstance = false; }
            RebuildExecutionParameterForm();
        }
        RefreshExecutionInstrumentChoices();
        RefreshExecutionInstanceRows();
        PersistExecutionSetup();
        dialog.AcceptCommittedSelection(_execution?.Snapshot.Connection, ExecutionInstrumentsEditor.Text);
        // Example: applyAccount true with preserveRunning false selects the second message;
        // applyAccount false with an unchanged catalogue names the draft.
        _executionStatus.Text = applyAccount && preserveRunning
            ? "Additional instruments applied. Running strategies and their feed continue. The new strategy requires matching current market data before it can start."
            : applyAccount
                ? "Selected instruments applied and strategy selection saved. Unused catalogue contracts are retained. Account reconciliation runs automatically; review current market data before trading."
                : catalogueChanged
                    ? "Instrument catalogue and strategy selection saved. Connect this account when ready, account reconciliation follows automatically."
                    : $"Instruments saved for {draft.Name}.";
        // With running strategies preserved, their feed is left as is and no reconciliation is
        // started here.
        if (applyAccount && !preserveRunning)
        {
            ResetLiveFeedHistory();
            await AttachSelectedLiveMarketSourceAsync();
            await ReconcileExecutionCoreAsync();
            _executionTimer.Start();
        }
        // Failures are reported by throwing, so reaching this point always returns true.
        return true;
    }
}
