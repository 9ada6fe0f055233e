/*
 * Manages the strategy-instance panel of the execution workspace: it validates a strategy's JSON
 * parameters against its schema and selected instruments, changes which catalogue instruments an
 * instance uses, and refreshes the panel from an execution snapshot. Instrument changes come from
 * SetExecutionStrategyInstruments or the generated checkboxes. Both edit the selected draft's
 * Symbols, clear its Trusted flag and the acknowledgement box, then call CaptureExecutionInstance
 * and UpdateExecutionPresentation. UpdateExecutionStrategyInstancesPresentation first aligns the
 * strategy selector with the draft, then works out each draft's state text. It then decides
 * whether Start and Stop are enabled from busy, armed, acknowledgement, applied quote symbols,
 * other running instances and pending strategy orders. The manual-order properties expose the
 * order editors, and SetExecutionManualOrder fills them while a guard flag is set.
 */
using System.Globalization;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Execution;
using WelviTor.Distribution;
using WelviTor.Strategies;
using WelviTor.Workspace;
using WelviTor.Providers;
using System.Text.Json;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
    public TextBox ExecutionManualQuantityEditor => _manualOrderQuantity;

    /// <summary>
    /// Parses the parameter editor as a string-to-string JSON map and checks Symbol against the
    /// selected instance. It then returns the validator's effective parameters rather than the raw
    /// input.
    /// </summary>
    private Dictionary<string, string> ReadExecutionParameterValues(ExecutionStrategySource source)
    {
        // A JSON literal null deserializes to null and becomes this ArgumentException; malformed
        // JSON fails inside the serializer instead.
        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(ExecutionParametersEditor.Text, Json) ??
                     throw new ArgumentException("Review the strategy parameters.");
        // The Symbol check runs only when the schema declares a text Symbol parameter and the JSON
        // supplies one. Example: selected instruments {AAA} with Symbol "BBB" marks the Symbol
        // editor invalid and throws.
        if (_selectedExecutionInstance is { } selected &&
            source.ParameterSchema.Any(parameter => parameter.Name == "Symbol" && parameter.Kind == ParameterKind.Text) &&
            values.TryGetValue("Symbol", out var strategySymbol) &&
            !selected.Symbols.Contains(strategySymbol))
        {
            if (_executionParameterInputs.TryGetValue("Symbol", out var editor)) StudioTheme.SetIsInvalid(editor, true);
            throw new ArgumentException("The Symbol parameter must be one of this strategy's selected instruments. Correct Symbol or select the intended instrument before starting.");
        }
        var validator = new ExecutionParameterValidator(source.ParameterSchema);
        validator.ConfigureParameters(values);
        // Copies the effective parameters into a new dictionary with ordinal keys, so callers
        // never hold the validator's own map.
        return new Dictionary<string, string>(validator.EffectiveParameters, StringComparer.Ordinal);
    }
    /// <summary>
    /// Replaces the selected instance's instruments with the given symbols. Duplicates collapse in
    /// the hash set, and an empty sequence is accepted and clears the selection.
    /// </summary>
    public void SetExecutionStrategyInstruments(IEnumerable<string> symbols)
    {
        // Changes are refused while the instance runs or while any execution, feed or finder
        // operation is pending. These are the same conditions that disable the checkboxes built in
        // RefreshExecutionInstrumentChoices.
        if (_selectedExecutionInstance is not { } selected || IsExecutionInstanceRunning(selected.Id))
            throw new ArgumentException("Select a stopped strategy before changing instruments.");
        if (_executionBusy || _liveFeedBusy || IsInstrumentFinderOpen || _executionClosed)
            throw new ArgumentException("Wait for the pending execution or data-feed operation before changing this strategy's instruments.");
        // Unlike RefreshExecutionInstrumentChoices, an ExecutionException from reading the
        // catalogue is not caught here and reaches the caller.
        var available = ReadExecutionInstrumentRows().Select(instrument => instrument.Symbol).ToHashSet(StringComparer.Ordinal);
        var requested = symbols.ToHashSet(StringComparer.Ordinal);
        if (requested.Any(symbol => !available.Contains(symbol))) throw new ArgumentException("Choose instruments from this account's catalogue.");
        selected.Symbols = requested;
        // With exactly one instrument and a text Symbol parameter, the Symbol editor is rewritten
        // to match, which keeps ReadExecutionParameterValues from rejecting it. Example: requested
        // {AAA} with the editor showing "BBB" sets it to "AAA". With two or more instruments the
        // editor is left alone.
        if (requested.Count == 1 &&
            SelectedExecutionSource() is { } changed &&
            changed.ParameterSchema.SingleOrDefault(parameter => parameter.Name == "Symbol" && parameter.Kind == ParameterKind.Text) is not null &&
            _executionParameterInputs.GetValueOrDefault("Symbol") is TextBox symbolInput &&
            !requested.Contains(symbolInput.Text))
            symbolInput.Text = requested.Single();
        // Any instrument change revokes trust and unticks the acknowledgement, so Start stays
        // disabled until the user acknowledges again.
        selected.Trusted = false;
        ExecutionTrustedCodeAcknowledgement.IsChecked = false;
        RefreshExecutionInstrumentChoices();
        CaptureExecutionInstance();
        UpdateExecutionPresentation();
    }
    /// <summary>
    /// Rebuilds the instrument checkboxes, but only when the computed signature differs from the
    /// last one built.
    /// </summary>
    private void RefreshExecutionInstrumentChoices()
    {
        if (_executionInstanceEditor is null) return;
        ExecutionInstrument[] instruments;
        // A catalogue read failure is shown as an empty list with the Find instrument hint, not as
        // an error.
        try { instruments = ReadExecutionInstrumentRows(); } catch (ExecutionException) { instruments = []; }
        var blocked = _executionBusy || _liveFeedBusy || IsInstrumentFinderOpen || _executionClosed;
        // The signature joins the selected id, its Instruments value, the blocked flag, the
        // running flag and every catalogue symbol with its asset type. If none of these change,
        // the existing checkboxes are kept.
        var signature = _selectedExecutionInstance?.Id + "|" + _selectedExecutionInstance?.Instruments + "|" + blocked +
            "|" + IsExecutionInstanceRunning(_selectedExecutionInstance?.Id) + "|" +
            string.Join(";", instruments.Select(instrument => instrument.Symbol + ":" + instrument.AssetType));
        if (_executionInstrumentChoicesSignature == signature) return;
        _executionInstrumentChoicesSignature = signature;
        _executionSymbolChoices.Children.Clear();
        if (instruments.Length == 0)
            _executionSymbolChoices.Children.Add(Label("Use Find instrument below, then Apply instruments after connecting.", 11, null, Muted));
        foreach (var selectedInstrument in instruments)
        {
            CheckBox choice = new()
            {
                Content = selectedInstrument.Symbol + " · " + selectedInstrument.AssetType,
                IsChecked = _selectedExecutionInstance?.Symbols.Contains(selectedInstrument.Symbol) == true,
                Margin = new Thickness(0, 4, 18, 10),
                IsEnabled = !blocked && !IsExecutionInstanceRunning(_selectedExecutionInstance?.Id)
            };
            IntegrationControls.Identify(choice, "ExecutionInstanceInstrument" + selectedInstrument.Symbol);
            // Captures the instance selected at build time, so the handlers below edit that draft
            // even if the selection changes before the box is clicked.
            var origin = _selectedExecutionInstance;
            choice.Checked += (_, _) =>
            {
                if (origin is null) return;
                origin.Symbols.Add(selectedInstrument.Symbol);
                // When a tick makes this the instance's only symbol, that symbol is passed to
                // AssignFillSymbol; later ticks do not call it.
                if (origin.Symbols.Count == 1) AssignFillSymbol(selectedInstrument.Symbol);
                origin.Trusted = false;
                ExecutionTrustedCodeAcknowledgement.IsChecked = false;
                CaptureExecutionInstance();
                UpdateExecutionPresentation();
            };
            // Unticking removes the symbol and revokes trust, but does not call AssignFillSymbol.
            choice.Unchecked += (_, _) =>
            {
                if (origin is null) return;
                origin.Symbols.Remove(selectedInstrument.Symbol);
                origin.Trusted = false;
                ExecutionTrustedCodeAcknowledgement.IsChecked = false;
                CaptureExecutionInstance();
                UpdateExecutionPresentation();
            };
            _executionSymbolChoices.Children.Add(choice);
        }

    }
    /// <summary>
    /// True whenever SelectedStrategyPendingOrderIssue produces a message for the same snapshot.
    /// </summary>
    private bool SelectedStrategyHasPendingOrders(ExecutionSnapshot? snapshot) =>
        SelectedStrategyPendingOrderIssue(snapshot) is not null;

    /// <summary>
    /// Scans the snapshot's non-manual intents that belong to the selected instance and returns a
    /// restart-blocking message, or null when there is no selection, no snapshot or nothing
    /// pending.
    /// </summary>
    private string? SelectedStrategyPendingOrderIssue(ExecutionSnapshot? snapshot)
    {
        if (_selectedExecutionInstance is null || snapshot is null) return null;
        ExecutionIntent? blockingIntent = null;
        var openStrategyOrder = false;
        foreach (var intent in snapshot.Intents)
        {
            if (intent.IsManual || intent.StrategyInstanceId != _selectedExecutionInstance.Id) continue;
            // Keeps the intent needing confirmation with the lowest LocalOrderId. Example: such
            // intents 7 and 3 give 3, and its description takes precedence over the open-order
            // message.
            if (ExecutionRecoveryPolicy.NeedsConfirmation(intent.Status) && (blockingIntent is null || intent.LocalOrderId < blockingIntent.LocalOrderId))
                blockingIntent = intent;
            // A submit intent counts as an open broker order when either its broker order id or
            // its idempotency key matches a broker order. Scanning stops once one match is found.
            if (!openStrategyOrder && intent.Kind == ExecutionCommandKind.Submit && snapshot.Broker is { } broker)
                foreach (var order in broker.Orders)
                    if (intent.BrokerOrderId == order.BrokerOrderId || intent.IdempotencyKey == order.ClientReference)
                    {
                        openStrategyOrder = true;
                        break;
                    }
        }
        if (blockingIntent is not null) return ExecutionIntentPresentation.PendingStrategyRestartDescription(blockingIntent);
        return openStrategyOrder ? "Use Stop this strategy to cancel its pending orders. Restart waits for confirmed cleanup." : null;
    }

    /// <summary>
    /// RequireExecution() is evaluated before the argument, and a missing selection throws
    /// synchronously instead of returning a faulted task.
    /// </summary>
    private Task StopSelectedExecutionStrategyAsync() =>
        RequireExecution().StopStrategyInstanceAsync(_selectedExecutionInstance?.Id ??
            throw new ArgumentException("Select a running strategy."));

    /// <summary>
    /// Points the strategy selector at the draft's SourceKey. The choice is cleared when that key
    /// is not among the known strategies, and the source label then shows the unavailable message.
    /// </summary>
    private void SynchronizeExecutionSourceSelection()
    {
        if (_loadingExecutionInstance || _updatingExecutionStrategies || _selectedExecutionInstance is not { } draft) return;
        var selected = ExecutionStrategySelector.Items.OfType<ExecutionStrategyChoice>()
            .SingleOrDefault(choice => choice.Key == draft.SourceKey &&
                _executionStrategies.Any(source => source.Key == choice.Key));
        if (Equals(ExecutionStrategySelector.SelectedItem, selected)) return;
        // The flag is set only around the assignment, so any re-entry into this method during it
        // returns at the guard above.
        _updatingExecutionStrategies = true;
        try { ExecutionStrategySelector.SelectedItem = selected; }
        finally { _updatingExecutionStrategies = false; }
        // The parameter form is rebuilt after each selector change, before the source label is
        // updated.
        RebuildExecutionParameterForm();
        _executionSource.Text = SelectedExecutionSource() is { } selectedSource
            ? selectedSource.LogicalName + " · " + selectedSource.StrategyType + "\nValidated snapshot " + selectedSource.Key
            : "This row's exact validated strategy is unavailable. Choose a verified version in its Strategy cell.";
    }

    /// <summary>
    /// Recomputes every draft's state text and then the selected instance's buttons, title and hint
    /// from the snapshot. A null snapshot leaves unapplied symbols, conflicts and pending issues
    /// empty.
    /// </summary>
    private void UpdateExecutionStrategyInstancesPresentation(bool busy, bool armed, ExecutionSnapshot? snapshot)
    {
        if (_executionInstanceEditor is null) return;
        SynchronizeExecutionSourceSelection();
        var selectedRunning = IsExecutionInstanceRunning(_selectedExecutionInstance?.Id);
        var forceCredentialReset = false;
        foreach (var draft in _executionInstances)
        {
            var instanceSnapshot = snapshot?.StrategyInstances.FirstOrDefault(x => x.Id == draft.Id);
            // The previous state text is read first, so trust is revoked only on the transition
            // into Faulted and not on every refresh.
            var wasFaulted = draft.State == "Faulted";
            // The first matching condition wins. Example: an instance that is stopping while its
            // snapshot state is Running shows "Stopping · confirming cancellations".
            draft.State = instanceSnapshot?.QuoteWaitStatus is not null ? "Waiting for fresh quotes"
                : instanceSnapshot?.IsRecoveringFeed == true ? instanceSnapshot.FeedRecoveryStatus ?? "Recovering feed"
                : instanceSnapshot?.IsUpdating == true ? "Updating · confirming cancellations"
                : instanceSnapshot?.IsStopping == true ? "Stopping · confirming cancellations"
                : instanceSnapshot?.State is ExecutionStrategyInstanceState.Running or ExecutionStrategyInstanceState.Faulted ? instanceSnapshot.State.ToString()
                : IsStrategySetupComplete(draft) ? (instanceSnapshot?.State.ToString() ?? "Not started")
                : "Needs setup";
            if (!wasFaulted && instanceSnapshot?.State == ExecutionStrategyInstanceState.Faulted)
            {
                draft.Trusted = false;
                if (draft == _selectedExecutionInstance) forceCredentialReset = true;
            }
        }
        // The acknowledgement is unticked only when the selected draft has just faulted; other
        // drafts lose only their Trusted flag.
        if (forceCredentialReset) ExecutionTrustedCodeAcknowledgement.IsChecked = false;
        RefreshExecutionInstanceRows();
        RefreshManualExecutionSymbols();
        UpdateAutomaticUpdatesPresentation();
        // Adding and duplicating stop at 32 instances.
        AddExecutionStrategyButton.IsEnabled = !busy && _executionInstances.Count < 32;
        DuplicateExecutionStrategyButton.IsEnabled = !busy && _selectedExecutionInstance is not null && _executionInstances.Count < 32;
        RemoveExecutionStrategyButton.IsEnabled = !busy && !selectedRunning;
        // The grid stays usable while busy if a name edit is in progress.
        ExecutionStrategyInstancesGrid.IsEnabled = !busy || _executionNameEditing;
        _executionSelectedInstanceTitle.Text = _selectedExecutionInstance is null ? "Select a strategy" : _selectedExecutionInstance.Name + " · " + _selectedExecutionInstance.State;
        var warmup = snapshot?.StrategyInstances.FirstOrDefault(x => x.Id == _selectedExecutionInstance?.Id)?.WarmupStatus;
        var schedule = snapshot?.StrategyInstances.FirstOrDefault(x => x.Id == _selectedExecutionInstance?.Id)?.ScheduleStatus;
        // The schedule status is appended before the warmup status, and each only when it is
        // non-empty.
        if (!string.IsNullOrEmpty(schedule)) _executionSelectedInstanceTitle.Text += " · " + schedule;
        if (!string.IsNullOrEmpty(warmup)) _executionSelectedInstanceTitle.Text += " · " + warmup;

        foreach (var control in new Control[] { ExecutionStrategyNameEditor, ExecutionStrategySelector, ExecutionParametersEditor, ExecutionMarketModeSelector, ExecutionBarIntervalEditor, ExecutionTrustedCodeAcknowledgement })
            control.IsEnabled = !busy && !selectedRunning;
        foreach (var control in _executionParameterInputs.Values) control.IsEnabled = !busy && !selectedRunning;
        var selectedSymbols = _selectedExecutionInstance?.Symbols ?? [];
        // Example: selected {AAA, BBB} with applied quotes {AAA} gives unapplied [BBB], which
        // disables Start. If another running instance holds BBB, it is also listed as a conflict.
        var appliedSymbols = snapshot?.AppliedQuoteSymbols.ToHashSet(StringComparer.Ordinal) ?? [];
        var unappliedSymbols = selectedSymbols.Where(x => !appliedSymbols.Contains(x)).ToArray();
        var conflicts = snapshot?.StrategyInstances
            .Where(x => x.Id != _selectedExecutionInstance?.Id && x.State == ExecutionStrategyInstanceState.Running)
            .SelectMany(x => x.Symbols)
            .Intersect(selectedSymbols, StringComparer.Ordinal)
            .ToArray() ?? [];
        StartExecutionStrategyButton.IsEnabled = !busy && armed && !selectedRunning && SelectedExecutionSource() is not null &&
            ExecutionTrustedCodeAcknowledgement.IsChecked == true && selectedSymbols.Count > 0 && unappliedSymbols.Length == 0 &&
            conflicts.Length == 0 && !HasPendingExecutionInstrumentChanges;
        var selectedPendingIssue = SelectedStrategyPendingOrderIssue(snapshot);
        // A pending issue disables Start only when the instance is not running, since running
        // already disables it.
        if (selectedPendingIssue is not null && !selectedRunning) StartExecutionStrategyButton.IsEnabled = false;
        var recovering = snapshot?.StrategyInstances.FirstOrDefault(s => s.Id == _selectedExecutionInstance?.Id)?.IsRecoveringFeed == true;
        // Stop is enabled while recovering the feed. Otherwise it needs the instance not to be
        // stopping, and either running or holding a pending issue while the snapshot is not
        // Connected.
        StopExecutionStrategyButton.IsEnabled = !busy && (recovering || ((snapshot?.StrategyInstances.FirstOrDefault(s => s.Id == _selectedExecutionInstance?.Id)?.IsStopping != true && (selectedRunning || (selectedPendingIssue is not null && snapshot?.State != ExecutionState.Connected)))));
        StopExecutionStrategyButton.ToolTip = selectedRunning || selectedPendingIssue is not null
            ? "Stop callbacks and cancel this strategy's pending orders. Manual orders, other strategies' orders and positions remain unchanged. Unconfirmed cancellations block restart."
            : "This strategy is already stopped. Broker positions and pending orders remain in the account.";
        ExecutionStrategyRecoveryButton.Visibility = snapshot?.State == ExecutionState.Faulted ? Visibility.Visible : Visibility.Collapsed;
        // The recovery button is shown only when the snapshot is Faulted and follows the Reconcile
        // button's enabled state.
        ExecutionStrategyRecoveryButton.IsEnabled = !busy && ReconcileExecutionButton.IsEnabled;
        var selectedSnapshot = snapshot?.StrategyInstances.FirstOrDefault(x => x.Id == _selectedExecutionInstance?.Id);
        // An instance error report takes precedence over every hint below; the hints are then
        // chosen in order, with the first true condition winning.
        if (selectedSnapshot is { Error: { Length: > 0 } instanceError })
        {
            ErrorPresentation.ShowReport(_executionInstanceHint, ErrorRecovery.Create(
                "Strategy instance needs attention",
                selectedSnapshot.ErrorCode ?? "Execution",
                instanceError,
                snapshot?.State == ExecutionState.Faulted
                    ? "This strategy has stopped. Review positions and orders, then use Reconcile account below. Review its setup and explicitly restart after reconciliation succeeds."
                    : "Review this instance's source, parameters and pending orders before explicitly restarting."));
        }
        else _executionInstanceHint.Text = selectedSnapshot?.IsRecoveringFeed == true
            ? "Recovering the live feed automatically. Callbacks are paused until strategy-owned orders are confirmed cleared and fresh quotes arrive. Open positions and saved settings stay; private strategy state and history restart. Stop cancels automatic restart."
            : selectedSnapshot?.IsStopping == true
                ? "Strategy callbacks have stopped. Studio is cancelling its pending orders and checking broker confirmation in the background. Restart becomes available when cleanup completes."
            : selectedRunning
                ? "This exact instance is running. Stop it before changing its setup; other instances keep running."
            : HasPendingExecutionInstrumentChanges
            ? "Apply the selected strategy instruments. Account reconciliation runs automatically before starting a strategy."
            : unappliedSymbols.Length > 0
            ? "Apply these instruments to the account before starting: " + string.Join(", ", unappliedSymbols)
            : conflicts.Length > 0 ? "These instruments already belong to another running instance: " + string.Join(", ", conflicts) + ". Choose different instruments or stop that instance first."
            : "Review this instance's parameters and symbols, acknowledge its source, then Start this strategy.";
        // Direct-start readiness is updated last, after the buttons above are settled.
        UpdateDirectStartReadiness(busy, snapshot);
    }
    /// <summary>
    /// These properties expose the manual-order editors, so external code can read or drive them.
    /// </summary>
    public ComboBox ExecutionManualSymbolSelector => _manualOrderSymbol;
    public ComboBox ExecutionManualSideSelector => _manualOrderSide;
    public ComboBox ExecutionManualTypeSelector => _manualOrderType;
    public ComboBox ExecutionManualTimeInForceSelector => _manualOrderTimeInForce;
    public TextBox ExecutionManualLimitPriceEditor => _manualOrderLimit;
    public TextBox ExecutionManualStopPriceEditor => _manualOrderStop;
    public TextBox ExecutionManualExpiryEditor => _manualOrderExpiry;
    /// <summary>
    /// Loads an order into the manual editors. The flag stays set during the assignments and is
    /// cleared in finally, even if one assignment throws.
    /// </summary>
    public void SetExecutionManualOrder(ExecutionOrder order)
    {
        _settingExplicitManualOrder = true;
        try
        {
        _manualOrderSymbol.SelectedItem = order.Symbol;
        _manualOrderSide.SelectedItem = order.Side;
        _manualOrderType.SelectedItem = order.Type;
        // Numbers use the invariant culture, and missing limit, stop or expiry values become empty
        // text.
        _manualOrderQuantity.Text = order.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _manualOrderLimit.Text = order.LimitPrice?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        _manualOrderStop.Text = order.StopPrice?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        _manualOrderTimeInForce.SelectedItem = order.TimeInForce;
        // The expiry is converted to UTC and written in the round-trip "O" format.
        _manualOrderExpiry.Text = order.ExpiresAt?.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }
        finally { _settingExplicitManualOrder = false; }
        // The volume default is refreshed only after the guard flag has been cleared.
        UpdateManualExecutionVolumeDefault(true);
    }
}
