/*
 * Keeps the execution workspace's presentation in step with the session: it works out whether the
 * selected strategy instance may start and shows the first blocking reason. It also refreshes
 * broker display data and position quote marks on a timer, rebinds timestamp columns to the
 * display time zone preference, and shows per-field feedback for account limits. It reads
 * closed-position history from the current session, with a 30-second cooldown after a failed read.
 * Async reads capture `_execution` before awaiting and compare it by reference afterwards, so
 * results from a replaced session are dropped. `_executionHistoryTask` and `_brokerDisplayTask`
 * keep reads from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace
{
    /// <summary>
    /// The start issue is the first match in an ordered if/else chain, so earlier checks hide later
    /// ones. For example, when busy and the snapshot is Faulted, only the wait message shows. The
    /// Start button is enabled only when no check yields an issue.
    /// </summary>
    private void UpdateDirectStartReadiness(bool busy, ExecutionSnapshot? snapshot)
    {
        var draft = _selectedExecutionInstance;
        var instanceRunning = IsExecutionInstanceRunning(draft?.Id);
        var quantities = ReadExecutionQuantitySetup();
        // The quantity review text and the risk field feedback are refreshed on every call,
        // whatever the readiness outcome.
        _executionQuantityReview.Text = quantities.Text;
        UpdateExecutionRiskFieldFeedback(quantities);
        // The hint panel shows only when the snapshot has an instance with the draft's id that has
        // an error or is recovering its feed. A null snapshot makes the comparison false, so the
        // panel collapses.
        _executionInstanceHintPanel.Visibility = snapshot?.StrategyInstances.Any(x =>
            x.Id == draft?.Id && (!string.IsNullOrEmpty(x.Error) || x.IsRecoveringFeed)) == true
                ? Visibility.Visible
                : Visibility.Collapsed;
        // Mirrors the enabled state of the reconcile button on the Connection side rather than
        // computing its own.
        ExecutionStrategyReconcileButton.IsEnabled = ReconcileExecutionButton.IsEnabled;
        ExecutionStrategyReconcileButton.ToolTip = "Reconcile this account in Connection. Reconciliation stops running strategies; restart them explicitly when ready.";
        // The lookup runs only with a snapshot; a null draft passes an empty symbol list.
        var unresolvedRequest = snapshot is null
            ? null
            : ExecutionUnresolvedRequest(snapshot, draft?.Symbols ?? [], requireAvailableCapital: true);
        // The button is hidden when there is no unresolved request, and it is disabled while busy
        // even when shown.
        ExecutionReadinessReviewOrdersButton.Visibility = unresolvedRequest is null ? Visibility.Collapsed : Visibility.Visible;
        ExecutionReadinessReviewOrdersButton.IsEnabled = unresolvedRequest is not null && !busy;
        ExecutionReadinessReviewOrdersButton.Content = unresolvedRequest is null
            ? "Open unresolved request in Journal"
            : "Open request " + unresolvedRequest.LocalOrderId + " in Journal";
        string? issue;
        if (busy)
        {
            issue = "Wait for the current account or setup operation to finish.";
        }
        else if (snapshot?.StrategyInstances.FirstOrDefault(x => x.Id == draft?.Id) is { IsRecoveringFeed: true } recoveringInstance)
        {
            // A recovering feed is checked before the quote wait status, so an instance with both
            // shows the recovery text.
            issue = recoveringInstance.FeedRecoveryStatus + ". Stop cancels automatic restart.";
        }
        else if (snapshot?.StrategyInstances.FirstOrDefault(x => x.Id == draft?.Id)?.QuoteWaitStatus is { } quoteWait)
        {
            issue = quoteWait;
        }
        else if (instanceRunning)
        {
            // Running takes precedence over an unresolved request, a Faulted state and every setup
            // check below.
            issue = "Running · use Stop this strategy to stop this instance.";
        }
        else if (snapshot is not null && unresolvedRequest is not null)
        {
            issue = ExecutionUnresolvedRequestGuidance(snapshot, unresolvedRequest);
        }
        else if (snapshot?.State == ExecutionState.Faulted)
        {
            issue = "Strategy stopped after an account error. Use Reconcile account below; restart explicitly after it succeeds.";
        }
        else if (SelectedStrategyPendingOrderIssue(snapshot) is { } ownPendingOrderIssue)
        {
            issue = ownPendingOrderIssue;
        }
        else if (draft is null || SelectedExecutionSource() is null)
        {
            issue = "Choose a validated strategy in this row's Strategy cell.";
        }
        else if (draft.Symbols.Count == 0)
        {
            issue = "Choose this strategy's instruments and Apply instruments.";
        }
        else if (StrategySetupIssue(draft) is { } strategySetupIssue)
        {
            issue = strategySetupIssue;
        }
        else if (snapshot is not null && snapshot.StrategyInstances.Any(x =>
            x.Id != draft.Id && x.State == ExecutionStrategyInstanceState.Running &&
            x.Symbols.Intersect(draft.Symbols, StringComparer.Ordinal).Any()))
        {
            issue = "Choose instruments not controlled by another running strategy, or stop that strategy first.";
        }
        else if (ExecutionTrustedCodeAcknowledgement.IsChecked != true)
        {
            issue = "Review this strategy's code and parameters, then tick its trust acknowledgement.";
        }
        else if (draft.Mode == ExecutionMarketMode.Trades && CurrentLiveMarketSnapshot.Kind == LiveMarketSourceKind.None)
        {
            issue = "Choose a trade-capable source in Data, or select Quotes or QuoteMidpointBars in event feed settings.";
        }
        else
        {
            // A blocking quantity issue wins over the direct trading check; the instance is ready
            // only when both return null.
            issue = quantities.BlockingIssue ?? DirectTradingReadinessIssue(draft.Symbols);
        }
        ExecutionUseSelectedSymbolButton.Visibility = HasSingleSymbolMismatch(draft)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The content is set even when the button is hidden; with no draft it reads "Use  as
        // strategy Symbol".
        ExecutionUseSelectedSymbolButton.Content = "Use " + draft?.Symbols.FirstOrDefault() + " as strategy Symbol";
        ExecutionUseSelectedSymbolButton.IsEnabled = !busy && HasSingleSymbolMismatch(draft);
        StartExecutionStrategyButton.IsEnabled = issue is null;
        // A null issue can only come from the final else branch, which is reached only after the
        // draft null check, so draft is non-null here.
        var readiness = issue
            ?? "Ready to start · " + draft!.Name +
               ". Start this strategy runs its selected code and parameters. Broker rules apply.";
        StartExecutionStrategyButton.ToolTip = readiness;
        _executionStartReadiness.Text = readiness;
        _executionRiskReadiness.Text = "Studio risk limits and manual arming are not required. Start a strategy or submit a reviewed order after reconciliation.";
    }

    private void StartBrokerDisplayTimer()
    {
        // A tick starts a refresh only while the workspace and live feed are open, a broker feed
        // is selected and supported, and the previous refresh task has completed, so display
        // refreshes never overlap.
        _brokerDisplayTimer.Tick += (_, _) =>
        {
            if (!_executionClosed && !_liveFeedClosed && IsBrokerLiveFeedSelected && _execution is not null &&
                HasConnectedExecutionBroker && SupportsConnectedBrokerFeed &&
                (_brokerDisplayTask is null || _brokerDisplayTask.IsCompleted))
                _brokerDisplayTask = RefreshBrokerDisplayAsync();
        };
        _brokerDisplayTimer.Start();
    }

    private async System.Threading.Tasks.Task RefreshBrokerDisplayAsync()
    {
        // The session is captured before awaiting so the result can be matched against whatever
        // `_execution` holds afterwards.
        ExecutionSession session = _execution!;
        try
        {
            await session.RefreshDisplayAsync(_brokerDisplayCancellation.Token);
            // The UI is touched only if nothing closed during the await and the same session is
            // still current with the broker feed selected.
            if (!_executionClosed && !_liveFeedClosed && ReferenceEquals(session, _execution) && IsBrokerLiveFeedSelected)
            {
                RefreshLiveFeedPresentation();
                RefreshPositionQuoteMarks();
            }
        }
        catch (OperationCanceledException) when (_brokerDisplayCancellation.IsCancellationRequested)
        {
        }
    }

    private void RefreshPositionQuoteMarks()
    {
        var snapshot = PresentationSnapshot;
        // Rows are projected from the snapshot's position display and the loaded history, then
        // quote marks are applied using the current time from the injected clock or the system
        // clock.
        var rows = ExecutionPositionLegRow.Project(snapshot?.PositionDisplaySnapshot, _executionPositionHistory,
            snapshot?.Connection?.Provider, snapshot?.Connection?.Instruments);
        rows = ExecutionPositionLegRow.MarkQuotes(rows, _execution?.DisplayMarketData,
            snapshot?.Connection?.Instruments, (_executionClock ?? TimeProvider.System).GetUtcNow(), 60000);
        // Rows are matched by Id when the grid items are updated.
        UpdateExecutionGridItems(ExecutionPositionLegsGrid, rows, value => value.Id);
    }

    private void InitializeExecutionDisplayTimes()
    {
        RefreshExecutionDisplayTimes();
        DisplayPreferencesChanged += OnExecutionDisplayPreferencesChanged;
        // Unsubscribing on Closed stops preference changes from reaching a closed workspace.
        Closed += (_, _) => DisplayPreferencesChanged -= OnExecutionDisplayPreferencesChanged;
    }

    private void OnExecutionDisplayPreferencesChanged(StudioPreferences _)
    {
        RefreshExecutionDisplayTimes();
        UpdateExecutionPresentation();
    }

    /// <summary>
    /// Only text columns whose binding path is one of the listed time properties are rebound; every
    /// other column is left alone.
    /// </summary>
    private void RefreshExecutionDisplayTimes()
    {
        foreach (var grid in new[] { ExecutionPositionsGrid, ExecutionPositionLegsGrid, ExecutionFillsGrid, ExecutionHistoryGrid, ExecutionOrdersGrid, ExecutionIntentsGrid })
        {
            foreach (var column in grid.Columns.OfType<DataGridTextColumn>())
            {
                // Running this again still matches, because the replacement binding keeps the same
                // path.
                if (column.Binding is not System.Windows.Data.Binding binding || binding.Path?.Path is not
                    ("TimestampUtc" or "EntryTimeUtc" or "SubmittedUtc" or "RecordedUtc" or "ExitTimeUtc" or "ExpiresAt" or "LastFillTimeUtc" or "LastUpdatedUtc"))
                    continue;
                column.Binding = new System.Windows.Data.Binding(binding.Path.Path)
                {
                    Mode = ReferenceEquals(grid, ExecutionIntentsGrid) ? System.Windows.Data.BindingMode.TwoWay : System.Windows.Data.BindingMode.OneWay,
                    Converter = new ExecutionTimeConverter(this)
                };
                // The header gets the time zone id as a suffix, for example "Entry time · "
                // followed by `Preferences.DisplayTimeZoneId`. Unlisted time paths fall back to
                // "Time".
                column.Header = (binding.Path.Path switch
                {
                    "ExpiresAt" => "Expires",
                    "LastFillTimeUtc" => "Last fill",
                    "EntryTimeUtc" => "Entry time",
                    "ExitTimeUtc" => "Exit time",
                    "SubmittedUtc" => "Submitted time",
                    "LastUpdatedUtc" => "Last update time",
                    "RecordedUtc" => "Requested time",
                    _ => "Time"
                }) + " · " + Preferences.DisplayTimeZoneId;
            }
            // The refresh makes existing rows re-run the new converter.
            grid.Items.Refresh();
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException for a name never registered through BuildExecutionRiskField.
    /// </summary>
    public string ExecutionRiskIssueText(string name) => _executionRiskFeedback[name].Message.Text;

    private StackPanel BuildExecutionRiskField(string name, string caption, TextBox input)
    {
        var panel = Field(caption, input, 165);
        var feedback = new ExecutionFieldFeedback(input, "ExecutionRiskIssue" + name);
        // Dictionary.Add throws if the same field name is registered twice.
        _executionRiskFeedback.Add(name, feedback);
        panel.Children.Add(feedback.Message);
        return panel;
    }

    private void UpdateExecutionRiskFieldFeedback(ExecutionQuantitySetupReview review)
    {
        // Only issues targeting account limits are kept for these fields.
        _executionRiskQuantityIssues = review.FieldIssues.Where(x => x.Target == ExecutionQuantityFieldTarget.AccountLimit).ToArray();
        // Reading the limit fields records the unparseable ones, once the risk fields exist.
        if (_executionRisk.Count != 0) TryReadExecutionRiskLimits(out _, out _);
        ApplyExecutionRiskFieldFeedback();
        // Counts fields showing any message; one gives "1 field needs review" and three give "3
        // fields need review".
        var invalidCount = _executionRiskFeedback.Values.Count(x => x.Message.Text.Length != 0);
        // The expander may not exist yet when this first runs, so the header is updated only once
        // it does.
        if (ExecutionRiskLimitsExpander is not null)
        {
            ExecutionRiskLimitsExpander.Header = invalidCount == 0
                ? "Account limits · review before arming"
                : "Account limits · " + invalidCount + (invalidCount == 1 ? " field needs review" : " fields need review");
            ExecutionRiskLimitsExpander.ToolTip = invalidCount == 0
                ? null
                : "Expand to review the highlighted fields. A protective cap can be intentional; the sizing guidance does not increase it or prevent arming.";
        }
    }

    private void ApplyExecutionRiskFieldFeedback()
    {
        var failure = ReadExecutionRiskFieldFailure();
        foreach (var (name, feedback) in _executionRiskFeedback)
        {
            // A recorded unparseable input replaces all other messages for that field with
            // "Invalid value: …".
            var input = _executionRiskInputIssues.GetValueOrDefault(name);
            // Otherwise the read failure for this field and its quantity issues are joined by
            // newlines with exact duplicates removed. With no issues the message is empty, which
            // clears the feedback.
            var issues = input is null
                ? string.Join("\n", (failure is not null && failure.Name == name ? new[] { failure } : Array.Empty<ExecutionQuantityFieldIssue>())
                    .Concat(_executionRiskQuantityIssues.Where(x => x.Name == name)).Select(x => x.Message).Distinct(StringComparer.Ordinal))
                : "Invalid value: " + input;
            feedback.Set(issues, 180);
        }
    }

    public Task ExecutionHistoryTask => _executionHistoryTask;
    public Button? ExecutionHistoryRefreshButton { get; private set; }
    public string ExecutionHistoryStatusText => _executionHistoryStatus.Text;

    private FrameworkElement BuildExecutionHistory()
    {
        var panel = new StackPanel();
        panel.Children.Add(Label("Closed positions", 17, FontWeights.SemiBold));
        ExecutionHistoryRefreshButton = Button("Refresh history", "ExecutionRefreshHistory", StartExecutionPositionHistoryRefresh);
        panel.Children.Add(ExecutionHistoryRefreshButton);
        StudioTheme.Bind(_executionHistoryStatus, TextBlock.ForegroundProperty, "Studio.Muted");
        panel.Children.Add(_executionHistoryStatus);
        foreach (var (header, path) in new[] { ("Entry time", "EntryTimeUtc"), ("Exit time", "ExitTimeUtc"), ("Symbol", "Symbol"), ("Entry side", "Side"), ("Quantity", "Quantity"), ("PnL", "RoundedRealizedPnl"), ("Currency", "PnlCurrency"), ("Entry price", "AverageEntryPrice"), ("Exit price", "AverageExitPrice") })
            Column(ExecutionHistoryGrid, header, path);
        // Index 5 is the PnL column because of the order of the tuple list above; the display is
        // rounded to F2 in the invariant culture.
        var pnl = (DataGridTextColumn)ExecutionHistoryGrid.Columns[5];
        pnl.Binding = new System.Windows.Data.Binding("RoundedRealizedPnl") { StringFormat = "F2", ConverterCulture = CultureInfo.InvariantCulture };
        // Sorting uses the raw RealizedPnl, so rows with equal rounded values still sort by their
        // exact amount.
        pnl.SortMemberPath = "RealizedPnl";
        // The first two columns are the entry and exit times, widened to fit the time zone header.
        foreach (var column in ExecutionHistoryGrid.Columns.Take(2)) { column.Width = 220; column.MinWidth = 210; }
        ExecutionHistoryGrid.Height = 280;
        panel.Children.Add(ExecutionHistoryGrid);
        _executionHistoryExplanation = Label("", 11, null, Muted);
        panel.Children.Add(_executionHistoryExplanation);
        foreach (var (header, path) in new[] { ("FillId", "FillId"), ("BrokerOrderId", "BrokerOrderId"), ("Symbol", "Symbol"), ("Side", "Side"), ("Quantity", "Quantity"), ("Price", "Price"), ("Commission", "Commission"), ("TimestampUtc", "TimestampUtc") })
            Column(ExecutionFillsGrid, header, path);
        ExecutionFillsGrid.Height = 220;
        _executionReportedFills = new Expander
        {
            Header = "Executions · reported fills",
            Content = ExecutionFillsGrid,
            IsExpanded = false,
            Margin = new Thickness(0, 16, 0, 0)
        };
        panel.Children.Add(_executionReportedFills);
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Fire-and-forget for the button; failures are handled inside the read.
    /// </summary>
    private void StartExecutionPositionHistoryRefresh() => _ = RefreshExecutionPositionHistoryAsync();

    public Task RefreshExecutionPositionHistoryAsync()
    {
        // A caller arriving during a read gets the in-flight task, so concurrent calls share one
        // read.
        if (_executionHistoryTask is not null && !_executionHistoryTask.IsCompleted) return _executionHistoryTask;
        // When busy, closed or without a connection, nothing is read and a completed task is
        // returned.
        if (_executionBusy || _liveFeedBusy || _executionClosed || _execution?.Snapshot.Connection is null)
            return Task.CompletedTask;
        return _executionHistoryTask = ReadExecutionPositionHistoryAsync();
    }

    private async Task ReadExecutionPositionHistoryAsync()
    {
        var session = _execution;
        var connection = session?.Snapshot.Connection;
        // The connection identity is captured before awaiting so a failed read can later be tied
        // to this exact connection.
        var connectionIdentity = connection is null ? null : ExecutionConnectionIdentity.CanonicalJson(connection);
        using var cancellation = new System.Threading.CancellationTokenSource();
        _executionHistoryCancellation = cancellation;
        _executionHistoryBusy = true;
        // The fingerprint is recorded before the read so NeedsPositionHistoryRefresh treats this
        // snapshot state as already requested.
        _executionHistoryReadFingerprint = PositionHistoryFingerprint(session!.Snapshot);
        _executionPositionHistory = null;
        SetPositionHistoryStatus("Reading position history…");
        UpdateExecutionPresentation();
        try
        {
            var evidence = await session.ReadPositionHistoryAsync(cancellation.Token);
            // A result arriving after close or a session change is dropped, but the finally block
            // still clears the busy state.
            if (_executionClosed || !ReferenceEquals(session, _execution)) return;
            _executionPositionHistory = evidence;
            _executionPositionHistorySession = session;
            // Success schedules the next missing-entry retry for 30 seconds later and clears the
            // failure retry markers, ending any cooldown.
            _executionEntryRetryAfter = (_executionClock ?? TimeProvider.System).GetUtcNow().AddSeconds(30);
            _executionHistoryRetrySession = null;
            _executionHistoryRetryConnection = null;
            // The fills expander opens when no closed positions came back, so reported executions
            // are visible instead.
            _executionReportedFills.IsExpanded = evidence.ClosedPositions.Length == 0;
            // An unavailable reason wins; otherwise a count message is shown. Because + binds
            // tighter than ??, the FIFO suffix is added only when there is no reason, for example
            // "3 closed position(s) · refreshed … · recorded fills / FIFO".
            SetPositionHistoryStatus(evidence.ClosedPositionsUnavailableReason
                ?? (evidence.ClosedPositions.Length == 0
                    ? "No closed positions were returned in the available broker history. Reported executions are below."
                    : evidence.ClosedPositions.Length + " closed position(s) · refreshed " +
                        FormatDisplayTime(evidence.CapturedUtc, "yyyy-MM-dd HH:mm:ss zzz")) +
                    (evidence.IsExecutionDerived ? " · recorded fills / FIFO" : ""));
            // This overwrites the entry status that SetPositionHistoryStatus just set.
            if (HasMissingEntryTimes(session.Snapshot))
                _executionEntryStatus.Text = "Entry time is awaiting matching broker position records. Studio checks again in 30 seconds while this page is open. History shows the available records and any read errors.";
        }
        catch (Exception exception)
        {
            _executionPositionHistory = null;
            // The failing session, its connection identity and a retry time 30 seconds ahead start
            // the cooldown read by PositionHistoryRetryCoolingDown.
            _executionHistoryRetrySession = session;
            _executionHistoryRetryConnection = connectionIdentity;
            _executionHistoryRetryAfter = (_executionClock ?? TimeProvider.System).GetUtcNow().AddSeconds(30);
            _executionReportedFills.IsExpanded = true;
            // Messages from ExecutionException are shown as-is; any other exception gets a generic
            // message.
            SetPositionHistoryStatus(exception is ExecutionException executionFailure ? executionFailure.Message :
                "Position history is unavailable. Try Refresh history again. Reported executions remain available.");
        }
        finally
        {
            _executionHistoryCancellation = null;
            _executionHistoryBusy = false;
            // Runs on success, on failure and when the result was dropped; the using disposes the
            // token source after this block.
            if (!_executionClosed) UpdateExecutionPresentation();
        }
    }

    private void SetPositionHistoryStatus(string value)
    {
        _executionHistoryStatus.Text = value;
        // The history page and the entry status line share the same text.
        _executionEntryStatus.Text = value;
    }

    private void UpdateExecutionPositionHistoryControls(ExecutionSnapshot? snapshot)
    {
        // Lightspeed history is derived FIFO from fills, so the explanation differs from
        // broker-reported history.
        var lightspeed = snapshot?.Connection?.Provider == BrokerProvider.Lightspeed;
        _executionHistoryExplanation.Text =
            (lightspeed
                ? "Closed quantities are attributed FIFO from recorded Lightspeed fills. PnL is gross in instrument currency, excluding fees; broker lot allocation may differ. Missing older entries have blank entry time, price and PnL."
                : "Closed positions, entry/exit prices and realized PnL in account currency are reported by the broker. Missing PnL stays blank; no estimate or fee adjustment is applied.") +
            " Entry side is the original position direction. PnL is displayed to two decimal places without thousands separators; raw values are retained. Available history is limited to retained records. This list does not confirm an uncertain order request.";
        // The result is discarded; the call clears the retry markers when the session or
        // connection has changed.
        _ = PositionHistoryRetryCoolingDown(snapshot, (_executionClock ?? TimeProvider.System).GetUtcNow());
        // Loaded history is dropped when there is no connection, it came from another session, or
        // its account key differs. The status is cleared only if history had been loaded.
        if (snapshot?.Connection is null || !ReferenceEquals(_executionPositionHistorySession, _execution) ||
            _executionPositionHistory?.AccountKey != snapshot.Connection.AccountKey)
        {
            if (_executionPositionHistory is not null) SetPositionHistoryStatus("");
            _executionPositionHistory = null;
        }
        ExecutionHistoryRefreshButton!.IsEnabled = !_executionHistoryBusy && !_executionBusy && !_liveFeedBusy && !_executionClosed && snapshot?.Connection is not null;
        // The entry status shows only when the broker reports a nonzero position whose entry time
        // is still missing.
        _executionEntryStatus.Visibility = snapshot?.Broker?.Positions.Any(p => p.Quantity != 0) == true && HasMissingEntryTimes(snapshot)
            ? Visibility.Visible : Visibility.Collapsed;
        QueueAutomaticPositionHistoryRefresh(snapshot);
    }

    private bool HasMissingEntryTimes(ExecutionSnapshot? snapshot)
    {
        // A position counts as missing when its symbol has no key in the projected open entry
        // times; a null snapshot yields false.
        var entries = ExecutionPositionHistory.Project(snapshot?.Broker, _executionPositionHistory).OpenEntryTimes;
        return snapshot?.Broker?.Positions.Any(p => p.Quantity != 0 && !entries.ContainsKey(p.Symbol)) == true;
    }

    /// <summary>
    /// A refresh is needed when the fingerprint changed, no history is loaded, or entry times are
    /// missing and the retry time has passed. For example, missing entries 10 seconds after a
    /// successful read do not trigger one.
    /// </summary>
    private bool NeedsPositionHistoryRefresh(ExecutionSnapshot snapshot, string fingerprint, DateTimeOffset now) =>
        fingerprint != _executionHistoryReadFingerprint || _executionPositionHistory is null ||
        (HasMissingEntryTimes(snapshot) && now >= _executionEntryRetryAfter);

    private bool PositionHistoryRetryCoolingDown(ExecutionSnapshot? snapshot, DateTimeOffset now)
    {
        // Without a recorded failure there is no cooldown.
        if (_executionHistoryRetrySession is null) return false;
        // The cooldown applies only to the same session and an identical canonical connection; any
        // change clears it so the next read can start at once.
        if (!ReferenceEquals(_executionHistoryRetrySession, _execution) ||
            snapshot?.Connection is null ||
            ExecutionConnectionIdentity.CanonicalJson(snapshot.Connection) != _executionHistoryRetryConnection)
        {
            _executionHistoryRetrySession = null;
            _executionHistoryRetryConnection = null;
            return false;
        }
        return now < _executionHistoryRetryAfter;
    }
}
