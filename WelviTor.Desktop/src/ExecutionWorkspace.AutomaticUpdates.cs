/*
 * Applies validated strategy code to execution instances, configures the broker socket connection
 * and builds the live market-feed status text for the execution tab. Automatic updates happen in
 * three steps: CaptureAutomaticStrategyUpdates records each opted-in instance's fingerprint,
 * session, activation and state. ApplyAutomaticStrategyUpdateAsync then checks that snapshot twice
 * with AutomaticUpdateStillMatches, restarts running instances through the session and commits the
 * new setup via CommitAutomaticStrategyUpdate. The connection-type selector, port editor and
 * endpoint text keep one another in sync, using _updatingIbkrSocketConfiguration to stop feedback
 * loops. The feed properties combine the selected source, the session snapshot and the busy flags
 * into status and guidance text.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Globalization;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using WelviTor.Activation;
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
    /// <summary>
    /// Both Checked and Unchecked run the same two calls, so every toggle reapplies the choice and
    /// refreshes the controls. The cancel button uses a null-conditional call, so a click does
    /// nothing when no update holds a cancellation source.
    /// </summary>
    private void BuildAutomaticStrategyUpdates(StackPanel panel)
    {
        IntegrationControls.Check(ExecutionAutomaticUpdates, "Apply validated updates automatically", "ExecutionAutomaticUpdates");
        ExecutionAutomaticUpdates.ToolTip =
            "Validate C# / F5 applies matching named code to this instance. Running instances pause, cancel their own orders and resume after confirmation. Positions, parameters and instruments stay; private variables reinitialize.";
        panel.Children.Add(ExecutionAutomaticUpdates);
        ExecutionAutomaticUpdates.Checked += (_, _) => { ApplyAutomaticUpdatesChoice(); UpdateAutomaticUpdatesPresentation(); };
        ExecutionAutomaticUpdates.Unchecked += (_, _) => { ApplyAutomaticUpdatesChoice(); UpdateAutomaticUpdatesPresentation(); };
        CancelExecutionUpdateButton = Button("Cancel update · keep stopped", "ExecutionCancelUpdate", () => _strategyUpdateCancellation?.Cancel(), false);
        // Stays hidden until an update publishes a cancellation source;
        // UpdateAutomaticUpdatesPresentation switches it on and off.
        CancelExecutionUpdateButton.Visibility = Visibility.Collapsed;
        panel.Children.Add(CancelExecutionUpdateButton);
        panel.Children.Add(_strategyUpdateStatus);
    }
    private void UpdateAutomaticUpdatesPresentation()
    {
        // The button only exists after BuildAutomaticStrategyUpdates runs, so any earlier call
        // returns without touching the controls.
        if (CancelExecutionUpdateButton is null) return;
        // The checkbox can be changed only while the tab is open and an instance is selected.
        ExecutionAutomaticUpdates.IsEnabled = !_executionClosed && _selectedExecutionInstance is not null;
        CancelExecutionUpdateButton.Visibility = _strategyUpdateCancellation is null ? Visibility.Collapsed : Visibility.Visible;
        // Enabled only while a source exists and has not been cancelled. With no source the
        // comparison is null == false, which is false, so a second click after a cancel is
        // blocked.
        CancelExecutionUpdateButton.IsEnabled = _strategyUpdateCancellation?.IsCancellationRequested == false;
        // The draft being updated takes priority and is shown as "name · status". Otherwise the
        // selected instance's status appears, or nothing.
        _strategyUpdateStatus.Text = _strategyUpdateDraft is { } updated
            ? $"{updated.Name} · {updated.UpdateStatus}"
            : _selectedExecutionInstance?.UpdateStatus ?? "";
    }

    /// <summary>
    /// Serializes every setup field that defines what an instance runs. Symbols are sorted
    /// ordinally, so ["MSFT","AAPL"] and ["AAPL","MSFT"] give the same fingerprint. Trusted and
    /// UpdateStatus are left out, so changes to them do not invalidate a captured target.
    /// </summary>
    private static string AutomaticUpdateFingerprint(StrategyInstanceDraft d) =>
        JsonSerializer.Serialize(new
        {
            d.Name,
            d.SourceKey,
            d.ParametersJson,
            Symbols = d.Symbols.Order(StringComparer.Ordinal).ToArray(),
            d.Mode,
            d.BarSeconds,
            d.ParameterSetName
        });
    /// <summary>
    /// Runs before validation. CaptureExecutionInstance comes first so that pending control edits
    /// reach the draft before it is fingerprinted. The source key must match exactly, while the
    /// logical name is compared without regard to case.
    /// </summary>
    internal AutomaticUpdateTarget[] CaptureAutomaticStrategyUpdates(string validatedName)
    {
        CaptureExecutionInstance();
        var sources = _session.GetExecutionStrategies();
        return _executionInstances.Where(d => d.AutomaticUpdates && d.SourceKey is not null).Select(d =>
        {
            // The draft's current validated source must carry the validated logical name; the
            // strategy type is captured so a validation of another type in the same file is not
            // applied to this instance.
            var source = sources.FirstOrDefault(s => s.Key.Equals(d.SourceKey, StringComparison.Ordinal)
                                                     && s.LogicalName.Equals(validatedName, StringComparison.OrdinalIgnoreCase));
            // Drafts whose current source does not carry the validated name return null, and
            // OfType drops those nulls.
            if (source is null) return null;
            var live = _execution?.Snapshot.StrategyInstances.FirstOrDefault(s => s.Id == d.Id);
            // Live activation id and state are null when the session snapshot has no matching
            // instance. The session object is stored so a later check can require the very same
            // instance by reference.
            return new AutomaticUpdateTarget(this, d, AutomaticUpdateFingerprint(d), _execution!, live?.ActivationId, live?.State, source.StrategyType, source.Key);
        }).OfType<AutomaticUpdateTarget>().ToArray();
    }
    /// <summary>
    /// Every condition must still hold: tab open, draft still listed, still opted in, same session
    /// object, unchanged fingerprint, and identical activation id and state. A restart that gives a
    /// new activation id fails the check. An instance missing at capture and still missing compares
    /// null to null and passes.
    /// </summary>
    private bool AutomaticUpdateStillMatches(AutomaticUpdateTarget target)
    {
        var live = _execution?.Snapshot.StrategyInstances.FirstOrDefault(s => s.Id == target.Draft.Id);
        return !_executionClosed
               && _executionInstances.Contains(target.Draft)
               && target.Draft.AutomaticUpdates
               && ReferenceEquals(_execution, target.Session)
               && AutomaticUpdateFingerprint(target.Draft) == target.Fingerprint
               && live?.ActivationId == target.ActivationId
               && live?.State == target.State;
    }
    /// <summary>
    /// Returns "skipped", "applied", "cancelled" or "failed". If the validated key equals the
    /// captured one, the source did not change, so the method returns "skipped" without writing a
    /// status.
    /// </summary>
    internal async Task<string> ApplyAutomaticStrategyUpdateAsync(AutomaticUpdateTarget target, ExecutionStrategySource source)
    {
        var draft = target.Draft;
        if (source.Key == target.SourceKey) return "skipped";
        if (!AutomaticUpdateStillMatches(target) || source.StrategyType != target.StrategyType)
        {
            draft.UpdateStatus = "Update skipped: the instance, selected strategy type or automatic-update preference changed during validation.";
            UpdateAutomaticUpdatesPresentation();
            return "skipped";
        }
        // outcome starts as "failed", so a throw inside the action leaves it that way. entered
        // records whether RunExecutionActionAsync actually ran the lambda.
        var outcome = "failed";
        var entered = false;
        ExecutionTask = RunExecutionActionAsync(async () =>
        {
            entered = true;
            // Checked again because waiting for the action can let the instance or the preference
            // change after the first check. Throwing lets the action's error handling report it.
            if (!AutomaticUpdateStillMatches(target) || source.StrategyType != target.StrategyType)
                throw new ExecutionException("Strategy update", "The instance, selected strategy type or automatic-update preference changed. Validate again.");
            // The saved values are carried over to the new source's schema; values the new
            // schema does not declare are dropped.
            var parameters = UpdatedStrategyParameters(source, draft.ParametersJson);
            // Only an instance that was Running with a known activation when captured is
            // restarted. Every other state only gets its setup changed.
            if (target.State == ExecutionStrategyInstanceState.Running && target.ActivationId is not null)
            {
                // A running instance is stopped at its slot marker, its owned orders are cleaned up
                // and it restarts on the new source; the session refuses when the activation or
                // the source changed since capture.
                var values = JsonSerializer.Deserialize<Dictionary<string, string>>(parameters, Json) ?? new();
                // BarSeconds is parsed with the invariant culture before the try block. A
                // non-numeric value throws out of the lambda, leaving outcome "failed" and the
                // draft unchanged.
                var feed = new ExecutionMarketFeed(draft.Mode, int.Parse(draft.BarSeconds, CultureInfo.InvariantCulture));
                // The cancel button ("Cancel update · keep stopped") and turning automatic updates
                // off for this draft cancel the wait for cleanup; the instance then stays stopped
                // and the draft keeps its previous source.
                using var cancellation = new CancellationTokenSource();
                // Publishing the source and draft lets the cancel button and status line follow
                // this update. The finally block clears both.
                _strategyUpdateCancellation = cancellation; _strategyUpdateDraft = draft;
                draft.UpdateStatus = "Updating: stopping at the slot marker and cancelling this instance's own orders…";
                UpdateAutomaticUpdatesPresentation();
                try
                {
                    // The definition is a copy of the validated source with the carried-over
                    // parameters, plus a fresh array of the draft's symbols.
                    await _execution!.UpdateStrategyInstanceAsync(
                        new ExecutionStrategyInstanceDefinition(draft.Id, draft.Name, source with { Parameters = values }, draft.Symbols.ToArray(), feed),
                        target.SourceKey, target.ActivationId, cancellation.Token);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    outcome = "cancelled";
                    draft.UpdateStatus = "Update cancelled: the instance stays stopped. Review its orders, then start it when ready.";
                    return;
                }
                catch (Exception exception)
                {
                    // The action's own error handling shows the failure; the instance row keeps it.
                    draft.UpdateStatus = "Update failed: " + exception.Message;
                    throw;
                }
                finally
                {
                    // Runs on success, cancel and failure alike. It clears the fields before the
                    // using disposes the source, so the button never points at it afterwards.
                    _strategyUpdateCancellation = null; _strategyUpdateDraft = null;
                    UpdateAutomaticUpdatesPresentation();
                }
                // Reached only when the session call completes without an exception.
                draft.UpdateStatus = "Updated to the validated " + source.LogicalName + " and resumed.";
            }
            else draft.UpdateStatus = "Setup updated to the validated " + source.LogicalName + "; it runs at the next start.";
            // A stopped instance only has its setup updated; it uses the new source at its next
            // start. Trust is kept only when the parameters are unchanged.
            outcome = "applied";
            // Trust survives only when the carried-over JSON text equals the old text. For
            // example, a value dropped by the new schema changes the string and sets Trusted to
            // false; any textual difference counts, formatting included.
            CommitAutomaticStrategyUpdate(draft, source, parameters, draft.Trusted && parameters == draft.ParametersJson);
        }, false);
        await ExecutionTask;
        // The lambda never ran, so the action did not start, and the draft is told that the
        // account was busy.
        if (!entered) draft.UpdateStatus = "Update skipped: this account is busy. Validate again when its current operation finishes.";
        UpdateAutomaticUpdatesPresentation();
        // A run that never entered reports "skipped" whatever outcome holds.
        return entered ? outcome : "skipped";
    }
    /// <summary>
    /// The flag is restored to its earlier value rather than to false, so a commit made during an
    /// outer load leaves that load's flag set.
    /// </summary>
    private void CommitAutomaticStrategyUpdate(StrategyInstanceDraft draft, ExecutionStrategySource source, string parameters, bool trusted)
    {
        var loading = _loadingExecutionInstance;
        _loadingExecutionInstance = true;
        try { RefreshExecutionStrategies(); }
        finally { _loadingExecutionInstance = loading; }
        // Draft fields are written after the strategy list refresh, then the controls and rows are
        // synced. Persisting comes last, so the saved setup already contains the new source, name,
        // parameters and trust.
        draft.SourceKey = source.Key;
        draft.SourceName = $"{source.LogicalName} · {source.StrategyType}";
        draft.ParametersJson = parameters;
        draft.Trusted = trusted;
        SynchronizeStrategyDraftControls(draft);
        RefreshExecutionInstanceRows();
        PersistExecutionSetup();
    }

    public ComboBox IbkrConnectionTypeSelector { get; } = new();
    public TextBox IbkrPortEditor { get; } = new();
    /// <summary>
    /// True when the second item, the socket API, is selected.
    /// </summary>
    private bool UsesIbkrSocket => IbkrConnectionTypeSelector.SelectedIndex == 1;

    /// <summary>
    /// Three handlers link the selector, the port editor and the endpoint text. Changing the
    /// selector rewrites the endpoint, and that fires SyncIbkrEndpoint. SyncIbkrEndpoint sets the
    /// flag before writing back to the selector and port, which stops the loop.
    /// </summary>
    private void BuildIbkrSocketConfiguration(StackPanel body)
    {
        IbkrConnectionTypeSelector.ItemsSource = new[]
        {
            "Client Portal · Web API",
            "IB Gateway / TWS · socket API"
        };
        IbkrConnectionTypeSelector.SelectedIndex = 0;
        IntegrationControls.Identify(IbkrConnectionTypeSelector, "IbkrConnectionType");
        _ibkrSocketConfiguration = new WrapPanel();
        _ibkrSocketConfiguration.Children.Add(Field("IBKR connection", IbkrConnectionTypeSelector, 310));
        _ibkrSocketConfiguration.Children.Add(Field("Port", IbkrPortEditor, 120));
        body.Children.Add(_ibkrSocketConfiguration);
        IbkrConnectionTypeSelector.SelectionChanged += (_, _) =>
        {
            // Ignored while SyncIbkrEndpoint is writing the selector, so a URI the user typed is
            // not replaced with defaults, and ignored when another broker is selected.
            if (_updatingIbkrSocketConfiguration || SelectedExecutionBroker != BrokerProvider.InteractiveBrokers) return;
            var live = ExecutionEnvironmentSelector.SelectedItem is BrokerEnvironment environment && environment == BrokerEnvironment.Live;
            // Socket mode writes a loopback TCP endpoint whose port depends on whether the live
            // environment is selected. Web mode writes the default HTTPS API address. The client
            // key is reset to match, and the route is cleared for socket mode.
            ExecutionEndpointEditor.Text = UsesIbkrSocket ? "tcp://127.0.0.1:" + (live ? "4001" : "4002") + "/"
                : "https://localhost:5000/v1/api/";
            ExecutionClientKeyEditor.Text = UsesIbkrSocket ? "71" : "ClientPortalGateway";
            if (UsesIbkrSocket) ExecutionRouteEditor.Text = "";
            RefreshIbkrSocketConfiguration();
        };
        ExecutionEndpointEditor.TextChanged += (_, _) => SyncIbkrEndpoint();
        IbkrPortEditor.TextChanged += (_, _) =>
        {
            if (_updatingIbkrSocketConfiguration || SelectedExecutionBroker != BrokerProvider.InteractiveBrokers
                || !int.TryParse(IbkrPortEditor.Text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port)
                || port is < 1 or > 65535) return;
            if (Uri.TryCreate(ExecutionEndpointEditor.Text, UriKind.Absolute, out var endpoint))
                ExecutionEndpointEditor.Text = new UriBuilder(endpoint) { Port = port }.Uri.AbsoluteUri;
        };
    }
    private void SyncIbkrEndpoint()
    {
        // Any absolute URI is accepted. A "tcp" scheme selects the socket type and every other
        // scheme selects the web type.
        if (_updatingIbkrSocketConfiguration || SelectedExecutionBroker != BrokerProvider.InteractiveBrokers || !Uri.TryCreate(ExecutionEndpointEditor.Text, UriKind.Absolute, out var endpoint)) return;
        _updatingIbkrSocketConfiguration = true;
        try
        {
            // Changing SelectedIndex here fires SelectionChanged, which returns at once because
            // the flag is set.
            IbkrConnectionTypeSelector.SelectedIndex = endpoint.Scheme == "tcp" ? 1 : 0;
            IbkrPortEditor.Text = endpoint.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        finally { _updatingIbkrSocketConfiguration = false; }
        // Called after the flag is cleared, so the field layout matches the type that was just
        // selected.
        RefreshIbkrSocketConfiguration();
    }
    private void RefreshIbkrSocketConfiguration()
    {
        // Returns until the fields it toggles have been created.
        if (_ibkrSocketConfiguration is null || _executionClientField is null) return;
        var ibkr = SelectedExecutionBroker == BrokerProvider.InteractiveBrokers;
        _ibkrSocketConfiguration.Visibility = ibkr ? Visibility.Visible : Visibility.Collapsed;
        if (!ibkr) return;
        // The certificate field applies only to the web API and the client ID only to the socket
        // API. The route field is always hidden for this broker.
        _executionCertificateField.Visibility = UsesIbkrSocket ? Visibility.Collapsed : Visibility.Visible;
        _executionClientField.Visibility = UsesIbkrSocket ? Visibility.Visible : Visibility.Collapsed;
        _executionRouteField.Visibility = Visibility.Collapsed;
        SetExecutionFieldLabel(_executionEndpointField, ExecutionEndpointEditor,
            UsesIbkrSocket ? "Local gateway endpoint · socket API" : "Local gateway endpoint · HTTPS Web API",
            UsesIbkrSocket ? "Local TCP endpoint. Match the configured IB Gateway/TWS port." : "Client Portal HTTPS endpoint; this is a different protocol from the TWS socket API.");
        UpdateExecutionFieldLabels(BrokerProvider.InteractiveBrokers);
        _executionBrokerHelp.Text = UsesIbkrSocket ? IbkrSocketHelp
            : "Account currency is detected when you connect. IBKR Client Portal Gateway: start the gateway and complete browser sign-in. Use its HTTPS Web API port, usually 5000. This connection is separate from the IB Gateway/TWS socket API. Certificate verification remains enabled. Studio does not collect your IBKR password.";
    }
    private IbkrSocketOptions ReadIbkrSocketOptions()
    {
        if (!Uri.TryCreate(ExecutionEndpointEditor.Text.Trim(), UriKind.Absolute, out var endpoint)
            || endpoint.Scheme != "tcp" || endpoint.UserInfo.Length > 0 || endpoint.Query.Length > 0 || endpoint.Fragment.Length > 0
            || endpoint.AbsolutePath != "/") throw new ExecutionException("IbkrSocketEndpoint", "Enter a local socket endpoint such as tcp://127.0.0.1:4001/.");
        // The port comes from the port editor, not from the URI, and must lie between 1 and 65535.
        if (!int.TryParse(IbkrPortEditor.Text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
            throw new ExecutionException("IbkrSocketEndpoint", "Enter a port from 1 to 65535.");
        // The client ID must be plain digits with a value of at least 1; "0" and "-5" are both
        // rejected.
        if (!int.TryParse(ExecutionClientKeyEditor.Text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var client) || client < 1)
            throw new ExecutionException("IbkrSocketOptions", "Enter a positive, unused IBKR API client ID, for example 71.");
        var options = new IbkrSocketOptions(endpoint.Host, port, client, (BrokerEnvironment)ExecutionEnvironmentSelector.SelectedItem!, ExecutionAccountKeyEditor.Text.Trim());
        // The remaining checks (loopback host, account id, deadline) run in the IbkrSocketBroker
        // constructor, which every caller of this method reaches before connecting.
        return options;
    }

    public event Action? LiveDataFeedChanged;
    public Task? LiveDataFeedTask { get; private set; }
    public Button? LiveDataFeedButton { get; private set; }
    public LiveMarketSourceKind SelectedLiveMarketSource => _selectedLiveMarketKind;
    /// <summary>
    /// Uses the connected session's provider and falls back to the selected broker when no session
    /// exists. Exactly one provider makes this false.
    /// </summary>
    public bool SupportsConnectedBrokerFeed => (_execution?.ConnectionStatus.Provider ?? SelectedExecutionBroker) != BrokerProvider.Lightspeed;
    /// <summary>
    /// Priority order: an explicitly selected source (external or paused), then the broker's
    /// display data when the broker feed is supported, then the disconnected placeholder.
    /// </summary>
    public LiveMarketSnapshot CurrentLiveMarketSnapshot => _selectedMarketSource?.Snapshot
        ?? (SupportsConnectedBrokerFeed ? _execution?.DisplayMarketData : null)
        ?? LiveMarketSnapshot.DisconnectedBroker;
    public bool IsLiveFeedBusy => _liveFeedBusy;
    /// <summary>
    /// Selected means there is no separate source object and the kind is the connected broker.
    /// Paused keeps that kind but holds a PausedLiveMarketFeed.
    /// </summary>
    public bool IsBrokerLiveFeedSelected => _selectedMarketSource is null && _selectedLiveMarketKind == LiveMarketSourceKind.ConnectedBroker;
    public bool IsBrokerLiveFeedPaused => _selectedMarketSource is PausedLiveMarketFeed && _selectedLiveMarketKind == LiveMarketSourceKind.ConnectedBroker;
    /// <summary>
    /// Produced only when the session and its market data are both faulted while the supported
    /// broker feed is selected. An existing report on the status control is preferred; otherwise
    /// one is built from the last error code and diagnostic.
    /// </summary>
    public ErrorReport? BrokerLiveFeedError => SupportsConnectedBrokerFeed
        && IsBrokerLiveFeedSelected && PresentationSnapshot?.State == ExecutionState.Faulted
        && PresentationSnapshot.MarketData.State == LiveMarketState.Faulted
        ? ErrorPresentation.GetReport(_executionStatus) ?? ErrorRecovery.Describe(new ExecutionException(LastExecutionErrorCode ?? "Execution",
            PresentationSnapshot.Diagnostic ?? "Broker reconciliation failed."), ErrorContext.Execution, "Broker feed needs attention")
        : null;
    /// <summary>
    /// Guidance is chosen by precedence: unsupported provider, faulted while still streaming,
    /// faulted otherwise (split on whether instruments can still be configured), not connected, and
    /// finally a readiness step.
    /// </summary>
    public string BrokerLiveFeedSetupText
    {
        get
        {
            if (!SupportsConnectedBrokerFeed)
                return "Lightspeed Connect API does not supply market data. Select and connect an external feed for DOM, Chart and trading prices. Account balances, positions and order updates use the Lightspeed connection.";
            var snapshot = PresentationSnapshot;
            if (snapshot is { State: ExecutionState.Faulted, MarketData.State: LiveMarketState.Streaming })
                return "Trading is paused after an execution error. Broker observations remain available; review the Journal for order recovery and reconcile in Connection before restarting.";
            if (snapshot is { State: ExecutionState.Faulted })
            {
                if ((_execution?.CanConfigureInstruments ?? false) == false)
                    return "The broker session needs attention. Review the account error and resolve its cause before reconciling. If instrument editing remains locked, finish cleanup and reconnect the account. Selecting the feed again cannot resolve a broker error.";
                return "A required broker price request failed. Open a strategy's Instruments cell, review the selected instruments, choose Apply instruments. Reconcile account runs automatically. Unused catalogue contracts can stay. Prices may also be required for open positions, working orders or unresolved requests. Selecting the broker feed again cannot fix quote access.";
            }
            if (!HasConnectedExecutionBroker)
                return "Connect the broker account in Connection first. Its feed is selected by default; no second broker connection is required.";
            // With a null snapshot, the symbol-count test compares null with 0 and is false. The
            // chain then reaches the null-broker case unless instrument changes are pending.
            var readiness = snapshot?.RequiredQuoteSymbols.Length == 0 ? "Open a strategy's Instruments cell, select the contracts to quote, choose Apply instruments. Reconcile account runs automatically. Unused catalogue entries can stay."
                : HasPendingExecutionInstrumentChanges ? "Instrument changes are staged. Open Strategy, choose Apply instruments. Reconcile account runs automatically."
                : snapshot?.Broker is null ? "Instruments are applied. Choose Reconcile account and wait for the broker's quotes."
                : snapshot.Broker.Quotes.Length == 0 ? "No broker quotes are available. Check the instrument's market hours and this account's price access, then Reconcile account. A broker that supplies no quotes requires a supported external feed."
                : "The selected instruments use the existing broker connection. Prices appear in DOM and Chart as the broker supplies them.";
            // The prefix depends on whether the broker feed is selected, paused or neither, and
            // the readiness sentence follows it.
            return (IsBrokerLiveFeedSelected ? "Broker feed is already selected. No separate feed connection is needed. "
                : IsBrokerLiveFeedPaused ? "Broker observations are paused. Resume broker feed to use the existing account connection. "
                : "Choose Use broker feed to switch market observations back to the existing broker connection. ")
                + readiness;
        }
    }
    public SaxoMarketDataSession? SaxoMarketDataSession => _execution?.SaxoMarketDataSession;
    public async Task RequestSaxoRealtimeSessionAsync()
    {
        // The choice is remembered before the request, so it is kept even if the request throws.
        // The presentation refreshes only on success.
        RememberSaxoRealtimeSession(true);
        await RequireExecution().RequestSaxoRealtimeSessionAsync();
        RefreshLiveFeedPresentation();
    }
    /// <summary>
    /// Any state other than Disconnected counts, so a faulted session still has a connected broker.
    /// </summary>
    public bool HasConnectedExecutionBroker => _execution?.ConnectionStatus.Provider is { } broker
                                               && _execution.ConnectionStatus.State != ExecutionState.Disconnected;
    public bool HasConnectedLiveDataFeed => CurrentLiveMarketSnapshot.State is LiveMarketState.Streaming or LiveMarketState.Streaming;
    /// <summary>
    /// False while busy, closed, connected, direct trading or running a strategy. A null snapshot
    /// passes the state checks.
    /// </summary>
    public bool CanChangeLiveMarketSource => !_executionBusy && !_executionClosed && !_liveFeedClosed
        && PresentationSnapshot?.State is not (ExecutionState.Connected or ExecutionState.Connected)
        && PresentationSnapshot?.DirectTrading is not true && PresentationSnapshot?.StrategyRunning is not true;
    public string LiveDataFeedStatusText
    {
        get
        {
            if (!SupportsConnectedBrokerFeed && _selectedLiveMarketKind == LiveMarketSourceKind.ConnectedBroker)
                return "Market data unavailable from Lightspeed Connect API · Select an external market-data source in Data.";
            var snapshot = CurrentLiveMarketSnapshot;
            var source = snapshot.Kind == LiveMarketSourceKind.Databento
                ? $"Databento · {snapshot.Dataset} · {snapshot.Schema}" : "Connected broker feed";
            // The busy flag outranks the paused check, which outranks the snapshot's own state.
            var state = _liveFeedBusy ? "Changing feed…"
                : _selectedMarketSource is PausedLiveMarketFeed ? "Paused" : snapshot.State.ToString();
            var received = snapshot.LastReceivedUtc is { } observed
                ? $" · last received {FormatDisplayTime(observed, "yyyy-MM-dd HH:mm:ss zzz")}" : "";
            // Only sessions of at least eight characters are shown, cut to eight; for example
            // "abcdef1234" shows as "abcdef12".
            var session = snapshot.SessionId.Length >= 8 ? $" · session {snapshot.SessionId[..8]}" : "";
            // The quote count appears only while streaming. Quotes with an unknown trading status
            // add one of two notes, depending on whether the readiness rules allow unknown status
            // for this connection.
            var count = snapshot.State == LiveMarketState.Streaming
                ? $" · {snapshot.Quotes.Length} quoted symbols"
                  + (snapshot.Quotes.Any(q => q.IsTrading is null)
                      ? (LiveMarketReadiness.AllowsUnknownTradingStatus(
                          PresentationSnapshot?.Connection, snapshot)
                          ? " · trading status unavailable; fresh quotes permitted for Lightspeed Paper"
                          : " · trading status unknown; execution unavailable for those symbols")
                      : "")
                : "";
            // The pending-instrument note is appended only in the last branch, where quotes
            // already exist. Earlier branches show just their own step.
            var readiness = IsBrokerLiveFeedSelected && !_liveFeedBusy
                ? PresentationSnapshot is { State: ExecutionState.Faulted } && snapshot.State == LiveMarketState.Streaming
                    ? " · Trading paused; order recovery is shown in Journal."
                  : PresentationSnapshot is { State: ExecutionState.Faulted }
                    ? " · Reconciliation failed; review the broker error, then Reconcile account. Reselecting the feed will not resolve it."
                : !HasConnectedExecutionBroker ? " · Connect the broker account in Connection."
                : PresentationSnapshot?.RequiredQuoteSymbols.Length == 0
                    ? " · Open Strategy → Find instrument → Apply instruments. Reconcile account runs automatically."
                : snapshot.Quotes.Length == 0 ? " · Instruments applied. Check price access and market hours, then Reconcile account."
                : ""
                  + (HasConnectedExecutionBroker && HasPendingExecutionInstrumentChanges
                      ? " · Instrument changes await Apply instruments in Strategy." : "")
                : "";
            // The diagnostic is added on its own line only when the broker feed is selected and a
            // broker market-data session exists.
            var trace = IsBrokerLiveFeedSelected && SaxoMarketDataSession is not null ? $"{Environment.NewLine}{snapshot.Diagnostic}" : "";
            var quoteFreshness = ExecutionQuoteFreshnessText;
            // Order of parts: source, state, readiness, last received time, session, trace, quote
            // freshness, fault note, then any history gap.
            return source + " · " + state + readiness + received + session + trace + (quoteFreshness.Length == 0 ? "" : $"{Environment.NewLine}{quoteFreshness}") +
                (snapshot.State != LiveMarketState.Faulted ? "" :
                    snapshot.Kind == LiveMarketSourceKind.ConnectedBroker
                    ? " · Last broker read failed; prices are not current."
                    : " · " + (snapshot.Diagnostic ?? "Feed stopped. Reconnect explicitly after checking access and network.")) +
                (_feedHistoryGap is null ? "" : $" · {_feedHistoryGap}");
        }
    }

    /// <summary>
    /// The timer tick refreshes text that ages, such as the last-received time. The Closed handler
    /// removes the preferences subscription, so a closed tab stops refreshing.
    /// </summary>
    private FrameworkElement BuildLiveFeedStatus()
    {
        IntegrationControls.Identify(_liveFeedStatus, "ExecutionLiveFeedStatus");
        StudioTheme.Bind(_liveFeedStatus, TextBlock.ForegroundProperty, "Studio.Muted");
        StartBrokerDisplayTimer();
        _liveFeedTimer.Tick += (_, _) => RefreshExecutionTimeSensitivePresentation();
        DisplayPreferencesChanged += OnFeedDisplayPreferencesChanged;
        Closed += (_, _) => DisplayPreferencesChanged -= OnFeedDisplayPreferencesChanged;
        return ErrorPresentation.Wrap(_liveFeedStatus, "ExecutionLiveFeedStatus");
    }
    private void OnFeedDisplayPreferencesChanged(StudioPreferences preferences) => RefreshLiveFeedPresentation();

    private void AddLiveDataFeedButton(WrapPanel tabs)
    {
        LiveDataFeedButton = Button("Data", "ExecutionLiveDataFeed", () => OpenLiveDataFeedWindow(), false);
        LiveDataFeedButton.ToolTip = "Review the selected broker feed or connect an external Databento feed; order routing remains separate";
        tabs.Children.Add(LiveDataFeedButton);
    }

    /// <summary>
    /// Throws once the tab is closed. An open window is activated and returned, so store matters
    /// only when a new window is created. Closed clears the field, and the next call then builds a
    /// fresh window.
    /// </summary>
    public LiveDataFeedWindow OpenLiveDataFeedWindow(LiveFeedProfileStore? store = null)
    {
        if (_executionClosed) throw new InvalidOperationException("This execution tab is closed.");
        if (_liveFeedWindow is not null)
        {
            _liveFeedWindow.Activate();
            return _liveFeedWindow;
        }

        _liveFeedWindow = new(this, store);
        _liveFeedWindow.Closed += (_, _) => _liveFeedWindow = null;
        _liveFeedWindow.Show();
        return _liveFeedWindow;
    }
}
