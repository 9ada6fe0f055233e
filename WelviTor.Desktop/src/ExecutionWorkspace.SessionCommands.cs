/*
 * Runs the broker execution session commands for one workspace tab and keeps its controls in step
 * with the execution engine. Buttons built by ExecutionButton route each command through
 * RunExecutionActionAsync. Engine change notifications are merged into one background dispatcher
 * pass that reads a single snapshot and derives every enable state and status text from it.
 * Disconnect keeps the tab's connection reservation until transport cleanup succeeds. Account
 * journal bindings map a broker account and a connection profile to a journal scope, are saved
 * with the workspace layout, and are rolled back if saving fails.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Windows.Threading;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Security.Cryptography;
using WelviTor.Activation;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Execution;
namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
    /// <summary>
    /// Stops the quote timer before anything else and holds the reservation in ConnectingAccount
    /// while cleanup runs. If the history load is still running and the engine is armed or running
    /// a strategy, it disarms first and then waits for the history task. After that it clears
    /// position history and disconnects. Any exception in this sequence is replaced by a
    /// ConnectionCleanup ExecutionException, and the reservation stays held.
    /// </summary>
    private async Task DisconnectExecutionCoreAsync()
    {
        _executionTimer.Stop();
        // The throw in the catch skips the clearing further down, so after a failed cleanup the
        // tab still reports ReservedAccount as connecting.
        ConnectingAccount = ReservedAccount;
        try
        {
            _executionHistoryCancellation?.Cancel();
            // A completed history task is not awaited again; only an unfinished one forces the
            // disarm check and the wait.
            if (_executionHistoryTask is { IsCompleted: false } history)
            {
                if (_execution?.Snapshot is { State: ExecutionState.Armed } or { StrategyRunning: true })
                {
                    await _execution.DisarmAsync();
                }

                await history;
            }

            _executionPositionHistory = null;
            SetPositionHistoryStatus("");
            if (_execution is not null)
            {
                await _execution.DisconnectAsync();
            }
        }
        catch
        {
            // This flag keeps the derived "disconnected" state false in the presentation, so
            // Disconnect stays enabled for a retry and the connection form stays locked.
            HasExecutionConnectionCleanupFailure = true;
            throw new ExecutionException(nameof(ExecutionErrorCode.ConnectionCleanup), "The broker transport could not finish disconnecting. This tab retains its connection reservation. Choose Disconnect here to retry cleanup before editing or using this broker in another tab.");
        }
        // The flag is reset only after every cleanup step has succeeded.
        HasExecutionConnectionCleanupFailure = false;

        ConnectingAccount = null;
        // The discovery credential and both acknowledgements are reset, so a later session must
        // tick trust and Live acknowledgement again before it can arm or trade.
        _executionDiscoveryCredential = "";
        UpdateExecutionProfileStatus();
        ExecutionTrustedCodeAcknowledgement.IsChecked = false;
        ExecutionLiveAcknowledgement.IsChecked = false;
    }

    /// <summary>
    /// HydrateRestoredExecutionInstruments runs in the finally block, so it runs even when
    /// reconciliation throws. The quote timer restarts only when the tab is open, the state is
    /// Reconciled and at least one quote symbol is required.
    /// </summary>
    private async Task ReconcileExecutionCoreAsync()
    {
        var execution = RequireExecution();
        try
        {
            await execution.ReconcileAsync();
        }
        finally
        {
            HydrateRestoredExecutionInstruments();
        }

        if (!_executionClosed && execution.Snapshot.State == ExecutionState.Reconciled && execution.Snapshot.RequiredQuoteSymbols.Length > 0)
        {
            _executionTimer.Start();
        }
    }

    /// <summary>
    /// Checks run in a fixed order before the engine is called: trust acknowledgement, selected
    /// source, selected instance, parameter values, quantity blocker, then the online feature
    /// demand. EnsureDirectTradingAsync completes before the instance starts. The source is copied
    /// with a with expression, so only the copy sent to the engine carries the parameters read
    /// here. int.Parse throws FormatException when the bar interval text is not an
    /// invariant-culture integer.
    /// </summary>
    private async Task StartExecutionStrategyCoreAsync()
    {
        if (ExecutionTrustedCodeAcknowledgement.IsChecked != true)
        {
            throw new ArgumentException("Explicitly trust this selected source and its current parameters before starting.");
        }

        var source = SelectedExecutionSource() ?? throw new ArgumentException("Select a validated strategy snapshot.");
        // Runs before _selectedExecutionInstance is read, so the draft used below reflects the
        // capture.
        CaptureExecutionInstance();
        var draft = _selectedExecutionInstance ?? throw new ArgumentException("Add and select a strategy instance.");
        var parameters = ReadExecutionParameterValues(source);
        var quantityBlocker = ReadExecutionQuantitySetup().BlockingIssue;
        if (quantityBlocker is not null) throw new ExecutionException(nameof(ExecutionErrorCode.StrategyQuantity), quantityBlocker);
        DemandExecutionFeature();
        // With no selection, or an item that is not an ExecutionMarketMode, the feed falls back to
        // QuoteMidpointBars.
        var mode = ExecutionMarketModeSelector.SelectedItem is ExecutionMarketMode selectedMode ? selectedMode : ExecutionMarketMode.QuoteMidpointBars;
        await EnsureDirectTradingAsync(draft.Symbols, ExecutionTrustedCodeAcknowledgement.IsChecked == true);
        await RequireExecution().StartStrategyInstanceAsync(new ExecutionStrategyInstanceDefinition(draft.Id, draft.Name, source with { Parameters = parameters }, draft.Symbols.ToArray(), new ExecutionMarketFeed(mode, int.Parse(ExecutionBarIntervalEditor.Text, CultureInfo.InvariantCulture))));
    }

    /// <summary>
    /// A click does not call the action directly. It stores the task from RunExecutionActionAsync
    /// in ExecutionTask.
    /// </summary>
    private Button ExecutionButton(string label, string id, Func<Task> action, bool primary = false)
    {
        return Button(label, id, () => ExecutionTask = RunExecutionActionAsync(action), primary);
    }

    /// <summary>
    /// The authorization demand needs a snapshot that has a connection environment; with no
    /// connection it returns without checking.
    /// </summary>
    private void DemandExecutionFeature()
    {
        if (_execution?.Snapshot.Connection?.Environment is { } broker) OwnerWindow.DemandOnlineExecutionAuthorization(broker);
    }

    /// <summary>
    /// Merges bursts of engine notifications. Interlocked.Exchange sets the flag to 1, and any
    /// caller that finds it already 1 returns, so three changes before the dispatcher runs produce
    /// one update. The callback clears the flag before updating, so a change that arrives during
    /// the update queues another pass.
    /// </summary>
    private void OnExecutionChanged()
    {
        if (_executionClosed || Dispatcher.HasShutdownStarted) return;
        if (Interlocked.Exchange(ref _executionPresentationQueued, 1) != 0) return;

        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            Interlocked.Exchange(ref _executionPresentationQueued, 0);
            if (!_executionClosed) UpdateExecutionPresentation();
        });
    }
    /// <summary>
    /// Re-entry is blocked by _updatingExecutionPresentation. The engine snapshot is read once into
    /// _presentationSnapshot, so every control in this pass reflects the same state. The finally
    /// block clears both fields and refreshes the owner window headers even when a step throws.
    /// </summary>
    private void UpdateExecutionPresentation()
    {
        // Formats with G29 in the invariant culture, so 1234.50m shows as "1234.5"; a null value
        // shows "Not supplied".
        string Value(decimal? value) => value?.ToString("G29", CultureInfo.InvariantCulture) ?? "Not supplied";
        if (ConnectExecutionButton is null || ArmExecutionButton is null || _updatingExecutionPresentation) return;
        _presentationSnapshot = _execution?.Snapshot;
        _updatingExecutionPresentation = true;
        try
        {
            FlushStrategyHeartbeatPresentation();
            RefreshPositionConfirmation();
            UpdateExecutionLog();
            // idle is true while an action or live-feed operation is busy, while the instrument
            // finder is open, or after close; every control gated on !idle is then disabled.
            var idle = _executionBusy || _liveFeedBusy || IsInstrumentFinderOpen || _executionClosed;
            LiveDataFeedButton.IsEnabled = !_executionClosed;
            ExecutionDomButton.IsEnabled = !_executionClosed;
            ExecutionChartButton.IsEnabled = !_executionClosed;
            var snapshot = _presentationSnapshot;
            var state = snapshot?.State ?? ExecutionState.Disconnected;
            UpdateExecutionRecoveryPolling(snapshot);
            // A recorded cleanup failure makes a Disconnected state count as still connected,
            // which disables the connection form and keeps Disconnect available.
            var disconnected = state == ExecutionState.Disconnected && !HasExecutionConnectionCleanupFailure;
            var connectedSettled = state == ExecutionState.Reconciled;
            // Live is taken from the connected environment; the environment selector counts only
            // while disconnected.
            var live = snapshot?.Connection?.Environment == BrokerEnvironment.Live || (disconnected && ExecutionEnvironmentSelector.SelectedItem is BrokerEnvironment environment && environment == BrokerEnvironment.Live);
            var liveAuthorized = live && OwnerWindow.HasLiveExecutionAuthorization;
            _executionConnectionForm.IsEnabled = !idle && disconnected;
            RefreshExecutionConnectAvailability();
            CancelExecutionConnectionButton.Visibility = IsExecutionConnecting ? Visibility.Visible : Visibility.Collapsed;
            CancelExecutionConnectionButton.IsEnabled = IsExecutionConnecting && !_executionConnectCancelledByUser;
            ReconcileExecutionButton.IsEnabled = !idle && !disconnected && !HasExecutionConnectionCleanupFailure;
            ReconcileExecutionButton.ToolTip = !disconnected ? "Reconcile this broker account, including positions and orders. Selected strategy instruments determine requested prices." : UsesSaxoSignIn ? SaxoSignIn?.Account == null ? "Sign in and choose a Saxo account on Connection first." : "Choose Connect on Connection; the account reconciles automatically." : "Connect the broker account on Connection first.";
            ToolTipService.SetShowOnDisabled(ReconcileExecutionButton, true);
            DisconnectExecutionButton.IsEnabled = !idle && !disconnected;
            // Arming needs all of these: a settled Reconciled state, applied quote symbols, a
            // ready market, no pending instrument edits and trust ticked. For Live it also needs
            // authorization plus the Live acknowledgement, so an authorized Live account with the
            // acknowledgement unticked stays disabled.
            ArmExecutionButton.IsEnabled = !idle && connectedSettled && snapshot?.AppliedQuoteSymbols.Length > 0 && ExecutionMarketReady && !HasPendingExecutionInstrumentChanges && ExecutionTrustedCodeAcknowledgement.IsChecked == true && (!live || liveAuthorized && ExecutionLiveAcknowledgement.IsChecked == true);
            DisarmExecutionButton.IsEnabled = !idle && state == ExecutionState.Armed;
            UpdateExecutionStrategyInstancesPresentation(idle, state == ExecutionState.Armed, snapshot);
            foreach (var editor in _executionRisk.Values) editor.IsEnabled = !idle && state != ExecutionState.Armed;
            ExecutionAllowShort.IsEnabled = !idle && state != ExecutionState.Armed;
            ExecutionLightspeedMarginShortSelling.IsEnabled = !idle && disconnected;
            ExecutionLiveAcknowledgement.IsEnabled = !idle && snapshot?.StrategyRunning != true;
            // The or pattern covers both Reconciled and Armed, and the Live gate is the same one
            // used for arming.
            SubmitExecutionOrderButton.IsEnabled = !idle && state is ExecutionState.Reconciled or ExecutionState.Armed && (!live || liveAuthorized && ExecutionLiveAcknowledgement.IsChecked == true);
            ExecutionLiveAcknowledgement.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
            _executionLiveReason.Text = live && !liveAuthorized ? OwnerWindow.LiveExecutionAuthorizationHelp : live ? $"{(OwnerWindow.IsOwnerDevelopmentLiveEnabled ? "Owner/development Live mode · this session. " : "")}Live orders require your explicit acknowledgement and identified-account reconciliation." : "Simulation is selected. Start a strategy or submit a reviewed order after reconciliation.";
            if (!disconnected && !ExecutionMarketReady) _executionLiveReason.Text += "\nA complete fresh selected feed with confirmed trading status for the selected action and running strategies is required before trading. Choose Data to configure it; historical downloads do not satisfy this requirement.";
            // The status line is rewritten only when no error code is recorded, so an error
            // message stays visible.
            if (LastExecutionErrorCode is null) _executionStatus.Text = IsExecutionConnecting ? ExecutionConnectionProgressText : $"{(snapshot?.Connection is { } connection ? $"{connection.Provider} · {connection.Environment}" : "No connection")} · {(snapshot?.DirectTrading == true ? "Ready" : state.ToString())}{(snapshot?.StrategyRunning == true ? $" · {snapshot.StrategyInstances.Count(x => x.State == ExecutionStrategyInstanceState.Running)} strategies running" : "")}{(!disconnected && snapshot?.AppliedQuoteSymbols.Length == 0 ? " · Account connected. Select and apply strategy instruments to request their prices. Account reconciliation remains available." : "")}";
            var account = snapshot?.Broker?.Account;
            // When account is non-null, snapshot and Broker are non-null too, which is why the
            // null-forgiving operator holds here.
            _executionAccount.Text = account is null ? "Account values are unavailable until a complete broker reconciliation." : $"Account {account.AccountKey} · {account.Currency} · Cash {Value(account.CashIsKnown ? account.Cash : null)} · Equity {Value(account.Equity)} · Buying power {Value(account.BuyingPower)}{(account.SettledFunds.HasValue || account.UnsettledFunds.HasValue ? $"\nSettled funds {Value(account.SettledFunds)} · Unsettled funds {Value(account.UnsettledFunds)}" : "")}\nBroker capture {FormatDisplayTime(snapshot!.Broker!.CapturedUtc, "yyyy-MM-dd HH:mm:ss zzz")}";
            UpdateExecutionPositionHistoryControls(snapshot);
            // Each grid is updated by a key: symbol, broker order id, fill id or history id.
            UpdateExecutionGridItems(ExecutionPositionsGrid, BuildExecutionPositionRows(snapshot?.Broker), value => value.Symbol);
            RefreshPositionQuoteMarks();
            UpdateExecutionGridItems(ExecutionOrdersGrid, BuildExecutionPendingOrderRows(snapshot), value => value.BrokerOrderId);
            UpdateExecutionGridItems(ExecutionFillsGrid, snapshot?.Broker?.Fills ?? [], value => value.FillId);
            // Closed rows combine the broker snapshot with _executionPositionHistory, which
            // disconnect sets to null.
            UpdateExecutionGridItems(ExecutionHistoryGrid, ExecutionPositionHistory.Project(snapshot?.Broker, _executionPositionHistory).Closed, value => value.Id);
            UpdateExecutionJournalRows(snapshot);
            UpdateExecutionPositionActions();
            UpdateExecutionReconciliationControls();
            UpdateExecutionPendingOrderActions();
            UpdateExecutionMarketWindows(snapshot);
            RefreshExecutionInstrumentControls();
            RefreshExecutionInstrumentChoices();
        }
        finally
        {
            _updatingExecutionPresentation = false;
            _presentationSnapshot = null;
            OwnerWindow.UpdateExecutionWorkspaceHeaders();
        }
    }

    /// <summary>
    /// Repeated calls share one close task. A faulted or cancelled task is dropped first, so the
    /// next call starts a new CloseAsync.
    /// </summary>
    public Task CloseExecutionAsync()
    {
        if (_closeTask is { IsFaulted: true } or { IsCanceled: true })
        {
            // Preserve the fault where this close attempt is observed, but allow a later explicit close request (or window teardown cleanup) to retry instead of replaying the same OperationCanceledException forever.
            _closeTask = null;
        }
        return _closeTask ??= CloseAsync();
    }

    internal string? ActiveExecutionJournalScopeId { get; private set; }

    /// <summary>
    /// Looks up the active scope's profile in the bindings. Failing that, it uses the saved profile
    /// scope only when the active scope is the default JournalScopeId.
    /// </summary>
    private string? ActiveExecutionJournalProfileScope => _executionAccountJournals.FirstOrDefault(x => x.JournalScopeId == ActiveExecutionJournalScopeId)?.ProfileScope ?? (ActiveExecutionJournalScopeId == JournalScopeId ? _executionJournalProfileScope : null);
    /// <summary>
    /// Every bound scope plus the default JournalScopeId, with ordinal duplicates removed.
    /// </summary>
    private IEnumerable<string> ExecutionAccountJournalScopes() => _executionAccountJournals.Select(x => x.JournalScopeId).Append(JournalScopeId).Distinct(StringComparer.Ordinal);

    private void RestoreExecutionAccountJournalSelection()
    {
        // A saved profile-only binding must become a concrete retained identity before any connect/discover can reserve the shared baseline.
        if (_executionJournalProfileScope is { } saved && _executionAccountJournals.All(x => x.JournalScopeId != JournalScopeId)) _executionAccountJournals.Add(new ExecutionAccountJournal(JournalScopeId, saved));
        // Picks the binding whose profile matches the current setup scope; otherwise it uses the
        // default scope.
        ActiveExecutionJournalScopeId = _executionAccountJournals.FirstOrDefault(x => x.ProfileScope == _executionSetupScope)?.JournalScopeId ?? JournalScopeId;
        RefreshRetainedExecutionJournalState();
    }

    private void RefreshRetainedExecutionJournalState()
    {
        // Both flags are read from the session's journal recovery: one for the active scope and
        // one for whether any other retained scope has unresolved intents.
        _unresolvedJournalAtOpen = _session.GetExecutionJournalRecovery(ActiveExecutionJournalScopeId).HasUnresolvedIntents;
        _unresolvedOtherAccountJournals = ExecutionAccountJournalScopes().Where(scope => scope != ActiveExecutionJournalScopeId).Any(scope => _session.GetExecutionJournalRecovery(scope).HasUnresolvedIntents);
    }

    /// <summary>
    /// Finds retained journals whose recorded connection matches provider, environment and account
    /// key; more than one match is refused. Scope choice order: the single match, then the binding
    /// for the current profile, then the default scope if it has no recorded connection and no
    /// binding, then a new "account-" scope with 32 hex digits. A binding whose profile differs
    /// from the current profile is refused.
    /// </summary>
    private void SelectExecutionAccountJournal(ExecutionConnection connection)
    {
        var profile = CurrentExecutionScope() ?? throw new ExecutionException(nameof(ExecutionErrorCode.Journal), "Select a complete broker connection profile.");
        var previous = ActiveExecutionJournalScopeId;
        var retained = ExecutionAccountJournalScopes().Select(scope => new { Scope = scope, Recovery = _session.GetExecutionJournalRecovery(scope) })
            .Where(x => x.Recovery.Connection is { } c && c.Provider == connection.Provider && c.Environment == connection.Environment && c.AccountKey == connection.AccountKey).ToArray();
        if (retained.Length > 1) throw new ExecutionException(nameof(ExecutionErrorCode.Journal), "More than one retained journal matches this account. Retain the journals and ask support to inspect their identities.");
        var existing = _executionAccountJournals.FirstOrDefault(x => x.ProfileScope == profile);
        var selected = retained.Length == 1 ? retained[0].Scope : existing?.JournalScopeId ?? (_session.GetExecutionJournalRecovery(JournalScopeId).Connection is null && !_executionAccountJournals.Any(x => x.JournalScopeId == JournalScopeId) ? JournalScopeId : "account-" + Guid.NewGuid().ToString("N"));
        var retainedProfile = _executionAccountJournals.FirstOrDefault(x => x.JournalScopeId == selected)?.ProfileScope ?? (selected == JournalScopeId ? _executionJournalProfileScope : null);
        if (retainedProfile is not null && retainedProfile != profile) throw new ExecutionException(nameof(ExecutionErrorCode.Journal), "This account retains a journal for a different complete connection profile. Restore its original endpoint, route, client and certificate settings. The journal was not changed.");
        var added = retainedProfile is null;
        if (added)
        {
            // The 32-binding limit matches the limit enforced when saved bindings are validated.
            if (_executionAccountJournals.Count >= 32) throw new ExecutionException(nameof(ExecutionErrorCode.Journal), "This tab already retains journals for 32 accounts. Use another tab.");
            _executionAccountJournals.Add(new ExecutionAccountJournal(selected, profile));
        }
        ActiveExecutionJournalScopeId = selected;
        // If saving the layout fails, the added binding is removed and the previous active scope
        // is restored before the throw, so memory matches what was saved.
        if (!OwnerWindow.SaveExecutionWorkspaceLayout())
        {
            if (added) _executionAccountJournals.RemoveAll(x => x.JournalScopeId == selected);
            ActiveExecutionJournalScopeId = previous;
            throw new ExecutionException(nameof(ExecutionErrorCode.Journal), "The account journal selection could not be saved. Restore workspace write access and connect again. Existing journals were retained.");
        }
        RefreshRetainedExecutionJournalState();
    }

    private static void ValidateExecutionAccountJournalBindings(ExecutionAccountJournal[]? bindings)
    {
        // Rejects a null array, more than 32 entries, null entries, a profile scope that is not 64
        // ASCII hex characters, and a present scope id outside 1–64 characters of lowercase
        // letters, digits or hyphen. Duplicate scope ids or profiles are also rejected. A
        // generated "account-" scope is 40 characters long and passes.
        if (bindings is null || bindings.Length > 32 || bindings.Any(x => x is null || x.ProfileScope?.Length != 64 || x.ProfileScope.Any(c => !char.IsAsciiHexDigit(c)) || x.JournalScopeId is { } scopeId && (scopeId.Length is < 1 or > 64 || scopeId.Any(c => c is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')))) || bindings.Select(x => x.JournalScopeId).Distinct().Count() != bindings.Length || bindings.Select(x => x.ProfileScope).Distinct().Count() != bindings.Length)
        {
            throw new InvalidDataException("Saved account journal associations are invalid. Existing journals were retained.");
        }
    }

    public bool HasExecutionConnectionCleanupFailure { get; private set; }
    /// <summary>
    /// A connection attempt is in progress exactly while its cancellation source is non-null.
    /// </summary>
    public bool IsExecutionConnecting => _executionConnectCancellation is not null;
    /// <summary>
    /// The cast to int truncates elapsed seconds, so 12.8 seconds shows as "12s".
    /// </summary>
    public string ExecutionConnectionProgressText { get => !IsExecutionConnecting ? "" : _executionConnectCancelledByUser ? "Cancelling connection · waiting for transport cleanup…" : $"Connecting to {SelectedExecutionBroker} · {(int)_executionConnectWatch.Elapsed.TotalSeconds}s elapsed · Cancel is available"; }
    public Button CancelExecutionConnectionButton { get; private set; } = null!;
    public Button ValidateExecutionMappingsButton { get; private set; } = null!;
    public string ExecutionMappingGuidanceText => MappingGuidance;
}
