/*
 * Manages the account instrument catalogue in the execution tab and queues automatic
 * position-history refreshes. The editor's JSON text holds the staged catalogue: each edit
 * re-parses it into grid rows, and button states, the summary and the lock messages are worked out
 * from that text and the presentation snapshot. Discovery methods capture a context from the
 * editor fields and check it again before credentials are handed out or instruments are added, so
 * a finder cannot write into a tab whose account has since changed. `_instrumentControlsReady`
 * stays false until the controls are built, and refreshes do nothing until then.
 */
using WelviTor.Execution;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
    /// <summary>
    /// Returns null unless a connection and a complete broker view exist. Positions are sorted by
    /// symbol and fills by id, both ordinally, before serializing, so the same data in any order
    /// gives the same string. Positions contribute symbol and quantity, and fills contribute id,
    /// symbol and timestamp.
    /// </summary>
    private static string? PositionHistoryFingerprint(ExecutionSnapshot? snapshot)
    {
        var connection = snapshot?.Connection;
        var broker = snapshot?.Broker;
        return connection is null || broker is null || !broker.Complete ? null :
            JsonSerializer.Serialize(new
            {
                connection = ExecutionConnectionIdentity.CanonicalJson(connection),
                positions = broker.Positions.OrderBy(position => position.Symbol, StringComparer.Ordinal)
                    .Select(position => new { symbol = position.Symbol, quantity = position.Quantity }),
                fills = broker.Fills.OrderBy(fill => fill.FillId, StringComparer.Ordinal)
                    .Select(fill => new { id = fill.FillId, symbol = fill.Symbol, at = fill.TimestampUtc })
            });
    }

    /// <summary>
    /// Returns early when the tab is hidden, not on Account or History, already queued or busy,
    /// closed, or the state is null, Disconnected or Connected. It then applies the retry cooldown
    /// and the fingerprint-based need check before scheduling anything.
    /// </summary>
    private void QueueAutomaticPositionHistoryRefresh(ExecutionSnapshot? snapshot)
    {
        if (!IsVisible || CurrentExecutionPage is not (ExecutionWorkspacePage.Account or ExecutionWorkspacePage.History) ||
            _executionHistoryRefreshQueued || _executionHistoryBusy || _executionBusy || _liveFeedBusy || _executionClosed ||
            snapshot?.State is null or ExecutionState.Disconnected or ExecutionState.Connected ||
            PositionHistoryFingerprint(snapshot) is not { } currentFingerprint) return;
        // Uses the injected clock when set, otherwise the system clock.
        var now = (_executionClock ?? TimeProvider.System).GetUtcNow();
        if (PositionHistoryRetryCoolingDown(snapshot, now) ||
            !NeedsPositionHistoryRefresh(snapshot, currentFingerprint, now)) return;
        // Ensures only one dispatcher callback is pending at a time, because the guard above
        // returns while this flag is set.
        _executionHistoryRefreshQueued = true;
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // Cleared before the re-checks, so a later snapshot can queue again even if this
            // callback returns without refreshing.
            _executionHistoryRefreshQueued = false;
            if (_executionClosed || !IsVisible ||
                CurrentExecutionPage is not (ExecutionWorkspacePage.Account or ExecutionWorkspacePage.History)) return;
            // Re-reads the live snapshot rather than the captured one, because state may have
            // changed while the callback waited at Background priority.
            var current = _execution?.Snapshot;
            if (PositionHistoryFingerprint(current) is not { } fresh) return;
            var freshNow = (_executionClock ?? TimeProvider.System).GetUtcNow();
            if (!PositionHistoryRetryCoolingDown(current, freshNow) &&
                NeedsPositionHistoryRefresh(current, fresh, freshNow)) StartExecutionPositionHistoryRefresh();
        });
    }

    public DataGrid ExecutionInstrumentGrid { get; }
    public Button FindExecutionInstrumentButton { get; private set; } = null!;
    public Button ApplyExecutionInstrumentsButton { get; private set; } = null!;
    public Button RemoveExecutionInstrumentButton { get; private set; } = null!;
    public Expander ExecutionAdvancedMappings { get; private set; } = null!;
    public Task? InstrumentFinderTask { get; private set; }
    public ExecutionInstrumentFinderWindow? CurrentInstrumentFinder { get; private set; }
    /// <summary>
    /// True while a finder is being opened, or while either a finder window or a manual finder
    /// still exists.
    /// </summary>
    public bool IsInstrumentFinderOpen => _openingInstrumentFinder || CurrentInstrumentFinder is not null ||
        _manualInstrumentFinder is not null;

    /// <summary>
    /// A running strategy blocks editing unless appending to it is allowed, which requires a
    /// Lightspeed connection that can configure instruments.
    /// </summary>
    public bool CanEditExecutionInstruments => !_executionBusy && !_executionClosed &&
        !_openingInstrumentFinder && !HasExecutionConnectionCleanupFailure &&
        (PresentationSnapshot?.StrategyRunning != true || CanAppendRunningExecutionInstruments) &&
        HasEditableExecutionInstrumentState;

    internal bool CanAppendRunningExecutionInstruments =>
        PresentationSnapshot is { StrategyRunning: true, Connection.Provider: BrokerProvider.Lightspeed } &&
        (_execution?.CanConfigureInstruments ?? false);

    /// <summary>
    /// Editable when there is no execution, the presentation state is Disconnected, or the
    /// execution reports that instruments can be configured.
    /// </summary>
    private bool HasEditableExecutionInstrumentState =>
        _execution is null || PresentationSnapshot.State == ExecutionState.Disconnected ||
        _execution.CanConfigureInstruments;

    /// <summary>
    /// The first matching condition wins, so the order sets which message is shown when several
    /// apply. The last message is the fallback when none of the listed conditions holds.
    /// </summary>
    internal string? ExecutionInstrumentCatalogueLockReason =>
        _executionClosed ? "This account tab has closed. Open its current strategy row." :
        HasExecutionConnectionCleanupFailure ? "Finish disconnecting this account before changing its catalogue." :
        _executionBusy || _liveFeedBusy || IsInstrumentFinderOpen ? "Finish or cancel the pending account or instrument operation." :
        PresentationSnapshot?.StrategyRunning == true || PresentationSnapshot is
            { State: ExecutionState.Faulted, DirectTrading: false }
            ? "Stop all strategies on this account before changing the catalogue." :
        PresentationSnapshot is
            { State: ExecutionState.Connected } && _execution?.CanConfigureInstruments == false
            ? "No strategy is running. Account reconciliation failed. Choose Retry reconciliation in Instruments or Reconcile account in Connection. If the broker connection was lost, disconnect and reconnect." :
        !CanConnectSelectedExecutionProvider
            ? "This broker is reserved by another account tab. Disconnect it there before changing this tab's catalogue."
            : "The originating account or strategy changed. Close this popup and open its Instruments cell again.";

    /// <summary>
    /// Event handlers are attached before `_instrumentControlsReady` is set, so setting the editor
    /// to "[]" earlier neither triggers nor performs a refresh. The final call fills the grid once
    /// everything exists.
    /// </summary>
    private void BuildExecutionInstrumentControls(StackPanel body)
    {
        _executionMappingsLabel = Label("Account instrument catalogue", 13, FontWeights.SemiBold);
        body.Children.Add(_executionMappingsLabel);
        body.Children.Add(Label("Find broker contracts, then Apply instruments to the connected account. Select each strategy's instruments above. The account connection does not require instruments.", 11, null, Muted));
        ExecutionInstrumentGrid.MinHeight = 105;
        ExecutionInstrumentGrid.MaxHeight = 235;
        ExecutionInstrumentGrid.SelectionMode = DataGridSelectionMode.Single;
        // Each tuple gives the column header, the `ExecutionInstrument` property it binds to, and
        // a star width relative to the others.
        foreach (var (header, path, width) in new[] {
            ("Strategy symbol", "Symbol", 1.2), ("Broker symbol", "BrokerSymbol", 1.3), ("Product", "AssetType", 1.4),
            ("Broker ID", "BrokerInstrumentId", 1.0), ("Currency", "Currency", 0.8), ("Exchange", "Exchange", 1.0),
            ("Expiry", "ContractExpiry", 1.0), ("Base tick size", "PriceTickSize", 1.0)
        })
            ExecutionInstrumentGrid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path),
                Width = new DataGridLength(width, DataGridLengthUnitType.Star),
                MinWidth = 75
            });
        body.Children.Add(ExecutionInstrumentGrid);
        _executionInstrumentSummary.Margin = new Thickness(0, 5, 0, 8);
        _executionInstrumentSummary.FontSize = 11;
        IntegrationControls.Identify(_executionInstrumentSummary, "ExecutionInstrumentSummary");
        body.Children.Add(ErrorPresentation.Wrap(_executionInstrumentSummary, "ExecutionInstrumentSummary"));
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 9) };
        // The returned task is kept in `InstrumentFinderTask`, so callers can await the finder
        // flow.
        FindExecutionInstrumentButton = Button("Find instrument",
            "ExecutionFindInstrument", () => InstrumentFinderTask = OpenExecutionInstrumentFinderAsync());
        RemoveExecutionInstrumentButton = Button("Remove selected", "ExecutionRemoveInstrument", RemoveSelectedExecutionInstrument, false);
        // Only local parsing and validation run here. Success clears the last error code, and an
        // `ExecutionException` records its code and is shown in the status area.
        ValidateExecutionMappingsButton = Button("Validate instruments", "ExecutionValidateMappings", () =>
        {
            try
            {
                var rows = ReadValidatedExecutionMappings();
                LastExecutionErrorCode = null;
                _executionStatus.Text = $"{rows.Length} instrument(s) passed local validation. Broker access and current trading rules are checked during the broker workflow.";
            }
            catch (ExecutionException exception)
            {
                LastExecutionErrorCode = exception.Code;
                ErrorPresentation.Show(_executionStatus, exception, ErrorContext.Execution);
            }
        }, false);
        ApplyExecutionInstrumentsButton = Button("Apply instruments", "ExecutionApplyInstruments",
            () => ApplyExecutionInstrumentsAsync());
        actions.Children.Add(FindExecutionInstrumentButton);
        actions.Children.Add(RemoveExecutionInstrumentButton);
        actions.Children.Add(ValidateExecutionMappingsButton);
        actions.Children.Add(ApplyExecutionInstrumentsButton);
        body.Children.Add(actions);
        // Refuses when editing is locked or the live snapshot reports a running strategy.
        // Otherwise it resets the editor to an empty array, which refreshes the grid through
        // TextChanged.
        actions.Children.Add(Button("Clear staged catalogue", "ExecutionClearInstruments", () =>
        {
            if (!CanEditExecutionInstruments || _execution?.Snapshot.StrategyRunning == true)
                throw new ArgumentException("Stop all strategies before clearing instruments.");
            ExecutionInstrumentsEditor.Text = "[]";
        }, false));
        ExecutionInstrumentsEditor.Text = "[]";
        ExecutionInstrumentsEditor.Height = 125;
        // The advanced mappings expander starts collapsed. The guidance is built into a new panel
        // that is not added to the body.
        ExecutionAdvancedMappings = new Expander { Visibility = Visibility.Collapsed };
        BuildExecutionMappingGuidance(new StackPanel());
        // Every text change re-parses the whole catalogue, so the grid, choices and presentation
        // always follow the editor text.
        ExecutionInstrumentsEditor.TextChanged += (_, _) =>
        {
            RefreshExecutionInstrumentRows();
            UpdateExecutionPresentation();
        };
        ExecutionInstrumentGrid.SelectionChanged += (_, _) => RefreshExecutionInstrumentControls();
        _instrumentControlsReady = true;
        RefreshExecutionInstrumentRows();
    }

    /// <summary>
    /// Limits: at most 131072 characters (128 * 1024), at most 32 rows, and no null entries. The
    /// JSON literal "null" or an array such as "[null]" fails here. Every JsonException, including
    /// malformed JSON, becomes an "InstrumentMapping" ExecutionException. Parsed rows pass through
    /// `RestoreCatalogue` with the selected broker and the trimmed currency.
    /// </summary>
    private ExecutionInstrument[] ReadExecutionInstrumentRows()
    {
        try
        {
            if (ExecutionInstrumentsEditor.Text.Length > 128 * 1024) throw new JsonException();
            var rows = JsonSerializer.Deserialize<ExecutionInstrument[]>(ExecutionInstrumentsEditor.Text, Json);
            if (rows is null || rows.Length > 32 || rows.Any(x => x is null)) throw new JsonException();
            return LightspeedStockPriceRules.RestoreCatalogue(SelectedExecutionBroker,
                ExecutionCurrencyEditor.Text.Trim(), rows);
        }
        catch (JsonException)
        {
            throw new ExecutionException("InstrumentMapping",
                "The saved instrument catalogue cannot be read. Clear the staged catalogue and use Find instrument to add verified contracts again. The saved connection remains unchanged until explicitly saved.");
        }
    }

    /// <summary>
    /// On a read failure the grid is emptied and the error is shown in the summary. Control states
    /// are refreshed on both the success and the failure path.
    /// </summary>
    private void RefreshExecutionInstrumentRows()
    {
        if (!_instrumentControlsReady) return;
        try
        {
            var rows = ReadExecutionInstrumentRows();
            ExecutionInstrumentGrid.ItemsSource = rows;
            _executionInstrumentSummary.Text = rows.Length == 0
                ? "No instruments selected. Choose Find instrument to add a broker contract."
                : $"{rows.Length} of 32 instruments in this catalogue · stop all strategies before editing or applying changes.";
            RefreshExecutionInstrumentChoices();
            RefreshManualExecutionSymbols();
        }
        catch (ExecutionException exception)
        {
            ExecutionInstrumentGrid.ItemsSource = Array.Empty<ExecutionInstrument>();
            ErrorPresentation.Show(_executionInstrumentSummary, exception, ErrorContext.Execution);
        }
        RefreshExecutionInstrumentControls();
    }

    /// <summary>
    /// False when there is no saved connection. Otherwise it compares the saved connection with a
    /// copy holding the staged rows, and also compares the quote scope with the currently selected
    /// quote symbols. An unreadable staged catalogue counts as a pending change.
    /// </summary>
    private bool HasPendingExecutionInstrumentChanges
    {
        get
        {
            var saved = PresentationSnapshot?.Connection;
            if (saved is null) return false;
            try
            {
                var staged = saved with
                {
                    Instruments = ReadExecutionInstrumentRows(),
                };
                return !ExecutionConnectionIdentity.Equivalent(saved, staged) ||
                    !ExecutionConnectionIdentity.SameQuoteScope(saved,
                        saved with { QuoteSymbols = SelectedExecutionQuoteSymbols(null, null) });
            }
            catch (ExecutionException) { return true; }
        }
    }

    /// <summary>
    /// Find and Validate need editing allowed and a connectable provider. Remove also needs no
    /// running strategy and a selected row, and Apply also needs the execution to accept
    /// configuration. The editor turns read-only whenever these basic conditions fail.
    /// </summary>
    private void RefreshExecutionInstrumentControls()
    {
        if (!_instrumentControlsReady) return;
        CurrentInstanceInstrumentsWindow?.RefreshState();
        var available = CanEditExecutionInstruments && CanConnectSelectedExecutionProvider;
        FindExecutionInstrumentButton.IsEnabled = available;
        // For Lightspeed the button becomes a manual stock-entry action, because no contract
        // search is used for that broker.
        FindExecutionInstrumentButton.Content = SelectedExecutionBroker == BrokerProvider.Lightspeed
            ? "Add stock instrument" : "Find instrument";
        FindExecutionInstrumentButton.ToolTip = SelectedExecutionBroker == BrokerProvider.Lightspeed
            ? "Lightspeed does not provide a contract-search endpoint in this adapter. Enter a verified cash-stock mapping using the form."
            : "Search the selected broker's reference data using this tab's account and credential. No execution connection or order is created.";
        RemoveExecutionInstrumentButton.IsEnabled = available && PresentationSnapshot?.StrategyRunning != true &&
            ExecutionInstrumentGrid.SelectedItem is ExecutionInstrument;
        ValidateExecutionMappingsButton.IsEnabled = available;
        ApplyExecutionInstrumentsButton.IsEnabled = available && _execution?.CanConfigureInstruments == true;
        ExecutionInstrumentsEditor.IsReadOnly = !available;
        try
        {
            var rows = ReadExecutionInstrumentRows().Length;
            // For example, three readable rows that differ from the saved connection give "3
            // staged instruments · Apply instruments before reconciling this account."
            _executionInstrumentSummary.Text = rows == 0
                ? "No instruments selected. Choose Find instrument to add a broker contract."
                : HasPendingExecutionInstrumentChanges
                    ? $"{rows} staged instruments · Apply instruments before reconciling this account."
                    : $"{rows} of 32 instruments · stop all strategies before changing the account catalogue.";
        }
        catch (ExecutionException) { /* The panel already displays the validation error. */ }
    }

    /// <summary>
    /// The Saxo sign-in demand and the lock check run before any field is read, so a locked tab
    /// reports its lock reason instead of input errors.
    /// </summary>
    public ExecutionDiscoveryContext ReadExecutionDiscoveryContext()
    {
        // Trims the value, then requires 1 to 256 characters with no control characters.
        string Required(string value, string field)
        {
            value = value.Trim();
            if (value.Length is < 1 or > 256 || value.Any(char.IsControl))
                throw new ExecutionException("ConnectionInput", $"Enter the {field} before finding an instrument.");
            return value;
        }
        DemandSaxoSignInContext();
        if (!CanEditExecutionInstruments || !CanConnectSelectedExecutionProvider)
            throw new ExecutionException("InstrumentDiscovery", ExecutionInstrumentCatalogueLockReason);
        var account = Required(ExecutionAccountKeyEditor.Text, SelectedExecutionBroker == BrokerProvider.Saxo ? "Saxo AccountKey" : "broker account");
        var client = Required(ExecutionClientKeyEditor.Text, SelectedExecutionBroker == BrokerProvider.Saxo ? "Saxo ClientKey" : "client identifier");
        var currency = ExecutionCurrencyEditor.Text.Trim();
        // Requires exactly three characters A to Z, so "usd" or "US" is rejected.
        if (currency.Length != 3 || currency.Any(c => c is < 'A' or > 'Z'))
            throw new ExecutionException("ConnectionInput", "Enter the account currency as a three-letter uppercase code before finding an instrument.");
        if (ExecutionEnvironmentSelector.SelectedItem is not BrokerEnvironment environment)
            throw new ExecutionException("ConnectionInput", "Choose the broker environment before finding an instrument.");
        return new ExecutionDiscoveryContext(SelectedExecutionBroker, environment, account, client, currency);
    }

    /// <summary>
    /// Re-checks editability and compares the context with the current trimmed editor values. When
    /// a saved connection exists and the state is not null or Disconnected, the context must also
    /// match the saved values. Unlike `CanEditExecutionInstruments`, it does not check
    /// `_openingInstrumentFinder`, so that flag does not block these checks.
    /// </summary>
    public bool MatchesExecutionDiscoveryContext(ExecutionDiscoveryContext context) =>
        !_executionBusy && !_executionClosed && !HasExecutionConnectionCleanupFailure &&
        (PresentationSnapshot?.StrategyRunning != true || CanAppendRunningExecutionInstruments) &&
        HasEditableExecutionInstrumentState && CanConnectSelectedExecutionProvider &&
        context.Provider == SelectedExecutionBroker &&
        ExecutionEnvironmentSelector.SelectedItem is BrokerEnvironment environment &&
        context.Environment == environment &&
        context.AccountKey == ExecutionAccountKeyEditor.Text.Trim() &&
        context.ClientKey == ExecutionClientKeyEditor.Text.Trim() &&
        context.Currency == ExecutionCurrencyEditor.Text.Trim() &&
        (PresentationSnapshot?.State is null or ExecutionState.Disconnected ||
            PresentationSnapshot.Connection is not { } saved || context.Provider == saved.Provider &&
                context.Environment == saved.Environment && context.AccountKey == saved.AccountKey &&
                context.ClientKey == saved.ClientKey && context.Currency == saved.Currency);

    /// <summary>
    /// Uniqueness is checked against the instance window's catalogue when that window is open,
    /// otherwise against the tab's staged rows.
    /// </summary>
    internal string SuggestExecutionInstrumentAlias(ExecutionInstrument instrument) =>
        ExecutionInstrumentAliases.Suggest(instrument,
            CurrentInstanceInstrumentsWindow is { } instanceWindow ? instanceWindow.Catalogue : ReadExecutionInstrumentRows());

    /// <summary>
    /// Reading the context may throw before any window exists. The credential callback re-checks
    /// the context on every call. It returns the stored discovery credential when the execution can
    /// configure instruments, and otherwise resolves one from the password box. A staging callback
    /// is passed only when an instance instruments window is open.
    /// </summary>
    public ExecutionInstrumentFinderWindow CreateExecutionInstrumentFinder(IExecutionInstrumentDiscovery discovery)
    {
        var context = ReadExecutionDiscoveryContext();
        var window = new ExecutionInstrumentFinderWindow(this, discovery, context,
            () => !MatchesExecutionDiscoveryContext(context)
                ? throw new ExecutionException("InstrumentDiscovery", "The originating tab's account or broker changed. Close the finder and open it again for the current connection.")
                : (_execution?.CanConfigureInstruments ?? false)
                    ? _executionDiscoveryCredential
                    : ResolveExecutionCredential(ExecutionCredentialEditor.Password),
            CurrentInstanceInstrumentsWindow is null ? null : CurrentInstanceInstrumentsWindow.StageResolvedInstrument);
        // The Saxo session and the context are checked both before and after awaiting the token,
        // since either can change during the await. A token for a replaced session or a different
        // account is never returned.
        if (UsesSaxoSignIn && SaxoSignIn.Session is { } session)
            window.AsyncCredentialProvider = async token =>
            {
                DemandSaxoSignInContext();
                if (!ReferenceEquals(session, SaxoSignIn.Session) || !MatchesExecutionDiscoveryContext(context))
                    throw new ExecutionException("Auth", "The sign-in or account changed. Reopen the finder.");
                var accessToken = await session.GetAccessTokenAsync(token);
                DemandSaxoSignInContext();
                if (!ReferenceEquals(session, SaxoSignIn.Session) || !MatchesExecutionDiscoveryContext(context))
                    throw new ExecutionException("Auth", "The sign-in or account changed. Reopen the finder.");
                return accessToken;
            };
        return window;
    }

    /// <summary>
    /// When an instance instruments window is open, staging is delegated to it and none of the
    /// checks below run here.
    /// </summary>
    public void AddExecutionInstrument(ExecutionDiscoveryContext context, ExecutionInstrument instrument)
    {
        if (CurrentInstanceInstrumentsWindow is { } instanceWindow)
        {
            instanceWindow.StageResolvedInstrument(context, instrument);
            return;
        }
        if (!MatchesExecutionDiscoveryContext(context))
            throw new ExecutionException("InstrumentDiscovery", "The originating connection changed or is no longer editable. Close the finder and resolve the instrument for the current account again.");
        var existing = ReadExecutionInstrumentRows();
        // With 31 existing rows the add succeeds and makes 32. With 32 existing rows it is
        // rejected.
        if (existing.Length >= 32)
            throw new ExecutionException("InstrumentMapping", "This tab already contains 32 instruments. Remove one before adding another.");
        if (existing.Any(x => x.Symbol == instrument.Symbol))
            throw new ExecutionException("InstrumentMapping", "This strategy symbol already exists in the tab. Choose a unique alias or remove its existing mapping.");
        // A broker contract counts as a duplicate only when both the broker instrument id and the
        // asset type match.
        if (existing.Any(x => x.BrokerInstrumentId == instrument.BrokerInstrumentId && x.AssetType == instrument.AssetType))
            throw new ExecutionException("InstrumentMapping", "This exact broker contract is already selected in the tab.");
        var rows = existing.Append(instrument).ToArray();
        // The whole catalogue is validated as a connection built from the discovery context before
        // the editor text changes.
        ExecutionProtocol.ValidateConnection(new(context.Provider, context.Environment,
            context.AccountKey, context.ClientKey, context.Currency, rows));
        // Setting the text raises TextChanged, which re-parses the rows and replaces the grid's
        // ItemsSource with a new array.
        ExecutionInstrumentsEditor.Text = JsonSerializer.Serialize(rows, Json);
        // Relies on that handler having already run, so `ItemsSource` is the new array and its
        // last element is the added instrument.
        ExecutionInstrumentGrid.SelectedItem = ((ExecutionInstrument[])ExecutionInstrumentGrid.ItemsSource!).Last();
        _executionStatus.Text = $"Added {instrument.Symbol} · {instrument.AssetType}. Choose Apply instruments to configure this connected account, then select the symbol for a strategy.";
    }
}
