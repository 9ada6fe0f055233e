/*
 * Manages the execution tab's instrument catalogue, instrument finder, strategy log and manual
 * order tickets. Catalogue edits are made as JSON in ExecutionInstrumentsEditor and sent to the
 * session only by ApplyExecutionInstrumentsAsync, which then either leaves running strategies
 * alone or resets the live feed and reconciles. The finder is opened and closed through shared
 * fields (CurrentInstrumentFinder, _manualInstrumentFinder, InstrumentFinderTask,
 * _openingInstrumentFinder, _closeInstrumentFinderRequested), and the close path waits for the
 * open task so that the open task's cleanup runs first. Manual orders record the session and the
 * canonical connection JSON when the ticket opens, then re-check both before submitting.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
    /// <summary>
    /// Removes the selected catalogue row from the editor text only; nothing reaches the broker
    /// until the catalogue is applied. Rows match on Symbol, BrokerInstrumentId and AssetType
    /// together, so duplicate rows with that same triple are all removed at once.
    /// </summary>
    public void RemoveSelectedExecutionInstrument()
    {
        // The comparison with true treats a missing snapshot as not running, so only the edit
        // permission can block removal in that case.
        if (!CanEditExecutionInstruments || PresentationSnapshot?.StrategyRunning == true)
            throw new ExecutionException("InstrumentMapping", "Stop strategies before removing catalogue contracts.");
        // With no selection, or a selection of another type, the method returns without changing
        // anything.
        if (ExecutionInstrumentGrid.SelectedItem is not ExecutionInstrument selected) return;
        var rows = ReadExecutionInstrumentRows();
        ExecutionInstrumentsEditor.Text = JsonSerializer.Serialize(
            rows.Where(x => x.Symbol != selected.Symbol ||
                x.BrokerInstrumentId != selected.BrokerInstrumentId || x.AssetType != selected.AssetType),
            Json);
    }

    public Task ApplyExecutionInstrumentsAsync()
    {
        // The task is stored in ExecutionTask so other code can observe or await the apply. The
        // trailing false is passed through to RunExecutionActionAsync unchanged.
        return ExecutionTask = RunExecutionActionAsync(async () =>
        {
            var mappings = ReadValidatedExecutionMappings();
            // Read before the awaited configure call, so the choice between the two endings below
            // depends on the state before the apply changed it.
            bool preserveRunning = CanAppendRunningExecutionInstruments;
            await RequireExecution().ConfigureInstrumentsAsync(mappings,
                SelectedExecutionQuoteSymbols(_selectedExecutionInstance?.Id,
                    _selectedExecutionInstance?.Symbols));
            // Only a selected draft instance is marked as applied. Hydration and persistence run
            // in both cases.
            if (_selectedExecutionInstance is { } selectedDraft)
                MarkExecutionInstrumentsApplied(selectedDraft);
            HydrateRestoredExecutionInstruments();
            // Appending while strategies run skips the feed reset, reconciliation and timer start,
            // so the running strategies are not disturbed.
            if (preserveRunning)
            {
                _executionStatus.Text = "Additional instruments applied; running strategies continue.";
                return;
            }
            // Order matters: history is cleared, then the live source is attached, then the
            // account is reconciled, and only after that does the periodic timer start.
            ResetLiveFeedHistory();
            await AttachSelectedLiveMarketSourceAsync();
            await ReconcileExecutionCoreAsync();
            _executionTimer.Start();
            _executionStatus.Text =
                "Selected strategy instruments applied. Unused catalogue contracts are retained. Account reconciliation runs automatically; review current market data before trading.";
        }, false);
    }

    /// <summary>
    /// Merges the connection's instruments into the journal mappings only when a connection exists
    /// and matches the setup account. The setup is persisted in every case, including when there is
    /// no connection.
    /// </summary>
    void HydrateRestoredExecutionInstruments()
    {
        var connection = PresentationSnapshot?.Connection;
        if (connection is not null && MatchesExecutionSetupAccount(connection))
        {
            AcceptConnectedExecutionSetupScope();
            if (ActiveExecutionJournalScopeId == JournalScopeId)
                _executionJournalProfileScope = CurrentExecutionScope();
            MergeExecutionSetupJournalMappings(connection.Instruments);
        }
        PersistExecutionSetup();
    }

    /// <summary>
    /// Re-entrant. While a finder is open, this brings whichever window exists to the front and
    /// returns the running task, or a completed task if none is stored.
    /// </summary>
    public Task OpenExecutionInstrumentFinderAsync()
    {
        if (IsInstrumentFinderOpen)
        {
            CurrentInstrumentFinder?.Activate();
            _manualInstrumentFinder?.Activate();
            return InstrumentFinderTask ?? Task.CompletedTask;
        }
        return InstrumentFinderTask = OpenExecutionInstrumentFinderCoreAsync();
    }

    /// <summary>
    /// One finder session: it builds the window, shows it modally, then always closes the windows,
    /// disposes the adapter it created and clears the opening flag.
    /// </summary>
    async Task OpenExecutionInstrumentFinderCoreAsync()
    {
        var finder = CurrentInstrumentFinder;
        if (finder is not null)
        {
            finder.Activate();
            return;
        }
        // Stops a second open from starting while an earlier one is paused at the yield below.
        if (_openingInstrumentFinder) return;
        // Holds only an adapter created here so that finally can dispose it. It stays null on the
        // Lightspeed manual path.
        IAsyncDisposable lookup = null;
        try
        {
            var context = ReadExecutionDiscoveryContext();
            var instanceDialog = CurrentInstanceInstrumentsWindow;
            if (instanceDialog is not null)
                EnsureExecutionInstanceInstrumentOrigin(instanceDialog, false, false);
            // When an instance dialog is open, resolved instruments are staged into it through
            // this delegate. Otherwise the delegate is null.
            var stageResolved = instanceDialog is null ? null :
                new Action<ExecutionDiscoveryContext, ExecutionInstrument>(instanceDialog.StageResolvedInstrument);
            LastExecutionErrorCode = null;
            // Clears any close request left from an earlier session so it cannot cancel this open.
            _closeInstrumentFinderRequested = false;
            // Lightspeed gets the manual finder and no discovery adapter, so no lookup is created
            // for it.
            if (context.Provider == BrokerProvider.Lightspeed)
            {
                _manualInstrumentFinder = new(this, context, instanceDialog?.Catalogue, stageResolved);
            }
            else
            {
                // Saxo or socket-based IBKR with the configured factory get a dedicated adapter.
                // Everything else comes from _executionBrokerFactory. Each IBKR open takes a fresh
                // client ID through an atomic increment: if the counter holds 5, this open uses 6
                // and the next uses 7.
                var owned = context.Provider is BrokerProvider.Saxo && _usesConfiguredExecutionBrokerFactory
                    ? (IAsyncDisposable)new SaxoInstrumentDiscovery(null, _executionClock)
                    : (context.Provider is BrokerProvider.InteractiveBrokers && _usesConfiguredExecutionBrokerFactory && UsesIbkrSocket
                    ? new IbkrSocketBroker(ReadIbkrSocketOptions() with { ClientId = Interlocked.Increment(ref _ibkrDiscoveryClientId) }, clock: _executionClock)
                    : _executionBrokerFactory(context.Provider));
                lookup = owned;
                // lookup is set before this check, so an adapter without search support is still
                // disposed by finally.
                if (owned is not IExecutionInstrumentDiscovery discovery)
                    throw new ExecutionException("InstrumentDiscovery",
                        "This broker adapter does not provide instrument search. Select a broker with instrument search support, then use Find instrument in Strategy to select and resolve its contracts.");
                CurrentInstrumentFinder = CreateExecutionInstrumentFinder(discovery);
            }
            // A visible instance dialog becomes the finder's owner, so the finder stays above that
            // dialog.
            if (CurrentInstanceInstrumentsWindow is { IsVisible: true } borrowingDialog)
            {
                if (CurrentInstrumentFinder is not null) CurrentInstrumentFinder.Owner = borrowingDialog;
                if (_manualInstrumentFinder is not null) _manualInstrumentFinder.Owner = borrowingDialog;
            }
            // The flag is set before yielding, and presentation is refreshed so the controls
            // reflect the opening state while the finder is pending.
            _openingInstrumentFinder = true;
            UpdateExecutionPresentation();
            RefreshExecutionInstrumentControls();
            // Yields at background priority so pending UI work runs. A close request or workspace
            // shutdown during the yield ends the open quietly, and a changed connection context
            // ends it with an error.
            await Dispatcher.Yield(DispatcherPriority.Background);
            if (_closeInstrumentFinderRequested || _executionClosed) return;
            if (!MatchesExecutionDiscoveryContext(context))
                throw new ExecutionException("InstrumentDiscovery",
                    "The connection changed before the finder opened. Open it again for the current tab settings.");
            // ShowDialog blocks until the window closes, after which the finally block tears
            // everything down.
            if (_manualInstrumentFinder is not null)
                _manualInstrumentFinder.ShowDialog();
            else
                CurrentInstrumentFinder.ShowDialog();
        }
        catch (Exception ex)
        {
            // Errors other than ExecutionException are reported under the generic
            // InstrumentDiscovery code.
            LastExecutionErrorCode = ex is ExecutionException execution ? execution.Code : "InstrumentDiscovery";
            ErrorPresentation.Show(_executionStatus, ex, ErrorContext.Execution);
        }
        finally
        {
            CurrentInstrumentFinder?.Close();
            CurrentInstrumentFinder = null;
            _manualInstrumentFinder?.Close();
            _manualInstrumentFinder = null;
            if (lookup is not null)
            {
                // Disposal failures are shown in the status line and not rethrown, so the flag
                // reset and refresh below still run.
                try { await lookup.DisposeAsync(); }
                catch (Exception ex) { ErrorPresentation.Show(_executionStatus, ex, ErrorContext.Execution); }
            }
            _openingInstrumentFinder = false;
            UpdateExecutionPresentation();
            RefreshExecutionInstrumentControls();
        }
    }

    /// <summary>
    /// Sets the flag first so that an open paused at its yield stops once it resumes. It then waits
    /// for the open task, so the open path's cleanup and disposal finish before the instance dialog
    /// is closed.
    /// </summary>
    internal async Task CloseExecutionInstrumentFinderAsync()
    {
        _closeInstrumentFinderRequested = true;
        var finder = CurrentInstrumentFinder;
        if (finder is not null) await finder.RequestCloseAsync();
        _manualInstrumentFinder?.Close();
        var openTask = InstrumentFinderTask;
        if (openTask is not null && !openTask.IsCompleted) await openTask;
        var instanceDialog = CurrentInstanceInstrumentsWindow;
        if (instanceDialog is not null) await instanceDialog.RequestCloseAsync();
    }

    /// <summary>
    /// True only when the dialog may edit its selection, no connection cleanup has failed, and the
    /// session is Connected or Reconciled with no strategy running.
    /// </summary>
    internal bool CanReconcileInstanceInstruments(ExecutionInstanceInstrumentsWindow dialog) =>
        CanEditInstanceInstrumentSelection(dialog) && !HasExecutionConnectionCleanupFailure &&
        _execution?.Snapshot is { State: ExecutionState.Connected or ExecutionState.Reconciled, StrategyRunning: false };

    /// <summary>
    /// Returns true only when the reconcile step ran to completion, because succeeded is set after
    /// that await.
    /// </summary>
    internal async Task<bool> ReconcileExecutionInstanceInstrumentsAsync(
        ExecutionInstanceInstrumentsWindow dialog)
    {
        EnsureExecutionInstanceInstrumentOrigin(dialog, false, false);
        // Checked before queuing so a locked catalogue is reported directly to the caller.
        if (!CanReconcileInstanceInstruments(dialog))
            throw new ExecutionException("InstrumentMapping",
                ExecutionInstrumentCatalogueLockReason);
        bool succeeded = false;
        ExecutionTask = RunExecutionActionAsync(async () =>
        {
            // The origin is checked again inside the action, this time with true as the last
            // argument, before reconciling.
            EnsureExecutionInstanceInstrumentOrigin(dialog, false, true);
            await ReconcileExecutionCoreAsync();
            succeeded = true;
        }, false);
        await ExecutionTask;
        return succeeded;
    }

    /// <summary>
    /// Builds seven strings: label and help text for the account field, then the client field, then
    /// the credential field, and finally the mappings help. The default arm covers IBKR and any
    /// other provider, and its client label depends on UsesIbkrSocket.
    /// </summary>
    void UpdateExecutionFieldLabels(BrokerProvider provider)
    {
        var labels = provider switch
        {
            BrokerProvider.Saxo => (
                "Saxo account key",
                "AccountKey of the Saxo account to connect, in the selected simulation or live environment.",
                "Saxo client key",
                "The Saxo ClientKey associated with this account. This is not an OAuth application key.",
                "Saxo access token · masked",
                "Saxo OpenAPI access token for the selected environment and account.",
                "Find a stock, CFD, FX Spot pair or futures contract, review its broker details, and choose the symbol your strategy will use."),
            BrokerProvider.Lightspeed => (
                "Lightspeed account",
                "The Lightspeed account identifier supplied for the selected environment.",
                "Lightspeed Client ID",
                "The ClientID issued by Lightspeed Connect for this connection.",
                "Lightspeed API key · masked",
                "The Lightspeed Connect API key for the selected environment and account.",
                "Configure the broker-confirmed cash stock symbol and order increments. Studio assigns a local mapping ID. This Lightspeed transport currently supports stocks."),
            _ => (
                "IBKR account ID (not user ID)",
                "The trading account ID (for example U1234567), not your sign-in username. Use the exact paper or live account returned by the selected IBKR gateway.",
                UsesIbkrSocket ? "IBKR API client ID" : "Client Portal Gateway",
                UsesIbkrSocket
                    ? "A positive, unused API client ID. Keep the same ID to manage orders submitted by this Studio connection. Client ID 0 is reserved."
                    : "Gateway connection identifier. Authentication is handled by the local IBKR gateway.",
                "Gateway authentication",
                "Sign in through the local IBKR Client Portal Gateway. Studio does not collect an IBKR password.",
                "Find a cash stock through the authenticated IBKR gateway, review its conid and order rules, and choose your strategy symbol.")
        };
        SetExecutionFieldLabel(_executionAccountField, ExecutionAccountKeyEditor, labels.Item1, labels.Item2);
        SetExecutionFieldLabel(_executionClientField, ExecutionClientKeyEditor, labels.Item3, labels.Item4);
        SetExecutionFieldLabel(_executionCredentialField, ExecutionCredentialEditor, labels.Item5, labels.Item6);
        if (_executionMappingsLabel is not null) _executionMappingsLabel.ToolTip = labels.Item7;
        ExecutionInstrumentsEditor.ToolTip = labels.Item7;
        AutomationProperties.SetHelpText(ExecutionInstrumentsEditor, labels.Item7);
    }

    /// <summary>
    /// Updates the visible caption only when the field is a StackPanel whose first child is a
    /// TextBlock. The editor's tooltip and automation name and help are set in every case.
    /// </summary>
    static void SetExecutionFieldLabel(FrameworkElement field, Control editor, string text, string help)
    {
        if (field is StackPanel panel && panel.Children is { Count: > 0 } &&
            panel.Children[0] is TextBlock label)
        {
            label.Text = text;
            label.ToolTip = help;
        }
        editor.ToolTip = help;
        AutomationProperties.SetName(editor, text);
        AutomationProperties.SetHelpText(editor, help);
    }

    public TextBox ExecutionLogEditor { get; }
    public CheckBox ExecutionLogDetailsToggle { get; }

    FrameworkElement BuildExecutionLog()
    {
        // LastChildFill lets the editor, added last, fill the space left under the header docked
        // at the top.
        var root = new DockPanel { LastChildFill = true };
        var header = new StackPanel();
        header.Children.Add(new TextBlock
        {
            Text = "Strategy log",
            FontSize = 18,
            Margin = new Thickness(0, 0, 0, 8)
        });
        header.Children.Add(new TextBlock
        {
            Text = "Console.Write / WriteLine and Console.Error from live strategies. Each line shows its time and strategy name. Show diagnostic details to include internal IDs and output channels. The latest 2,000 lines stay in this tab until Studio closes; save a copy to keep them.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        actions.Children.Add(_executionLogFollow);
        ExecutionLogDetailsToggle.Identify("ExecutionLogDetails");
        // Switching details on or off rebuilds the whole text in the other format.
        ExecutionLogDetailsToggle.Checked += (_, _) => RenderExecutionLog();
        ExecutionLogDetailsToggle.Unchecked += (_, _) => RenderExecutionLog();
        actions.Children.Add(ExecutionLogDetailsToggle);
        actions.Children.Add(Button("Copy log", "ExecutionLogCopy", () =>
        {
            try
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard, so failures only change the status text.
                Clipboard.SetText(ExecutionLogEditor.Text);
                _executionLogStatus.Text = "Log copied.";
            }
            catch { _executionLogStatus.Text = "Clipboard unavailable. Select the text and copy it again."; }
        }));
        actions.Children.Add(Button("Save log…", "ExecutionLogSave", () =>
        {
            var dialog = new SaveFileDialog { Filter = "Text log (*.txt)|*.txt", FileName = "strategy-log.txt" };
            // A cancelled dialog returns without changing the status.
            if (dialog.ShowDialog(OwnerWindow) != true) return;
            try
            {
                File.WriteAllText(dialog.FileName, ExecutionLogEditor.Text);
                _executionLogStatus.Text = "Log saved.";
            }
            catch { _executionLogStatus.Text = "The log could not be saved. Choose a writable file."; }
        }));
        actions.Children.Add(Button("Clear log view", "ExecutionLogClear", () =>
        {
            // Pending entries are read first, which advances the cursor. Clearing afterwards means
            // those entries are discarded rather than read again later.
            UpdateExecutionLog();
            _executionLogEntries.Clear();
            RenderExecutionLog();
        }));
        header.Children.Add(actions);
        header.Children.Add(_executionLogStatus);
        ExecutionLogEditor.Identify("ExecutionStrategyLog");
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(ExecutionLogEditor);
        RenderExecutionLog();
        return root;
    }

    /// <summary>
    /// Pulls new strategy output into the shared queue and re-renders only when something arrived
    /// while the Log page is showing.
    /// </summary>
    void UpdateExecutionLog()
    {
        // When the session changes, the old session is read once more with the old cursor, and the
        // cursor restarts at 0 for the new session.
        if (!ReferenceEquals(_executionLogSession, _execution))
        {
            Drain(_executionLogSession);
            _executionLogSession = _execution;
            _executionLogCursor = 0;
        }
        Drain(_executionLogSession);
        if (_executionLogDirty && CurrentExecutionPage == ExecutionWorkspacePage.Log)
            RenderExecutionLog();

        void Drain(ExecutionSession session)
        {
            if (session is null) return;
            // Reads at most 250 entries per call and moves the cursor to the last entry's
            // Sequence. With 300 pending, this call takes 250 and the next takes the remaining 50.
            // The queue keeps the newest 2,000 lines and drops the oldest first.
            var entries = session.ReadStrategyLog(_executionLogCursor).Take(250).ToArray();
            var next = entries.Length > 0 ? entries[^1].Sequence : _executionLogCursor;
            foreach (var entry in entries)
            {
                _executionLogEntries.Enqueue(entry);
                while (_executionLogEntries.Count > 2_000) _executionLogEntries.Dequeue();
            }
            if (entries.Length > 0)
            {
                _executionLogCursor = next;
                _executionLogDirty = true;
            }
        }
    }

    void RenderExecutionLog()
    {
        // Cleared first so that the render itself satisfies the pending refresh.
        _executionLogDirty = false;
        // Detailed lines show at most 8 characters of ActivationId: "abc" gives Math.Min(8, 3) = 3
        // and prints whole, and a null ID prints as empty.
        ExecutionLogEditor.Text = string.Join(Environment.NewLine,
            _executionLogEntries.Select(entry => ExecutionLogDetailsToggle.IsChecked == true
                ? $"{FormatDisplayTime(entry.TimestampUtc, "yyyy-MM-dd HH:mm:ss zzz")} · {entry.StrategyName} [{entry.StrategyInstanceId}] · " +
                  $"{entry.ActivationId?[..Math.Min(8, entry.ActivationId.Length)]} · {entry.Channel} | {entry.Text}"
                : $"{FormatDisplayTime(entry.TimestampUtc, "yyyy-MM-dd HH:mm:ss zzz")} · {entry.StrategyName} | {entry.Text}"));
        _executionLogStatus.Text = _executionLogEntries.Count == 0
            ? "No strategy output yet. Start a strategy that writes to Console."
            : $"{_executionLogEntries.Count} retained lines.";
        // Scrolls only when follow is checked, so a reader's position is kept otherwise.
        if (_executionLogFollow.IsChecked == true) ExecutionLogEditor.ScrollToEnd();
    }

    /// <summary>
    /// When set, this runs instead of ShowDialog and its result decides whether to submit.
    /// </summary>
    internal Func<ExecutionManualOrderWindow, bool?> ManualOrderDialogRunner { get; set; }
    internal ExecutionManualOrderWindow CurrentManualOrderWindow { get; private set; }
    public string ExecutionManualOrderStatusText { get; private set; }

    /// <summary>
    /// Records the session and the canonical JSON of the connection, so any later change to either
    /// invalidates the ticket. It validates without the armed checks.
    /// </summary>
    internal ExecutionManualOrderContext CaptureExecutionManualOrderContext(string symbol)
    {
        var session = RequireExecution();
        var connection = session.Snapshot.Connection ??
            throw new ExecutionException("ManualOrder", "Connect the broker account before preparing an order.");
        var context = new ExecutionManualOrderContext(session,
            ExecutionConnectionIdentity.CanonicalJson(connection), symbol);
        ValidateManualOrderContext(context, false);
        return context;
    }

    /// <summary>
    /// Only ExecutionException means not current. Any other exception propagates.
    /// </summary>
    internal bool IsExecutionManualOrderContextCurrent(ExecutionManualOrderContext context)
    {
        try
        {
            ValidateManualOrderContext(context, false);
            return true;
        }
        catch (ExecutionException) { return false; }
    }

    internal void OpenExecutionManualOrderReview(string symbol, decimal price, string origin)
    {
        try
        {
            // Refuses to open while the account, live feed or finder is busy, or after the
            // workspace is closed.
            if (_executionBusy || _liveFeedBusy || IsInstrumentFinderOpen || _executionClosed)
                throw new ExecutionException("ManualOrder",
                    "Wait for the current account operation to finish.");
            if (CurrentManualOrderWindow is { } open) { open.Activate(); return; }
            var context = CaptureExecutionManualOrderContext(symbol);
            var window = new ExecutionManualOrderWindow(this, context, price, origin);
            CurrentManualOrderWindow = window;
            try
            {
                // Any result other than true, including null, closes the ticket without
                // submitting.
                if (((ManualOrderDialogRunner?.Invoke(window)) ?? window.ShowDialog()) != true) return;
            }
            finally
            {
                // Cleared in finally so a failed dialog does not block the next ticket.
                CurrentManualOrderWindow = null;
            }
            var request = window.Result;
            if (request == null) return;
            ExecutionTask = RunExecutionActionAsync(() => SubmitManualOrderReviewAsync(request), false);
        }
        catch (Exception ex)
        {
            ReportExecutionError(ex);
            UpdateExecutionPresentation();
        }
    }

    internal ExecutionInstrument ValidateManualOrderContext(
        ExecutionManualOrderContext context, bool requireArmed,
        bool allowRunningStrategy = false)
    {
        // The session is compared by reference, so a reconnect invalidates the ticket even if the
        // account is the same.
        if (_executionClosed || !ReferenceEquals(_execution, context.Session))
            throw new ExecutionException("ManualOrder",
                "The account session changed. Reopen the order ticket.");
        var snapshot = context.Session.Snapshot;
        if (snapshot.Connection is not { } connection ||
            ExecutionConnectionIdentity.CanonicalJson(connection) != context.ConnectionIdentity)
            throw new ExecutionException("ManualOrder",
                "The account or instrument mapping changed. Reopen the order ticket.");
        // SingleOrDefault throws InvalidOperationException, not ExecutionException, if the symbol
        // is mapped more than once.
        var instrument = connection.Instruments.SingleOrDefault(item => item.Symbol == context.Symbol) ??
            throw new ExecutionException("ManualOrder",
                "This chart instrument is not mapped to the connected account.");
        // Tickets being prepared only need the mapping. The checks below apply at submission.
        if (!requireArmed)
            return snapshot.WithVerifiedPrices(instrument);
        // Armed checks run in order: unresolved requests, trading readiness, a complete broker
        // reconciliation, an applied quote symbol (ordinal match), and then usable quotes at the
        // current time from _executionClock or the system clock.
        var unresolved = ExecutionUnresolvedRequest(snapshot, context.Symbol, true);
        if (unresolved is not null)
            throw new ExecutionException("Unresolved", ExecutionUnresolvedRequestGuidance(snapshot, unresolved));
        ValidateDirectTradingReadiness([context.Symbol], false);
        var broker = snapshot.Broker ?? throw new ExecutionException("ManualOrder",
            "Reconcile the account before submitting.");
        if (!broker.Complete)
            throw new ExecutionException("ManualOrder", "Reconcile the account before submitting.");
        if (!snapshot.AppliedQuoteSymbols.Contains(context.Symbol, StringComparer.Ordinal))
            throw new ExecutionException("ManualOrder",
                "Apply this instrument to the connected account. Reconciliation runs automatically before submitting.");
        var quoteIssue = ExecutionQuoteReadinessIssue(snapshot, null, (_executionClock ?? TimeProvider.System).GetUtcNow(), context.Symbol);
        if (quoteIssue is not null)
            throw new ExecutionException("ManualOrder", "Waiting for usable market data: " + quoteIssue);
        return snapshot.WithVerifiedPrices(instrument);
    }

    internal async Task SubmitManualOrderReviewAsync(ExecutionManualOrderReview review)
    {
        // Re-validated with the armed checks because the account may have changed while the ticket
        // was open.
        ValidateManualOrderContext(review.Context, true);
        if (review.Order.Symbol != review.Context.Symbol)
            throw new ExecutionException("ManualOrder",
                "The reviewed instrument changed. Reopen the order ticket.");
        DemandExecutionFeature();
        await EnsureDirectTradingAsync([review.Order.Symbol], acknowledgeTrustedCode: true);
        var intent = await review.Context.Session.SubmitManualAsync(review.Order,
            review.RequestReference);
        if (intent.Status != ExecutionIntentStatus.Acknowledged)
        {
            // The status text is set before throwing, so it stays available after the error.
            // Unknown keeps its own code, and every other status is reported as BrokerRejected.
            ExecutionManualOrderStatusText = $"Local request {intent.LocalOrderId} · {intent.Status}. {ExecutionIntentPresentation.Description(intent)}";
            throw new ExecutionException(intent.Status == ExecutionIntentStatus.Unknown
                    ? "Unknown" : "BrokerRejected",
                ExecutionManualOrderStatusText)
            { CommandDiagnostic = intent.CommandDiagnostic };
        }
        // Acknowledgement is not a fill, so the Orders page is opened to follow the order.
        ExecutionManualOrderStatusText = $"Local request {intent.LocalOrderId} was acknowledged. Review its status in Orders; acknowledgement does not confirm a fill.";
        ShowExecutionPage(ExecutionWorkspacePage.Orders);
    }

    internal int MarketDisplayRefreshCount { get; private set; }

    void StartMarketDisplayTimer()
    {
        // The Tick handler is attached once, so starting the timer again does not add duplicate
        // refreshes.
        if (!_marketDisplayTimerConfigured)
        {
            _marketDisplayTimerConfigured = true;
            _marketDisplayTimer.Tick += (_, _) => RefreshMarketDisplayFrame();
        }
        _marketDisplayTimer.Start();
    }
}
