/*
 * Builds the execution workspace's strategy, account-risk, positions and journal sections,
 * switches between its pages, keeps the strategy picker in step with the session, and runs the
 * broker connect sequence. The builders fill shared controls and collections, such as
 * `_executionRisk`, `_executionInstanceEditor` and the position and intent grids, and wire their
 * change events to `UpdateExecutionPresentation`. `RefreshExecutionStrategies` and
 * `SelectExecutionStrategy` coordinate through the `_updatingExecutionStrategies` and
 * `_loadingExecutionInstance` flags, so a list rebuild or a restore does not reset the selected
 * instance. `ConnectExecutionCoreAsync` validates input, releases a prior session, reserves the
 * account, creates and connects a new `_execution` session, then saves the profile and reconciles.
 * If the connect fails before the broker reports success, it disconnects the partial session.
 */
using Microsoft.Win32;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Automation;
using System.Text.Json;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using WelviTor.Data;
using WelviTor.Execution;
using WelviTor.Activation;
using WelviTor.Distribution;
using WelviTor.Studio;
using WelviTor.Workspace;
using System.Runtime.InteropServices;
using System.Net.Sockets;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
    /// <summary>
    /// Takes the instance panel from `BuildExecutionStrategyInstances`, then appends the trust
    /// checkbox, automatic-update controls, start readiness and the action row to
    /// `_executionInstanceEditor` in display order. The stop explanation goes on the outer panel.
    /// The result is wrapped in a card inside an auto-scrolling viewer.
    /// </summary>
    private FrameworkElement BuildExecutionStrategy()
    {
        StackPanel strategy = BuildExecutionStrategyInstances();
        IntegrationControls.Check(ExecutionTrustedCodeAcknowledgement,
            "I trust this selected source and its current parameters, and authorise its strategy callbacks to request orders.",
            "ExecutionTrustSource");
        _executionInstanceEditor.Children.Add(ExecutionTrustedCodeAcknowledgement);
        BuildAutomaticStrategyUpdates(_executionInstanceEditor);
        BuildExecutionStartReadiness(_executionInstanceEditor);
        StartExecutionStrategyButton = ExecutionButton("Start this strategy", "ExecutionStartStrategy",
            StartExecutionStrategyCoreAsync, true);
        StopExecutionStrategyButton = ExecutionButton("Stop this strategy", "ExecutionStopStrategy",
            StopSelectedExecutionStrategyAsync, false);
        ExecutionStrategyRecoveryButton = ExecutionButton("Reconcile account", "ExecutionStrategyRecoverAccount",
            ReconcileExecutionCoreAsync, false);
        // The reconcile button starts collapsed and is not shown until other code changes its
        // visibility.
        ExecutionStrategyRecoveryButton.Visibility = Visibility.Collapsed;
        WrapPanel actions = new()
        {
            Margin = new Thickness(0, 12, 0, 12)
        };
        actions.Children.Add(StartExecutionStrategyButton);
        actions.Children.Add(StopExecutionStrategyButton);
        actions.Children.Add(ExecutionStrategyRecoveryButton);
        // A disabled button hides its tooltip by default. This setting lets the operator still
        // hover the Stop button and read its tooltip while it is disabled.
        ToolTipService.SetShowOnDisabled(StopExecutionStrategyButton, true);
        _executionInstanceEditor.Children.Add(actions);
        ToolTipService.SetShowOnDisabled(StartExecutionStrategyButton, true);
        strategy.Children.Add(Label(
            "Stop this strategy stops its callbacks and cancels its pending orders. Manual orders, other strategies' orders and open positions remain unchanged. Restart waits for confirmed order cleanup. Automatic stops after errors require review and reconciliation.",
            11, null, Muted));
        return new ScrollViewer { Content = Card(strategy), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
    /// <summary>
    /// Builds one TextBox per account limit from the `fields` table and registers each one in
    /// `_executionRisk` under its field name. The risk panel goes in an expander, which sits above
    /// the readiness text and the Reconcile, Arm and Disarm buttons.
    /// </summary>
    private FrameworkElement BuildExecutionRisk()
    {
        StackPanel risk = new();
        risk.Children.Add(Label("Account-wide risk and arming", 18, FontWeights.SemiBold));
        risk.Children.Add(Label(
            "These limits apply to every strategy and manual order in this broker account. Set each strategy’s actual order size in Parameters; these fields only set maximum allowed amounts.",
            11, null, Muted));
        risk.Children.Add(Label(
            "FX Spot quantity and absolute-position limits use base-currency units. Order value (notional / 発注金額) limits one order’s price × quantity × multiplier, converted to account currency; it is not a position limit. Review the selected instrument’s minimum and quantity increment before arming.",
            11, null, Muted));
        WrapPanel limits = new();
        (string Name, string Label, string Default)[] fields = [
            ("MaximumOrderQuantity", "Order quantity limit", "1"), ("MaximumOrderNotional", "Order value limit · account currency", "1000"),
            ("MaximumAbsolutePosition", "Absolute position limit", "1"), ("MaximumOpenOrders", "Open orders", "1"),
            ("MaximumOrdersPerMinute", "Orders / minute", "10"), ("MaximumMarketAgeMilliseconds", "Market age · ms", "60000"),
            ("MaximumReconcileAgeMilliseconds", "Account age · ms", "30000")
        ];
        // Defaults are plain strings parsed elsewhere. For example, "60000" for market age is 60
        // seconds and "30000" for account age is 30 seconds.
        foreach (var field in fields)
        {
            TextBox box = Entry("Execution" + field.Name, field.Default);
            // Other code reads each limit back through `_executionRisk` by the same Name. The Name
            // also forms the automation id, so "MaximumOpenOrders" gets
            // "ExecutionMaximumOpenOrders".
            _executionRisk.Add(field.Name, box);
            // Since C# 5 each foreach iteration has its own `field`, so every handler marks the
            // limit it belongs to and not the last one in the table.
            box.TextChanged += (_, _) => { MarkExecutionRiskDefaultEdited(field.Name); UpdateExecutionPresentation(); };
            StackPanel ownedField = BuildExecutionRiskField(field.Name, field.Label, box);
            ownedField.Margin = new Thickness(0, 0, 12, 10);
            limits.Children.Add(ownedField);
        }
        IntegrationControls.Identify(ExecutionStockDefaultStatus, "ExecutionStockDefaultStatus");
        StudioTheme.Bind(ExecutionStockDefaultStatus, TextBlock.ForegroundProperty, "Studio.Muted");
        StackPanel limitRows = new();
        limitRows.Children.Add(limits);
        limitRows.Children.Add(ExecutionStockDefaultStatus);
        BuildExecutionCurrencyReference(limitRows);
        // Changing the account currency reruns the risk default refresh, because the defaults can
        // depend on the currency.
        ExecutionCurrencyEditor.TextChanged += (_, _) => RefreshExecutionRiskDefaults();
        IntegrationControls.Check(ExecutionAllowShort, "Allow short positions within the explicit limits.", "ExecutionAllowShort");
        limitRows.Children.Add(ExecutionAllowShort);
        // The box is checked before the Checked handler is attached below, so this initial value
        // does not trigger a presentation update.
        ExecutionAllowShort.IsChecked = true;
        // The feedback message for the short-position rule is stored under "AllowShort" in
        // `_executionRiskFeedback` and shown directly under the checkbox.
        ExecutionFieldFeedback m = new(ExecutionAllowShort, "ExecutionRiskIssueAllowShort");
        _executionRiskFeedback.Add("AllowShort", m);
        limitRows.Children.Add(m.Message);
        risk.Children.Add(limitRows);
        ExecutionAllowShort.Checked += (_, _) => UpdateExecutionPresentation();
        ExecutionAllowShort.Unchecked += (_, _) => UpdateExecutionPresentation();
        StackPanel riskSection = new();
        // The expander starts open so the limits are visible for review before arming.
        Expander limitsExpander = new()
        {
            Header = "Account limits · review before arming",
            Content = risk,
            IsExpanded = true,
            Margin = new Thickness(0, 0, 0, 10)
        };
        ExecutionRiskLimitsExpander = limitsExpander;
        IntegrationControls.Identify(ExecutionRiskLimitsExpander, "ExecutionRiskLimits");
        riskSection.Children.Add(ExecutionRiskLimitsExpander);
        IntegrationControls.Identify(_executionRiskReadiness, "ExecutionRiskReadiness");
        StudioTheme.Bind(_executionRiskReadiness, TextBlock.ForegroundProperty, "Studio.Muted");
        riskSection.Children.Add(_executionRiskReadiness);
        WrapPanel actions = new()
        {
            Margin = new Thickness(0, 12, 0, 12)
        };
        ExecutionRiskReconcileButton = ExecutionButton("Reconcile account", "ExecutionRiskReconcile",
            ReconcileExecutionCoreAsync, false);
        ArmExecutionButton = ExecutionButton("Arm account limits", "ExecutionArm", ConfirmArmAsync, true);
        // If no session exists, `RequireExecution` throws instead of letting the button act on
        // nothing.
        DisarmExecutionButton = ExecutionButton("Disarm account", "ExecutionDisarm", async () =>
            await RequireExecution().DisarmAsync(), false);
        actions.Children.Add(ExecutionRiskReconcileButton);
        actions.Children.Add(ArmExecutionButton);
        actions.Children.Add(DisarmExecutionButton);
        riskSection.Children.Add(actions);
        ToolTipService.SetShowOnDisabled(ArmExecutionButton, true);
        riskSection.Children.Add(Label("Arming applies these limits to this account's strategies and manual orders. It does not start a strategy. Disarming stops every strategy in this account and blocks new submissions; existing broker orders remain until cancelled in Orders.",
            11, null, Muted));
        return new ScrollViewer { Content = Card(riskSection), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
    /// <summary>
    /// Lays out five rows: the title, the positions grid (the only star row, so it takes the spare
    /// height), a usage hint, the position action status and the entry status. The grid is then
    /// handed to `BuildExecutionPositionLegs`, which wraps it.
    /// </summary>
    private FrameworkElement BuildExecutionAccount()
    {
        Grid positions = Rows(GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto);
        At(positions, Label("Open positions", 17, FontWeights.SemiBold), 0);
        Column(ExecutionPositionsGrid, "Entry time", nameof(ExecutionPositionRow.EntryTimeUtc));
        // Column 0 is the entry time column added just above. Its fixed width keeps full UTC
        // timestamps readable.
        ExecutionPositionsGrid.Columns[0].Width = 220;
        ExecutionPositionsGrid.Columns[0].MinWidth = 210;
        Column(ExecutionPositionsGrid, "Symbol", nameof(ExecutionPositionRow.Symbol));
        Column(ExecutionPositionsGrid, "Side", nameof(ExecutionPositionRow.Side));
        Column(ExecutionPositionsGrid, "Quantity", nameof(ExecutionPositionRow.Quantity));
        Column(ExecutionPositionsGrid, "AveragePrice", nameof(ExecutionPositionRow.AveragePrice));
        Column(ExecutionPositionsGrid, "Mark", nameof(ExecutionPositionRow.Mark));
        Column(ExecutionPositionsGrid, "MarketValue", nameof(ExecutionPositionRow.MarketValue));
        Column(ExecutionPositionsGrid, "PnL", nameof(ExecutionPositionRow.RoundedUnrealizedPnl));
        // `[^1]` picks the most recently added column, which is the PnL column.
        DataGridTextColumn pnlColumn = (DataGridTextColumn)ExecutionPositionsGrid.Columns[^1];
        // PnL is shown from the rounded value with two decimals and invariant culture, so 12.3
        // prints as "12.30" whatever the user's locale.
        pnlColumn.Binding = new Binding(nameof(ExecutionPositionRow.RoundedUnrealizedPnl)) { StringFormat = "F2", ConverterCulture = CultureInfo.InvariantCulture };
        // Sorting uses the unrounded value, so two rows that both display "0.00" still sort by
        // their real PnL.
        pnlColumn.SortMemberPath = nameof(ExecutionPositionRow.UnrealizedPnl);
        // NaN height lets the grid size from its star row, while MinHeight keeps at least 120
        // pixels for rows.
        ExecutionPositionsGrid.Height = double.NaN;
        ExecutionPositionsGrid.MinHeight = 120;
        At(positions, ExecutionPositionsGrid, 1);
        At(positions, Label("Right-click one row to close or set a target net quantity. Ctrl-click or Shift-click multiple rows to close the selected positions. Entry time is the earliest broker-reported open leg in the net position’s direction. Opposing legs may remain until broker netting. Unknown times remain blank.",
            11, null, Muted), 2);
        ExecutionPositionActionStatus.Margin = new Thickness(0, 4, 0, 0);
        At(positions, ExecutionPositionActionStatus, 3);
        // A new account may have useful broker capacity while local strategy startup, order entry,
        // or account risk is unavailable. Keep those reasons visible on this page rather than
        // forcing the operator to return to Connection.
        StudioTheme.Bind(_executionEntryStatus, TextBlock.ForegroundProperty, "Studio.Muted");
        _executionEntryStatus.Margin = new Thickness(0, 4, 0, 0);
        At(positions, _executionEntryStatus, 4);
        return BuildExecutionPositionLegs(positions);
    }
    /// <summary>
    /// Builds the intent journal grid with a timestamp column, identifier, kind, symbol, status and
    /// error columns, plus a diagnostic column. The reconciliation panel is placed below the grid.
    /// </summary>
    private FrameworkElement BuildExecutionJournal()
    {
        Grid intents = Rows(GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto);
        At(intents, Label("Local order intents and acknowledgements", 17, FontWeights.SemiBold), 0);
        Column(ExecutionIntentsGrid, "Requested time", nameof(ExecutionIntent.RecordedUtc));
        ExecutionIntentsGrid.Columns[0].Width = 240;
        ExecutionIntentsGrid.Columns[0].MinWidth = 220;
        // The timestamp column sorts explicitly by `RecordedUtc`, so ordering follows the time
        // value.
        ExecutionIntentsGrid.Columns[0].SortMemberPath = nameof(ExecutionIntent.RecordedUtc);
        foreach (string column in new[] { nameof(ExecutionIntent.LocalOrderId), nameof(ExecutionIntent.Kind) })
            Column(ExecutionIntentsGrid, column, column);
        // A nested binding path reads the symbol from each intent's `Order`.
        Column(ExecutionIntentsGrid, "Symbol", nameof(ExecutionIntent.Order) + "." + nameof(ExecutionOrder.Symbol));
        foreach (string column in new[] { nameof(ExecutionIntent.BrokerOrderId), nameof(ExecutionIntent.Status), nameof(ExecutionIntent.ErrorCode) })
            Column(ExecutionIntentsGrid, column, column);
        // Complete warnings are diagnostic, not table data. Keep them available without adding
        // another row and allowing them to displace the operational add-order/report controls.
        Style diagnosticText = new(typeof(TextBlock));
        diagnosticText.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        // The tooltip uses the same converter as the cell, so a trimmed diagnostic can still be
        // read in full on hover.
        diagnosticText.Setters.Add(new Setter(ToolTipProperty, new Binding(".") { Converter = ExecutionIntentDiagnosticConverter.Instance }));
        // Binding to "." passes the whole intent to the converter rather than a single property.
        // The star width of 3 gives this column most of the spare width.
        ExecutionIntentsGrid.Columns.Add(new DataGridTextColumn { Header = "Diagnostic", Binding = new Binding(".") { Converter = ExecutionIntentDiagnosticConverter.Instance }, Width = new DataGridLength(3, DataGridLengthUnitType.Star), MinWidth = 240, ElementStyle = diagnosticText });
        // Every text column becomes OneTime. Cells read their values once when a row is created,
        // so later changes to the same intent object show only after the rows are rebuilt.
        foreach (var c in ExecutionIntentsGrid.Columns.OfType<DataGridTextColumn>())
            if (c.Binding is Binding binding) binding.Mode = BindingMode.OneTime;
        ExecutionIntentsGrid.Height = double.NaN;
        ExecutionIntentsGrid.MinHeight = 120;
        At(intents, ExecutionIntentsGrid, 1);
        At(intents, BuildExecutionReconciliationPanel(), 2);
        return intents;
    }
    /// <summary>
    /// Swaps the hosted page and restyles every tab so that only the current one uses the accent
    /// brushes.
    /// </summary>
    public void ShowExecutionPage(ExecutionWorkspacePage page)
    {
        // Risk is not shown as its own page; fall back to the connection workflow.
        if (page == ExecutionWorkspacePage.Risk) page = ExecutionWorkspacePage.Connection;
        CurrentExecutionPage = page;
        _executionPageHost.Content = _executionPages[page];
        // The log is re-rendered only when it has been marked dirty, so repeated visits to the Log
        // page do not rebuild unchanged text.
        if (page == ExecutionWorkspacePage.Log && _executionLogDirty)
        {
            RenderExecutionLog();
        }
        if (page is ExecutionWorkspacePage.Account or ExecutionWorkspacePage.History)
        {
            // The snapshot is null when no session exists, and the refresh receives that null as
            // is.
            QueueAutomaticPositionHistoryRefresh(_execution?.Snapshot);
        }
        foreach (var (item, tab) in _executionTabs)
        {
            StudioTheme.Bind(tab, Control.BackgroundProperty, item == page ? "Studio.AccentSoft" : "Studio.Surface");
            StudioTheme.Bind(tab, Control.ForegroundProperty, item == page ? "Studio.Accent" : "Studio.Text");
        }
    }
    /// <summary>
    /// Reloads the strategy list from the session and tries to restore the previous selection by
    /// key.
    /// </summary>
    public void RefreshExecutionStrategies()
    {
        // An execution tab may have no strategy/source picker. Redrawing
        // this page on a strategy-session or activation event must not clone its trusted source.
        if (ExecutionStrategySelector is null) return;
        // Remembers the current key, because replacing ItemsSource clears the selection.
        string? selected = (ExecutionStrategySelector.SelectedItem as ExecutionStrategyChoice)?.Key;
        _executionStrategies = _session.GetExecutionStrategies();
        // While this flag is set, `SelectExecutionStrategy` returns at once, so rebuilding the
        // list does not reset the acknowledgement or the parameters.
        _updatingExecutionStrategies = true;
        try
        {
            ExecutionStrategySelector.ItemsSource = _executionStrategies
                .Select(x => new ExecutionStrategyChoice(x.Key, $"{x.LogicalName} · {x.StrategyType}"))
                .ToArray();
            ExecutionStrategySelector.SelectedItem = ExecutionStrategySelector.Items.Cast<ExecutionStrategyChoice>()
                .FirstOrDefault(x => x.Key == selected);
        }
        finally { _updatingExecutionStrategies = false; }
        // The selection handler runs once, after the flag is cleared, and only if the key changed.
        // For example, if "A" was selected and is gone from the new list, the key becomes null and
        // the handler shows the "Validate a strategy" message. If nothing was selected before or
        // after, it is not called.
        if (selected != (ExecutionStrategySelector.SelectedItem as ExecutionStrategyChoice)?.Key)
            SelectExecutionStrategy();
        UpdateExecutionPresentation();
    }
    /// <summary>
    /// Applies a new source to the selected instance: it clears the trust acknowledgement, writes
    /// the source's default parameters as JSON, points the instance at the source with the "Default
    /// values" set, rebuilds the form and captures the instance.
    /// </summary>
    private void SelectExecutionStrategy()
    {
        if (_updatingExecutionStrategies) return;
        // Do not clone the previously selected source's defaults while restoring a different
        // persisted market. That creates an unsaved start blocker and a false dirty state.
        if (_loadingExecutionInstance) return;
        // A newly selected source or refreshed parameters must be explicitly reacknowledged.
        ExecutionTrustedCodeAcknowledgement.IsChecked = false;
        ExecutionStrategySource? source = SelectedExecutionSource();
        // With no matching source, only the message changes, and the parameters and the instance
        // stay as they were.
        if (source is null)
        {
            _executionSource.Text = "Validate a strategy in Strategies to make its exact source available here.";
            return;
        }
        ExecutionParametersEditor.Text = JsonSerializer.Serialize(ExecutionParameterDefaults(source), Json);
        // Bind the clone to its execution-source snapshot immediately so it cannot silently
        // inherit the parameter set selected for a backtest.
        if (_selectedExecutionInstance is { } selectedInstance)
        {
            selectedInstance.SourceKey = source.Key;
            selectedInstance.ParameterSetName = "Default values";
        }
        RebuildExecutionParameterForm();
        CaptureExecutionInstance();
        _executionSource.Text = $"{source.LogicalName} · {source.StrategyType}\nValidated snapshot {source.Key}";
        UpdateExecutionPresentation();
    }
    /// <summary>
    /// Returns null when nothing is selected or when the selected key is no longer in
    /// `_executionStrategies`.
    /// </summary>
    private ExecutionStrategySource? SelectedExecutionSource() =>
        _executionStrategies.FirstOrDefault(x => x.Key == (ExecutionStrategySelector.SelectedItem as ExecutionStrategyChoice)?.Key);
    private ExecutionSession RequireExecution() => _execution ??
        throw new InvalidOperationException("Connect to an identified broker account first.");
    /// <summary>
    /// Before the try block, it rejects unsupported providers, a tab that already holds a live or
    /// cleanup-failed connection, and Live mode without acknowledgement. None of these rejections
    /// reaches the cleanup in the catch block.
    /// </summary>
    private async Task ConnectExecutionCoreAsync()
    {
        if (!IsExecutionProviderSupported(SelectedExecutionBroker))
        {
            throw new ExecutionException("ProviderUnavailable", UnsupportedExecutionProviderMessage(SelectedExecutionBroker));
        }
        // A failed-cleanup connection remains visible as its own tab state. Do not let ordinary
        // retry choose a sibling session, create another credential prompt, or misrepresent the
        // retained broker exposure as a new disconnected connection.
        if (HasExecutionConnectionCleanupFailure || _execution?.Snapshot.State is ({} state and not ExecutionState.Disconnected))
        {
            throw new ExecutionException("Connection", "This tab already has a broker connection. Use Reconcile account, or Disconnect before starting another connection.");
        }
        if (ExecutionEnvironmentSelector.SelectedItem is BrokerEnvironment.Live && ExecutionLiveAcknowledgement.IsChecked != true)
            throw new ExecutionException("LiveAcknowledgement", "Acknowledge that Live mode can place real orders before connecting.");
        ExecutionConnection connection = ReadValidatedExecutionConnection();
        // For non-IBKR providers the journal scope is demanded here. For IBKR it waits until after
        // currency detection, because the connection's currency may change first.
        if (connection.Provider != BrokerProvider.InteractiveBrokers) DemandExecutionSetupJournalScope(connection);
        // IBKR is authenticated by an already-running/logged-in Client Gateway, not by an API key.
        string credential = ResolveExecutionCredential(ExecutionCredentialEditor.Password);
        // Reserve this tab's identity, but do not make it durable until its selected
        // adapter has supplied its capability-confirmed account scope.
        bool brokerConnected = false;
        try
        {
        if (connection.Provider == BrokerProvider.InteractiveBrokers && credential.Length != 0)
            throw new ArgumentException("IBKR uses the external gateway session; leave the credential empty.");
        // A non-IBKR credential must be non-blank, at most 16,384 characters and free of control
        // characters.
        if (connection.Provider != BrokerProvider.InteractiveBrokers
            && (string.IsNullOrWhiteSpace(credential) || credential.Length > 16_384 || credential.Any(char.IsControl)))
        {
            throw new ExecutionException("Credential", "Enter a valid access token or API key for the selected broker and environment.");
        }
        if (_execution is not null)
        {
            // The old session is detached and cleared before disposal. If disposal throws,
            // `_execution` is already null, so the catch below does not try to disconnect it.
            ExecutionSession old = _execution;
            old.Changed -= OnExecutionChanged;
            _execution = null;
            try { await old.DisposeAsync(); }
            catch { throw new ExecutionException("ConnectionDisposal", "The previous disconnected adapter reported an error during final disposal. Its session has been released. Retry Connect; if this repeats, close Studio normally and report this error."); }
        }
        OwnerWindow.ReserveExecutionAccount(this, connection);
        BeginExecutionConnectionAttempt();
        // Only the password box is cleared here. The local `credential` keeps the value for the
        // rest of the connect sequence.
        ExecutionCredentialEditor.Clear();
        IExecutionBroker broker = _executionBrokerFactory(connection.Provider);
        try
        {
            // A broker that can discover its account currency overrides the typed currency. The
            // editor is updated with `_loadingExecutionProfile` set and then restored to its
            // earlier value, so the write is treated as loading rather than as a user edit.
            if (broker is IExecutionAccountCurrencyDiscovery accountCurrencyDiscovery)
            {
                _executionStatus.Text = "Detecting IBKR account currency...";
                string detectedCurrency = await accountCurrencyDiscovery.GetAccountCurrencyAsync(
                    new ExecutionDiscoveryContext(connection.Provider, connection.Environment, connection.AccountKey, connection.ClientKey, connection.Currency),
                    credential, _executionConnectCancellation.Token);
                _executionConnectCancellation.Token.ThrowIfCancellationRequested();
                connection = connection with { Currency = detectedCurrency };
                bool loading = _loadingExecutionProfile;
                try { _loadingExecutionProfile = true; ExecutionCurrencyEditor.Text = detectedCurrency; }
                finally { _loadingExecutionProfile = loading; }
                ClearExecutionInputError(ExecutionCurrencyEditor);
            }
            else if (connection.Provider == BrokerProvider.InteractiveBrokers)
            {
                // IBKR without discovery takes the currency from the editor, trimmed.
                connection = connection with { Currency = ExecutionCurrencyEditor.Text.Trim() };
            }
            if (connection.Provider == BrokerProvider.InteractiveBrokers) DemandExecutionSetupJournalScope(connection);
            // The session receives a callback that demands online authorization for whichever
            // environment the connection asks to use.
            _execution = _session.CreateExecutionSession(broker, _executionClock,
                connectionToAuthorize => OwnerWindow.DemandOnlineExecutionAuthorization(connectionToAuthorize.Environment),
                ActiveExecutionJournalScopeId, storageAvailable: true);
        }
        catch
        {
            // Disposal errors are swallowed so that `throw;` rethrows the original failure with
            // its stack.
            try { await broker.DisposeAsync(); }
            catch { }
            throw;
        }
        _execution.Changed += OnExecutionChanged;
        ResetLiveFeedHistory();
        await _execution.ConnectAsync(connection, credential, _executionConnectCancellation.Token);
        // From here on, later failures such as profile save, market source attachment or
        // reconciliation skip the disconnect in the catch block. The broker connection is kept.
        brokerConnected = true;
        _executionDiscoveryCredential = credential;
        HydrateRestoredExecutionInstruments();
        EndExecutionConnectionAttempt();
        UpdateExecutionPresentation();
        // Connected broker discovery has captured the true account scope and currency;
        // only now does a returning tab have a durable key to safely prefill.
        SaveConnectedExecutionProfile(credential);
        OwnerWindow.SaveExecutionWorkspaceLayout();
        await AttachSelectedLiveMarketSourceAsync();
        RequestRememberedSaxoSession();
        await ReconcileExecutionCoreAsync();
        _executionTimer.Start();
        }
        catch (Exception error)
        {
            // A failed connect may leave a partially initialized adapter. The same session
            // instance must close it before UI retry. Fail closed if that reset cannot complete;
            // the tab then keeps its account reservation rather than allowing a second instance
            // to reuse the same provider.
            if (!brokerConnected && error is ExecutionException cleanupError) ObserveExecutionCredentialFailure(cleanupError);
            // Only a session that did not finish connecting is disconnected here. If that
            // disconnect fails, the cleanup-failure flag is set, which blocks later Connect calls
            // and keeps `ConnectingAccount` in the finally block.
            if (!brokerConnected && _execution is { } partialSession)
            {
                try { await partialSession.DisconnectAsync(); }
                catch
                {
                    HasExecutionConnectionCleanupFailure = true;
                    throw new ExecutionException("ConnectionCleanup", "The connection failed and its transport could not finish disconnecting. This tab retains the broker connection reservation. Choose Disconnect here to retry cleanup before editing or using this broker in another tab.");
                }
            }
            // A cancellation that the user did not request, on a token that is already cancelled,
            // is reported as the 45-second timeout. Other errors are rethrown unchanged.
            if (error is OperationCanceledException && !_executionConnectCancelledByUser && _executionConnectCancellation?.IsCancellationRequested == true)
            {
                throw new ExecutionException("Timeout", "The connection attempt exceeded its 45-second limit. Check the network, broker environment and account identifiers, then retry.");
            }
            throw;
        }
        finally { credential = ""; EndExecutionConnectionAttempt(); if (!HasExecutionConnectionCleanupFailure) ConnectingAccount = null; OwnerWindow.UpdateExecutionWorkspaceHeaders(); }
    }
}
