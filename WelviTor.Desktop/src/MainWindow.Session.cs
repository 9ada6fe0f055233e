/*
 * Turns Data-page selections into a reviewable run request, runs that request through the session,
 * mirrors session state in the window, coordinates closing with draft flushing and worker
 * shutdown, and builds the Settings page for display and update preferences. UseSelectedData
 * writes its request into the workflow editor. RunCurrentAsync later reads that editor JSON back,
 * runs it under Track, and opens the finished run. Session change notifications are marshalled
 * onto the dispatcher and handled by UpdateSessionStatus, which refreshes status text, progress
 * and page enablement. Closing takes two cancelled passes: the first flushes editor recovery, the
 * second waits for any busy worker, and each ends by queueing a fresh Close.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Holds the defaults until InitializePreferences replaces them with the workspace's stored
    /// preferences.
    /// </summary>
    public StudioPreferences Preferences { get; private set; } = StudioPreferences.Default;
    public event Action<StudioPreferences>? DisplayPreferencesChanged;
    public ComboBox DisplayTimeZoneSelector { get; } = new();
    public TextBox BaseCurrencySetting { get; } = new();
    public TextBox UpdateManifestSetting { get; } = new();
    public TextBox UpdatePublicKeySetting { get; } = new();
    /// <summary>
    /// Stays null when the production update configuration is present, because
    /// BuildPreferenceSettings returns before creating this button.
    /// </summary>
    public Button? CheckUpdateButton { get; private set; }
    public UpdateCheckResult? LastUpdateCheck { get; private set; }
    public TextBlock UpdateCheckStatus { get; } = new();
    /// <summary>
    /// Has two paths. With an editor artifact in Forms mode, the form's own values become the
    /// request. Otherwise a demonstration request is built from the selected datasets, loaded into
    /// the editor and written as JSON. Nothing runs here: RunCurrentAsync later executes whatever
    /// JSON the editor holds.
    /// </summary>
    public void UseSelectedData(WorkflowOperation operation)
    {
        // Read before any request is loaded, because loading can replace the concurrency box text.
        // Capturing it first lets the literal "Auto" be put back afterwards.
        var performanceAuto = _workflowForms[operation].Fields.TryGetValue(
            nameof(SearchOptions.MaximumConcurrency), out var performanceBox) &&
            SearchConcurrency.IsAutomatic(performanceBox.Text);
        if (CurrentEditorArtifact() is not null && WorkflowMode(operation) == WorkflowInputMode.Forms)
        {
            PrepareAutomaticWorkflowInputs();
            var formRequest = ApplyWorkflowForm(operation);
            LoadWorkflowRequest(operation, formRequest);
            if (performanceAuto)
                performanceBox.Text = "Auto";
            SetWorkflowMode(operation, false);
            _status.Text = $"{operation}: current form values, selected data and exact validated strategy settings prepared for review. Nothing has run.";
            return;
        }
        // Ordinal ordering by DatasetId makes the request's dataset list and the first execution
        // dataset independent of the order in which items were selected.
        var selectedDatasets = ResolveFormDatasets(operation).OrderBy(dataset => dataset.DatasetId, StringComparer.Ordinal).ToArray();
        if (selectedDatasets.Length == 0)
            throw new InvalidOperationException("Select at least one execution dataset in Data first.");

        // Ancillary kinds stay in the request's dataset list. Only trade, quote and bar datasets
        // supply the RoundTrip symbol and the Research time span.
        var executionDatasets = selectedDatasets.Where(dataset => dataset.Metadata.Kind is DataKind.Trade or DataKind.Quote or DataKind.Bar).ToArray();
        if (executionDatasets.Length == 0)
            throw new InvalidOperationException("Select an execution dataset (trade, quote, or bar), with ancillary data if needed.");

        // Editing a strategy can leave a Forms cell temporarily invalid. Keep any
        // other complete selections exactly as configured and discard only the
        // missing or invalid ones.
        var executionModes = WelviTor.Studio.WorkflowDatasetSelection.RetainAvailableChoices(selectedDatasets, WorkflowExecutionModes(operation));
        var instruments = WelviTor.Studio.WorkflowDatasetSelection.ResolveInstruments(selectedDatasets, executionModes);

        var cash = WorkflowForms.ParseDecimal(_initialCash.Text);
        var commission = WorkflowForms.ParseDecimal(_commission.Text);
        // A negative value is rejected after parsing. Zero cash or zero commission is accepted.
        if (cash < 0m) throw new FormatException("Initial cash must be a nonnegative decimal using a period decimal separator.");
        if (commission < 0m) throw new FormatException("Commission per fill must be a nonnegative decimal using a period decimal separator.");

        // Liquidity falls back to EventVolume when nothing is selected. Trade history is always
        // captured, while equity trace and current-quote market orders follow the per-operation
        // checkboxes.
        var replay = new ReplayConfig(
            _currency.Text.Trim(),
            cash,
            instruments,
            commission,
            MarginModel.ResearchLedger,
            _liquidity.SelectedItem is LiquidityModel liquidity ? liquidity : LiquidityModel.EventVolume,
            ParseFormFxAge(operation)) { CaptureEquityTrace = _equityCaptureChoices[operation].IsChecked == true, CaptureTradeHistory = true, CurrentQuoteMarketOrders = _currentQuoteChoices[operation].IsChecked == true };
        replay = ApplyMixedFillForm(operation, replay, selectedDatasets);
        // Only the bundled RoundTrip example gets preset inputs: its Symbol comes from the first
        // execution dataset in ordinal order. A Backtest fixes Quantity at "1", and other
        // operations search Quantity over 1, 2 and 3.
        var structuredRoundTrip = StrategyTypeEditor.Text.Trim() == "StudioExamples.RoundTrip";
        var constants = structuredRoundTrip ? new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Symbol"] = executionDatasets[0].Metadata.Instrument.Symbol
        } : new Dictionary<string, string>(StringComparer.Ordinal);
        if (structuredRoundTrip && operation == WorkflowOperation.Backtest)
            constants["Quantity"] = "1";
        ParameterDomain[] domains = structuredRoundTrip && operation != WorkflowOperation.Backtest
            ? [new("Quantity", ["1", "2", "3"])]
            : [];
        // Defaults to Genetic when this operation has no method selector or nothing is selected in
        // it.
        var method = _searchMethods.TryGetValue(operation, out var combo) && combo.SelectedItem is SearchMethod selected
            ? selected : SearchMethod.Genetic;
        var options = new SearchOptions(method, 100, SearchConcurrency.Automatic, -1, -1,
            false, 1, 10, 10, 20);
        FoldPlan[] folds = [];
        // Builds one demonstration fold by splitting the span into calibration, validation and
        // final thirds in ticks. For a 10-tick span from T, calibration is [T,T+3), validation
        // [T+3,T+6) and the last window [T+6,T+10), so the remainder lands in the last window.
        if (operation == WorkflowOperation.Research)
        {
            var chronologicalStart = executionDatasets.Min(dataset => dataset.Events.FirstUtc);
            // One tick is added so the exclusive end still covers the latest event.
            var chronologicalEnd = executionDatasets.Max(dataset => dataset.Events.LastUtc).AddTicks(1);
            var span = chronologicalEnd.UtcTicks - chronologicalStart.UtcTicks;
            // Requiring at least 3 ticks gives every window at least one tick. With span 3, the
            // cut points fall at T+1 and T+2.
            if (span < 3) throw new InvalidOperationException("The selected data span is too short to create three demonstration windows. Choose a longer dataset or edit the Research folds table.");
            var calibrationEnd = chronologicalStart.AddTicks(span / 3);
            var validationEnd = chronologicalStart.AddTicks(span * 2 / 3);
            folds = [new(
                "demo_fold_1",
                new(chronologicalStart, calibrationEnd),
                new(calibrationEnd, validationEnd),
                new(validationEnd, chronologicalEnd))];
        }
        // Deliberately leave ResearchAsOf blank. The runtime derives it once
        // from the exact selected input versions, preventing stale local dates
        // and preventing two same-technology runs from sharing a workspace ID.
        var request = new StudioRunRequest(
            operation,
            selectedDatasets.Select(static dataset => dataset.DatasetId).ToArray(),
            replay,
            constants,
            domains,
            options,
            folds);
        // The request is loaded before the Auto text is restored, for the same reason given where
        // performanceAuto is captured.
        LoadWorkflowRequest(operation, request);
        if (performanceAuto)
            performanceBox.Text = "Auto";
        WriteWorkflowJson(operation, request);
        SetWorkflowMode(operation, false);
        _status.Text = $"{operation}: settings prepared from {selectedDatasets.Length} selected dataset(s). Review the settings before running.";
    }
    /// <summary>
    /// Runs exactly what the request editor holds, not the live form. The license demand applies
    /// only when online activation exists.
    /// </summary>
    public async Task<WorkspaceOutcome> RunCurrentAsync(WorkflowOperation operation)
    {
        if (_activation.Online is not null) _activation.DemandLicensedFeature("research");
        var request = JsonSerializer.Deserialize<StudioRunRequest>(RequestEditor(operation).Text, Json)
            ?? throw new InvalidDataException("Choose data and review the settings before running.");
        // The operation is overwritten, so JSON carrying a different operation still runs as the
        // operation of this tab.
        request = request with { Operation = operation };
        // This busy check comes after parsing, so malformed JSON reports a parse error even while
        // another run is active.
        if (_session.IsBusy) throw new InvalidOperationException("Wait for the active operation before starting another run.");
        SaveRunInstrumentConventions(request);
        if (OptimizationWindow is not null)
            throw new InvalidOperationException("An optimization is already running.");
        OptimizationProgressWindow? progress = null;
        WorkspaceOutcome outcome;
        try
        {
            // Only Optimize gets a progress window. It is registered in OptimizationWindow, and
            // that registration also blocks a second run through the check above.
            if (operation == WorkflowOperation.Optimize)
            {
                progress = new OptimizationProgressWindow(_session, request.Options.MaximumEvaluations,
                    CurrentTheme) { Owner = this };
                OptimizationWindow = progress;
                progress.Show();
            }
            outcome = await Track(_session.RunAsync(request));
        }
        finally
        {
            // Runs on success, failure and cancellation alike. The slot is cleared only if it
            // still points at this window, so it never clears a newer one.
            progress?.Complete();
            if (ReferenceEquals(OptimizationWindow, progress)) OptimizationWindow = null;
        }
        // The runtime returns after committing run.json and a complete snapshot.
        // Show that completed identity immediately while the person can still see
        // the WPF window state.
        await ShowCompletedRunAsync(outcome);
        return outcome;
    }

    /// <summary>
    /// Both outcome version counters are bumped before the run list refreshes and the new run
    /// opens.
    /// </summary>
    private async Task ShowCompletedRunAsync(WorkspaceOutcome outcome)
    {
        _outcomeReadVersion++;
        _outcomeDisplayVersion++;
        await RefreshRunsAsync(outcome.RunId);
        await OpenRunAsync(outcome.RunId);
    }
    public void CancelCurrent() => _session.Cancel();
    /// <summary>
    /// Records the task so OnClosing can await it. The field is cleared only if no newer task has
    /// replaced it, and status is refreshed whether the task succeeds or throws.
    /// </summary>
    private async Task<T> Track<T>(Task<T> task)
    {
        _activeTask = task;
        try { return await task; }
        finally
        {
            if (ReferenceEquals(_activeTask, task)) _activeTask = null;
            UpdateSessionStatus();
        }
    }
    /// <summary>
    /// The page and error context are captured before awaiting. A failure is reported only if the
    /// user is still on the starting page, and it uses the starting context. Cancellation always
    /// reports its fixed message.
    /// </summary>
    private async Task UiAsync(Func<Task> operation)
    {
        var context = CurrentErrorContext;
        var page = CurrentPage;
        try { await operation(); }
        catch (OperationCanceledException) { _status.Text = "Task cancelled. Worker cleanup completed."; }
        catch (Exception ex) { if (CurrentPage == page) ErrorPresentation.Show(_status, ex, context); }
    }
    /// <summary>
    /// The synchronous counterpart reads the error context at failure time and does not check the
    /// page.
    /// </summary>
    private void RunUi(Action operation)
    {
        try { operation(); }
        catch (OperationCanceledException) { _status.Text = "Action cancelled."; }
        catch (Exception ex) { ErrorPresentation.Show(_status, ex, CurrentErrorContext); }
    }
    /// <summary>
    /// Session changes can arrive off the UI thread, so updates are posted to the dispatcher. They
    /// are dropped once shutdown has begun, because the posted call would never run.
    /// </summary>
    private void OnSessionChanged()
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        if (Dispatcher.CheckAccess()) UpdateSessionStatus();
        else _ = Dispatcher.BeginInvoke(UpdateSessionStatus);
    }
    private void UpdateSessionStatus()
    {
        // Catalog loading text takes precedence over the session status. It is expected to be set
        // whenever _catalogLoading is true.
        _status.Text = _catalogLoading ? _catalogLoadingText! : _session.Status;
        UpdateBundledStrategyPresentation();
        _progress.Visibility = _session.IsBusy || _catalogLoading ? Visibility.Visible : Visibility.Collapsed;
        // The bar is indeterminate while the catalog loads or when the session reports no
        // percentage. Otherwise it shows that percentage.
        _progress.IsIndeterminate = _catalogLoading || _session.OperationProgress?.Percent is null;
        _progress.Value = _session.OperationProgress?.Percent ?? 0;
        _cancel.Visibility = _session.IsBusy ? Visibility.Visible : Visibility.Collapsed;
        UpdatePageInteraction();
        var validated = _session.ValidatedArtifact is not null;
        _validationState.Text = validated ? "Validated · current source" : "Validation required";
        StudioTheme.Bind(_validationState, TextBlock.ForegroundProperty, validated ? "Studio.Success" : "Studio.Muted");
        _dashboardValidation.Text = validated ? "Current" : "Pending";
        RefreshExecutionStrategies();
        RefreshWorkflowPresentation();
    }
    private void UpdatePageInteraction()
    {
        _pageHost.IsEnabled = !_closing;
        foreach (var (page, element) in _pages)
        {
            // Results and Execution stay enabled unless closing. Data, Backtest, Optimize and
            // Research are disabled while busy or while the catalog loads. Every other page is
            // disabled only while busy.
            var mutatesWorkspace = page is StudioPage.Data or
                StudioPage.Backtest or StudioPage.Optimize or StudioPage.Research;
            // Results and Execution stay available while Studio is busy; the
            // busy guard below still prevents writable actions. Data remains
            // mutation-locked until the active operation releases its service.
            element.IsEnabled = !_closing && (page is StudioPage.Results or StudioPage.Execution ||
                (!_session.IsBusy && (!mutatesWorkspace || !_catalogLoading)));
        }
        UseTrialParametersButton.IsEnabled = !_closing && !_session.IsBusy && _inspectedTrial is not null && SaveResultParameterButton.IsEnabled;
    }
    /// <summary>
    /// Posted at Background priority so the close runs after the current close handler has
    /// returned. The flag stops duplicate posts, and state is checked again when the posted call
    /// runs, because the window may already have closed.
    /// </summary>
    private void QueueOwnerCloseAfterCleanup()
    {
        if (_ownerWindowClosed || _ownerCloseQueued ||
            Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        _ownerCloseQueued = true;
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            _ownerCloseQueued = false;
            if (_ownerWindowClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            Close();
        });
    }

    /// <summary>
    /// Subscribes before cancelling, then checks once, so a session that is already idle completes
    /// at once and an idle transition cannot slip between the check and the subscription.
    /// </summary>
    private async Task CancelAndWaitForStudioIdleAsync()
    {
        // RunContinuationsAsynchronously keeps the awaiting continuation from running inline
        // inside a Changed handler.
        var idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChanged()
        {
            if (!_session.IsBusy && !idle.Task.IsCompleted)
                _ = Dispatcher.BeginInvoke(() => idle.TrySetResult());
        }
        _session.Changed += OnChanged;
        try
        {
            OnChanged();
            _session.Cancel();
            await idle.Task;
        }
        finally { _session.Changed -= OnChanged; }
    }
    /// <summary>
    /// Must set args.Cancel before its first await, because WPF reads it when the handler returns.
    /// Each deferred phase then re-closes through QueueOwnerCloseAfterCleanup, which re-enters this
    /// handler.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs args)
    {
        // A successful blocking delete closes its owner window inside DeleteSelectedResults.
        // Allow that transition after its own worker cleanup has finished.
        if (_ownerWindowClosed || BlockForOwnedDataOperationClose(args)) return;
        if (!_draftCloseFlushed)
        {
            args.Cancel = true;
            // A repeated close request during the flush stays cancelled and is otherwise ignored.
            if (_draftClosing) return;
            _draftClosing = true;
            _closing = true;
            _pageHost.IsEnabled = false;
            try
            {
                await FlushEditorRecoveryOnCloseAsync();
                _draftCloseFlushed = true;
                QueueOwnerCloseAfterCleanup();
            }
            catch (Exception ex)
            {
                // If the flush fails, the window stays open and usable, and _draftCloseFlushed
                // stays false so the next close tries the flush again.
                _closing = false;
                _pageHost.IsEnabled = true;
                DraftMessage("Could not save editor recovery: " + ex.Message);
            }
            finally { _draftClosing = false; }
            return;
        }
        // Once drafts are flushed, an idle session lets this close proceed normally.
        if (!_session.IsBusy) { _closing = true; return; }
        args.Cancel = true;
        if (_waitingForWorkerClose) return;
        _waitingForWorkerClose = true;
        _closing = true;
        _pageHost.IsEnabled = false;
        // ServiceLock is run-lifetime scoped. Do not close a paid WPF window while
        // a current strategy/replay/research worker still owns that scope.
        _status.Text = "Cancelling task and waiting for the worker to exit…";
        try
        {
            await CancelAndWaitForStudioIdleAsync();
            // After idle, the tracked task is awaited too, so its finally logic (status, progress
            // window) finishes before the window closes.
            if (_activeTask is { } task) await task;
        }
        catch (Exception)
        {
            // The visible operation owns its failure and has already run its
            // cancellation/close cleanup. Do not start overlapping exception
            // handling from the close callback.
            return;
        }
        finally
        {
            _waitingForWorkerClose = false;
            // The return inside catch still runs this finally, so a close is queued even when the
            // run failed.
            QueueOwnerCloseAfterCleanup();
        }
    }
    public string FormatDisplayTime(DateTimeOffset instant, string format = "yyyy-MM-dd HH:mm:ss zzz") =>
        Preferences.FormatTime(instant, format);
    /// <summary>
    /// The currency box starts on the preference default. The handler is attached after the initial
    /// text assignment, so only later edits made outside _applyingPreferenceCurrency clear the
    /// default flag. A pending update check is cancelled when the window closes.
    /// </summary>
    private void InitializePreferences()
    {
        Preferences = StudioPreferencesStore.Load(_session.Options.WorkspaceRoot, out var warning);
        _currency.Text = Preferences.BaseCurrency;
        _currencyUsesPreferenceDefault = true;
        _currency.TextChanged += (_, _) =>
        {
            if (!_applyingPreferenceCurrency)
                _currencyUsesPreferenceDefault = false;
        };
        _currency.ToolTip = "Uses Settings → Base currency for new research. You may enter a different account currency for this setup.";
        _preferenceStatus.Text = warning ?? "Display changes do not alter stored UTC timestamps or completed results.";
        Closed += (_, _) => _updateCheckCancellation?.Cancel();
    }
    private FrameworkElement BuildPreferenceSettings()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
        panel.Children.Add(Label("Display and research defaults", 20, FontWeights.SemiBold));
        panel.Children.Add(Label("These settings apply across this workspace. Existing run requests, result currencies, exchange calendars and broker accounts keep their original meaning.", 13, null, Muted));
        var row = new WrapPanel();
        AutomationProperties.SetAutomationId(DisplayTimeZoneSelector, "SettingsDisplayTimeZone");
        // Windows zone IDs are converted to IANA IDs where a mapping exists; otherwise the Windows
        // ID is kept.
        var latin = TimeZoneInfo.GetSystemTimeZones().Select(zone =>
            new DisplayZone(TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : zone.Id,
                zone.DisplayName)).ToList();
        // Ensures the saved zone and UTC are selectable. UTC is inserted last at index 0, so it
        // ends up first in the list.
        if (!latin.Any(zone => zone.Id == Preferences.DisplayTimeZoneId))
            latin.Insert(0, new(Preferences.DisplayTimeZoneId, Preferences.DisplayTimeZone.DisplayName));
        if (!latin.Any(zone => zone.Id == "UTC"))
            latin.Insert(0, new("UTC", "(UTC) Coordinated Universal Time"));
        DisplayTimeZoneSelector.ItemsSource = latin;
        DisplayTimeZoneSelector.DisplayMemberPath = nameof(DisplayZone.Label);
        DisplayTimeZoneSelector.SelectedValuePath = nameof(DisplayZone.Id);
        DisplayTimeZoneSelector.SelectedValue = Preferences.DisplayTimeZoneId;
        DisplayTimeZoneSelector.ToolTip = "Display time zone for timestamps throughout Studio. Also supplies missing CSV source time zones on new imports. Existing data and explicit UTC range inputs are unchanged.";
        BaseCurrencySetting.Text = Preferences.BaseCurrency;
        BaseCurrencySetting.MaxLength = 3;
        BaseCurrencySetting.ToolTip = "Default account currency for new research and missing CSV price currency on new imports. Existing data, outcomes and broker accounts are never converted.";
        // Attached after the initial selection is set, so opening Settings keeps the saved
        // currency. Each later zone change overwrites any manually typed base currency with the
        // regional default.
        DisplayTimeZoneSelector.SelectionChanged += (_, _) =>
        {
            if (DisplayTimeZoneSelector.SelectedValue is string id)
                BaseCurrencySetting.Text = RegionalCurrencyDefaults.ForTimeZone(id);
        };
        row.Children.Add(Field("Display time zone", DisplayTimeZoneSelector, 490));
        row.Children.Add(Field("Base currency", BaseCurrencySetting, 220));
        var save = Button("Save display settings", "SaveDisplayPreferences", SaveDisplayPreferences);
        save.Margin = new Thickness(0, 18, 8, 0);
        row.Children.Add(save);
        panel.Children.Add(row);
        panel.Children.Add(Label("A new time zone suggests JPY for Japan, EUR for European zones, and USD elsewhere. Base currency remains editable. New CSV imports use these settings only when source time zone or price currency is missing. Change imported values through Edit metadata; existing datasets are not changed when you save Settings.", 13, null, Muted));
        StudioTheme.Bind(_preferenceStatus, TextBlock.ForegroundProperty, "Studio.Muted");
        _preferenceStatus.Margin = new Thickness(0, 8, 0, 20);
        panel.Children.Add(ErrorPresentation.Wrap(_preferenceStatus, "PreferenceStatus"));
        panel.Children.Add(Label("Dataset storage", 20, FontWeights.SemiBold));
        panel.Children.Add(Label("New imports already use compact storage. Use these maintenance tools only for older datasets or data unloaded by earlier versions.", 13, null, Muted));
        panel.Children.Add(Button("Manage dataset storage…", "ManageDatasetStorage", () => RunUi(OpenDatasetStorage)));
        panel.Children.Add(Label("Application updates", 20, FontWeights.SemiBold));
        // When a production update configuration exists, the installed-update controls replace the
        // manual feed fields, and the method returns early.
        var production = WelviTor.Distribution.ProductionUpdateConfiguration.Value;
        if (production is not null)
        {
            panel.Children.Add(BuildInstalledUpdateControls(production));
            return panel;
        }
        panel.Children.Add(Label("Independent preview 0.7.0 · manual checks only", 12, FontWeights.SemiBold));
        panel.Children.Add(Label("Configure the publisher's signed update feed and public verification key. Verify the key fingerprint through an independent publisher channel before saving. A check never downloads or launches an installer.", 13, null, Muted));
        UpdateManifestSetting.Text = Preferences.UpdateManifestUrl;
        UpdatePublicKeySetting.Text = Preferences.UpdatePublicKey;
        UpdateManifestSetting.ToolTip = "Public HTTPS URL of a signed WelviTorer Studio independent-preview manifest.";
        UpdatePublicKeySetting.ToolTip = "Publisher RSA 3072/4096-bit SPKI public key encoded in Base64. Never enter a private key.";
        panel.Children.Add(Field("Publisher HTTPS manifest URL", UpdateManifestSetting, 780));
        panel.Children.Add(Field("Publisher public verification key · Base64 SPKI", UpdatePublicKeySetting, 780));
        var updateRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
        updateRow.Children.Add(Button("Save update configuration", "SaveUpdateConfiguration", SaveUpdatePreferences));
        // Runs through UiAsync, so a failed check is shown in the status area rather than thrown
        // out of the click handler.
        CheckUpdateButton = Button("Check update", "CheckUpdate", async () => await UiAsync(CheckForUpdatesAsync));
        updateRow.Children.Add(CheckUpdateButton);
        panel.Children.Add(updateRow);
        StudioTheme.Bind(UpdateCheckStatus, TextBlock.ForegroundProperty, "Studio.Muted");
        AutomationProperties.SetAutomationId(UpdateCheckStatus, "UpdateCheckStatus");
        // Reflects the saved preferences, not unsaved text in the boxes. A fingerprint is computed
        // only when both the URL and the key are present.
        UpdateCheckStatus.Text = Preferences.UpdateManifestUrl.Length == 0 || Preferences.UpdatePublicKey.Length == 0
            ? "Not configured. No update server will be contacted until you configure and explicitly check it."
            : "Ready for a manual signed-manifest check. Publisher key SHA-256: " +
              UpdateCheckService.PublicKeyFingerprint(Preferences.UpdatePublicKey);
        panel.Children.Add(ErrorPresentation.Wrap(UpdateCheckStatus, "UpdateCheckStatus"));
        return panel;
    }
}
