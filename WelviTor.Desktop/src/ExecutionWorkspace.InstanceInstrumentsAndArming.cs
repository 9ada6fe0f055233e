/*
 * Applies a strategy instance's instrument selection from a dialog and arms execution for the
 * selected instance. The apply path checks the chosen symbols against the proposed catalogue,
 * checks removed symbols, and validates the connection when the catalogue or account needs
 * applying. It then fixes a single-symbol "Symbol" parameter and saves through
 * RunExecutionActionAsync, returning whether the save succeeded. Arming checks risk limits and the
 * instance's instruments, adds reference currency rates, then arms the session for those symbols.
 */
using WelviTor.Activation;
using WelviTor.Execution;
using WelviTor.Strategies;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid = System.Windows.Controls.Grid;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using System.Windows.Input;
using Velopack;
using Velopack.Sources;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
    private async Task<bool> ApplyStrategyInstanceInstrumentsAsync(ExecutionInstanceInstrumentsWindow dialog)
    {
        EnsureExecutionInstanceInstrumentOrigin(dialog);
        var maps = dialog.Catalogue.ToArray();
        var chosen = dialog.SelectedSymbols.ToHashSet(StringComparer.Ordinal);
        var quoteSymbols = SelectedExecutionQuoteSymbols(dialog.InstanceId, chosen);
        // Each chosen symbol must match a proposed catalogue entry; SingleOrDefault also throws if
        // two entries share the symbol.
        if (chosen.Any(symbol => maps.SingleOrDefault(map => map.Symbol == symbol) is null))
        {
            throw new ExecutionException("InstrumentMapping", "A selected symbol is missing from the proposed catalogue.");
        }
        var applyAccount = InstanceInstrumentCatalogueNeedsApply(dialog);
        var preserveRunning = CanAppendRunningExecutionInstruments;
        var catalogueChanged = dialog.CatalogueChanged;
        // Edits are refused only when something would actually change the catalogue or account.
        if ((catalogueChanged || applyAccount) && !CanEditInstanceInstrumentCatalogue(dialog))
        {
            throw new ExecutionException("InstrumentMapping", ExecutionInstrumentCatalogueLockReason);
        }
        // Symbols in the original catalogue but absent from the proposed one are checked against
        // other instances before anything is saved.
        foreach (var removed in dialog.OriginalCatalogue
            .Where(map => maps.All(proposed => proposed.Symbol != map.Symbol)))
        {
            EnsureExecutionInstrumentNotUsedByOtherInstance(dialog, removed.Symbol);
        }
        // Uses the proposed maps and quote symbols, so a bad catalogue fails here, before the save
        // action starts.
        if (catalogueChanged || applyAccount)
        {
            var context = ReadExecutionDiscoveryContext();
            ExecutionProtocol.ValidateConnection(new ExecutionConnection(
                context.Provider, context.Environment, context.AccountKey,
                context.ClientKey, context.Currency, maps) { QuoteSymbols = quoteSymbols });
        }
        var selected = dialog.OriginDraft;
        var parameterJson = selected.ParametersJson;
        // Set comparison, so reordering the same symbols is not a scope change.
        var scopeChanged = !selected.Symbols.SetEquals(chosen);
        // For example, chosen {EURUSD} with a stored Symbol of GBPUSD is rewritten to EURUSD. A
        // stored value already in the chosen set is kept, and null JSON becomes an empty
        // dictionary.
        if (chosen.Count == 1)
        {
            var schema = _executionStrategies.FirstOrDefault(item => item.Key == selected.SourceKey)?.ParameterSchema;
            var symbol = schema?.SingleOrDefault(item => item.Name == "Symbol" && item.Kind == ParameterKind.Text);
            if (symbol is not null)
            {
                var values = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    parameterJson, Json) ?? new();
                if (!values.TryGetValue("Symbol", out var current) || !chosen.Contains(current))
                {
                    values["Symbol"] = chosen.Single();
                    parameterJson = JsonSerializer.Serialize(values, Json);
                }
            }
        }
        // Set inside the lambda; stays false if the lambda never finishes its assignment.
        var succeeded = false;
        ExecutionTask = RunExecutionActionAsync(async () =>
        {
            // Configures the account when needed, confirms it agreed, then saves the selection,
            // parameters and trust state on the draft (ExecutionWorkspaceSetupSelection.cs).
            succeeded = await ApplyExecutionInstanceInstrumentsAsync(dialog, selected, maps, quoteSymbols, chosen,
                parameterJson, applyAccount, preserveRunning, scopeChanged, catalogueChanged);
        }, refresh: false);
        // The result is read only after the action completes.
        await ExecutionTask;
        return succeeded;
    }

    private async Task ConfirmArmAsync()
    {
        var session = RequireExecution();
        // Live connections demand authorization before any other arming check.
        if (session.Snapshot.Connection?.Environment == BrokerEnvironment.Live) { OwnerWindow.DemandLiveExecutionAuthorization(); }
        if (!TryReadExecutionRiskLimits(out var limits, out var validationError))
        {
            throw new ArgumentException(validationError);
        }
        if (_selectedExecutionInstance is not { } selected)
        {
            throw new ArgumentException("Select a strategy before arming.");
        }
        // Arming needs at least one symbol, no unapplied instrument changes, and a mapping for
        // every symbol.
        if (selected.Symbols.Count == 0 ||
            HasPendingExecutionInstrumentChanges ||
            selected.Symbols.Any(symbol => MapExecutionInstrument(symbol) is null))
        {
            throw new ArgumentException(
                "Select and Apply this strategy's instruments, then Reconcile account before arming.");
        }
        // Replaces only the reference rates in a copy of the validated limits.
        limits = limits with { ReferenceCurrencyRates = await ReferenceRatesForArmingAsync() };
        await session.ArmForInstrumentsAsync(
            limits,
            ExecutionLiveAcknowledgement.IsChecked == true,
            ExecutionTrustedCodeAcknowledgement.IsChecked == true, selected.Symbols.ToArray());
    }
}
