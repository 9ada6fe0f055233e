/*
 * Joins several areas of the studio window: dataset preview refresh, a catalog time zone column,
 * the installed update panel, execution licence gates, the JQuants download window, and the
 * strategy source editor with its live compiler checks, library and file open and save, and draft
 * recovery. The editor code relies on shared state. `_editorRevision` marks which background
 * analysis is current. `_sourceDocument` marks which document an async open or save started on.
 * `_updating` brackets programmatic edits. The `_saved*` fields are the baseline that decides
 * whether edits are unsaved, and opening or saving resets them only after the document checks
 * pass.
 */
using System.IO;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using WelviTor.Charting;
using WelviTor.Activation;
using WelviTor.Data;
using WelviTor.Distribution;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using WelviTor.Studio;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Drops every cached preview, advances the preview version and cancels any running preview. An
    /// open preview window is then reloaded if its dataset is still listed, or closed if the
    /// dataset has gone.
    /// </summary>
    void InvalidateDatasetPreviews()
    {
        previewCache.Clear(); previewVersion++; previewCancellation?.Cancel();
        if (DataPreviewWindow is { DatasetId: { } id } preview)
        {
            // The reload is started but not awaited here; its task is kept in
            // DatasetPreviewCompletion.
            if (_datasets.Any(item => item.DatasetId == id))
                DatasetPreviewCompletion = OpenDatasetPreviewAsync(id);
            else preview.Close();
        }
    }

    /// <summary>
    /// The cell text and the tooltip both come from the manifest's layout time through one shared
    /// converter. ConverterParameter "description" selects the tooltip form. Sorting uses the
    /// TimeZone member path rather than the bound path.
    /// </summary>
    void AddSourceTimeZoneColumn()
    {
        var converter = new SourceTimeZoneConverter();
        // Basing the style on the default text column style keeps the normal cell look while
        // adding ellipsis trimming and the tooltip.
        var elementStyle = new Style(typeof(TextBlock), DataGridTextColumn.DefaultElementStyle);
        elementStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        elementStyle.Setters.Add(new Setter(ToolTipProperty, new Binding("Manifest.Layout.Time") { Converter = converter, ConverterParameter = "description" }));
        DataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "TimeZone",
            Binding = new Binding("Manifest.Layout.Time") { Converter = converter },
            SortMemberPath = "TimeZone",
            Width = new DataGridLength(1.1, DataGridLengthUnitType.Star),
            MinWidth = 118,
            ElementStyle = elementStyle,
        });
    }
    /// <summary>
    /// When non-empty, the automatic check on open reports that an installed update will apply on
    /// the next start.
    /// </summary>
    internal string[] UpdateRestartArguments { get; init; } = [];

    /// <summary>
    /// Creates a new InstalledUpdates for the policy and stores it in the field, replacing any
    /// earlier instance. The manual button and the automatic check on open share the local
    /// `checking` flag so they do not overlap.
    /// </summary>
    FrameworkElement BuildInstalledUpdateControls(UpdatePolicy policy)
    {
        _installedUpdates = new InstalledUpdates(policy);
        var panel = new StackPanel();
        TextBlock versionLabel = Label(_installedUpdates.InstalledVersion is { } version ? $"Installed version: {version}" : "Development build · not installed", 13, brush: Muted);
        IntegrationControls.Identify(versionLabel, "InstalledApplicationVersion");
        panel.Children.Add(versionLabel);
        TextBlock message = Label("Checking for updates…", 13, brush: Muted);
        // Declared first as null! because the click handler below refers to the button itself.
        Button checkForUpdates = null!;
        bool checking = false;
        checkForUpdates = Button("Check for updates", "InstalledUpdate", async () =>
        {
            // Ignores clicks while a check is running; the button is also disabled until the
            // finally block.
            if (checking) return;
            checking = true; checkForUpdates.IsEnabled = false; message.Text = "Checking the signed update feed…";
            // Only the three matched result types change the message; any other result leaves
            // "Checking the signed update feed…" shown. A thrown exception replaces the message
            // with its text, and the button is re-enabled in every case.
            try
            { switch (await _installedUpdates.CheckForUpdateAsync()) { case InstalledUpdateResult.UpToDate result: message.Text = $"{result.InstalledVersion} is up to date."; break; case InstalledUpdateResult.DevelopmentBuild: message.Text = "Installed updates are unavailable in this development build."; break; case InstalledUpdateResult.Applied result: message.Text = $"Installed {result.TargetVersion} through Velopack. Restart WelviTor Desktop to complete the update."; break; } }
            catch (Exception exception) { message.Text = $"Update unavailable. Your installed version was not changed. {exception.Message}"; }
            finally { checking = false; checkForUpdates.IsEnabled = true; }
        }, false);
        panel.Children.Add(message); panel.Children.Add(checkForUpdates);
        // Check once when the app is opened without delaying or blocking first use.
        async void CheckOnOpen(object? _, RoutedEventArgs __)
        { Loaded -= CheckOnOpen; await Task.Delay(500); if (!checking && !_closing && IsLoaded) try { await _installedUpdates.CheckForUpdateAsync(); message.Text = UpdateRestartArguments.Length > 0 ? "Update installed. It will be applied when WelviTor Desktop next starts." : "Last checked this session."; } catch { message.Text = "Last check could not reach the update feed."; } }
        // Detaching on Closed stops a later Loaded event from starting a check after the window
        // has closed.
        Closed += (_, _) => Loaded -= CheckOnOpen;
        // CheckOnOpen removes itself on its first run, so it runs at most once. After a 500 ms
        // delay it is skipped if a manual check is running, the window is closing or the window is
        // no longer loaded. Any successful result gives the same text, chosen only by whether
        // restart arguments are present.
        Loaded += CheckOnOpen;
        return panel;
    }

    /// <summary>
    /// With online activation, Live needs the "live-execution" feature and every other environment
    /// needs "paper-execution". An ActivationException is rethrown as an ExecutionException tagged
    /// "Activation". Without online activation only Live is checked, and other environments pass
    /// with no check.
    /// </summary>
    internal void DemandOnlineExecutionAuthorization(BrokerEnvironment environment)
    {
        if (_activation.Online is not null)
        {
            try { _activation.DemandLicensedFeature(environment == BrokerEnvironment.Live ? "live-execution" : "paper-execution"); }
            catch (ActivationException exception) { throw new ExecutionException("Activation", exception.Message); }
            return;
        }
        if (environment == BrokerEnvironment.Live) DemandLiveExecutionAuthorization();
    }

    /// <summary>
    /// Non-throwing counterpart of the demand above: null means no issue. Without online activation
    /// it returns null for every environment. Otherwise the message includes the activation status
    /// text.
    /// </summary>
    internal string? OnlineExecutionAuthorizationIssue(BrokerEnvironment environment)
    {
        if (_activation.Online is null) return null;
        ActivationStatus status = _activation.GetStatus();
        return status.HasFeature(environment == BrokerEnvironment.Live ? "live-execution" : "paper-execution")
            ? null : $"An active trial or licence is required before starting Paper or Live trading. {status.Message} Open Activation to confirm this PC's status.";
    }

    public Button? DownloadApiDataButton { get; private set; }
    public JQuantsDownloadWindow? DownloadWindow { get; private set; }
    internal bool IsStudioOperationActive => _session.IsBusy;
    /// <summary>
    /// Protected key storage is used unless the session uses an injected provider transport.
    /// </summary>
    internal bool UseProtectedProviderKeys => !_session.UsesInjectedProviderTransport;
    internal async Task<JQuantsHistoryResult> DownloadJQuantsHistoryAsync(JQuantsHistoryRequest request, string key, CancellationToken cancellationToken, IProgress<JQuantsHistoryProgress>? progress = null) => await Track(_session.DownloadJQuantsHistoryAsync(request, key, cancellationToken, progress));

    /// <summary>
    /// Keeps one download window at a time and must be called on the UI thread, since VerifyAccess
    /// throws otherwise. An existing window is activated and returned even while the session is
    /// busy, because that test comes before the busy check.
    /// </summary>
    public JQuantsDownloadWindow OpenJQuantsDownload(ProtectedSecretStore? protectedKeyStore = null)
    {
        Dispatcher.VerifyAccess();
        if (DownloadWindow is { } existing) { existing.Activate(); return existing; }
        if (_session.IsBusy) throw new InvalidOperationException("Wait for the current Studio operation before opening a download.");
        var window = new JQuantsDownloadWindow(this, protectedKeyStore) { Owner = this };
        DownloadWindow = window;
        // Clears the property only if it still refers to this window, so a newer window's
        // reference is not lost.
        window.Closed += (_, _) => { if (ReferenceEquals(DownloadWindow, window)) DownloadWindow = null; };
        window.Show(); return window;
    }
    internal async Task<JQuantsDownloadResult> DownloadJQuantsDailyAsync(JQuantsDailyRequest request, string apiKey, CancellationToken cancellationToken) => await Track(_session.DownloadJQuantsAsync(request, apiKey, cancellationToken));
    /// <summary>
    /// Does nothing when the download produced no dataset.
    /// </summary>
    internal async Task ShowDownloadedDatasetAsync(JQuantsDownloadResult result) { if (result.Dataset is { } dataset) await ShowDownloadedDatasetAsync(dataset); }
    internal async Task ShowDownloadedDatasetAsync(DatasetManifest dataset)
    {
        // Search, date range and folder are reset inside the `_updating` bracket, and then the
        // filters are applied once so the new dataset is listed before it is selected.
        await IncludeImportedDatasetsAsync([dataset]); _updating = true;
        try { _catalogSearch.Clear(); _fromUtc.Clear(); _throughUtc.Clear(); _folders.SelectedIndex = 0; } finally { _updating = false; }
        ApplyCatalogFilters(true); SelectDataset(dataset.DatasetId); Navigate(StudioPage.Data);
        _status.Text = $"Downloaded {dataset.Metadata.DisplayName}. Catalog filters cleared to show the new dataset.";
    }

    public ComboBox StrategyTypeSelector { get; }
    public string? CurrentSourcePath => _sourceFile?.Path;
    /// <summary>
    /// Compares the editor text with the text last read from or written to the current file; this
    /// is false when no file is attached.
    /// </summary>
    public bool HasUnsavedSourceFileChanges => _sourceFile is not null && SourceEditor.Text != _sourceFile.Source;
    /// <summary>
    /// True when any of source, type, name or description differs from its saved baseline. Open,
    /// save and library open refresh those baselines.
    /// </summary>
    public bool HasUnsavedEditorChanges => HasUnsavedSourceFileChanges || SourceEditor.Text != _savedEditorSource || StrategyTypeEditor.Text != _savedEditorType || StrategyNameEditor.Text != _savedStrategyName || StrategyDescriptionEditor.Text != _savedStrategyDescription;
    public string LiveCompilerStatus => _liveCompilerStatus.Text;
    public string DiagnosticFixHint => _diagnosticFixHint.Text;
    /// <summary>
    /// Returns the task of the most recently scheduled analysis; each schedule replaces it.
    /// </summary>
    public Task WaitForLiveDiagnosticsAsync() => _liveDiagnosticsTask;
    public int EditorOverviewMarkerCount => _editorChrome?.DiagnosticMarkerCount ?? 0;
    public int VisibleEditorGuideCount => _editorChrome?.VisibleGuideCount ?? 0;
    /// <summary>
    /// Throws until InitializeEditorExperience has created the library store.
    /// </summary>
    public StrategyLibraryListing GetStrategyLibrary(string search = "") => (_strategyLibrary ?? throw new InvalidOperationException("Editor is not initialized.")).List(search);

    /// <summary>
    /// The save shortcut acts only on the Strategies page. The current text becomes the saved
    /// baseline. On close, bumping the revision makes any pending analysis result stale before the
    /// services are disposed. The first analysis is scheduled on Loaded.
    /// </summary>
    void InitializeEditorExperience()
    {
        SourceEditor.SaveRequested += () => { if (CurrentPage == StudioPage.Strategies) UiAsync(SaveSourceAsync); };
        AutomationProperties.SetAutomationId(StrategyTypeSelector, "StrategyTypeSelector");
        _editorDiagnostics = new EditorDiagnosticsService(_session.Options.Toolchain, _session.Options.WorkerPath);
        _strategyLibrary = new StrategyLibraryStore(_session.Options.WorkspaceRoot);
        _savedEditorSource = SourceEditor.Text; _savedEditorType = StrategyTypeEditor.Text;
        AutomationProperties.SetAutomationId(_liveCompilerStatus, "EditorCompilerStatus");
        AutomationProperties.SetAutomationId(_diagnosticFixHint, "EditorDiagnosticFixHint");
        StudioTheme.Bind(_liveCompilerStatus, TextBlock.ForegroundProperty, "Studio.Muted");
        StudioTheme.Bind(_diagnosticFixHint, TextBlock.ForegroundProperty, "Studio.Muted");
        _liveCompilerStatus.Text = "Live compiler ready";
        _diagnosticFixHint.Text = "Compiler checks run after a brief typing pause. Select a problem for a suggested correction.";
        DiagnosticsGrid.SelectionChanged += (_, _) => UpdateDiagnosticFixHint();
        Closed += (_, _) => { _editorRevision++; _editorDiagnostics?.Dispose(); SourceEditor.Dispose(); };
        Loaded += (_, _) => ScheduleEditorDiagnostics();
    }

    /// <summary>
    /// Each call takes a new revision and captures the text and logical name, so only the latest
    /// request can display results. For example, if revisions 5 and 6 are both scheduled, the
    /// result for 5 is dropped because 5 no longer equals `_editorRevision`.
    /// </summary>
    void ScheduleEditorDiagnostics()
    {
        if (_editorDiagnostics is null || _closing) return;
        long revision = ++_editorRevision;
        // Resetting the explicit revision to -1 lets this live result show unless an explicit
        // validation later claims the same revision. Old markers are cleared at once.
        string source = SourceEditor.Text, name = _logicalName; _explicitDiagnosticRevision = -1; _editorChrome?.SetDiagnostics([]);
        _liveCompilerStatus.Text = "Waiting for typing pause…";
        _diagnosticFixHint.Text = "Checking source only. Validate C# is still required before running a strategy.";
        _liveDiagnosticsTask = AnalyzeEditorAsync(revision, source, name);
    }

    async Task AnalyzeEditorAsync(long revision, string source, string name)
    {
        try
        {
            // The progress callback is posted at Background priority and changes the status only
            // while this revision is still current and not taken over by explicit validation.
            var snapshot = await _editorDiagnostics!.AnalyzeAsync(source, name, () => Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (!_closing
                    && revision == _editorRevision
                    && _explicitDiagnosticRevision != revision)
                    _liveCompilerStatus.Text = "Compiling current source…";
            }));
            // Discards the result if the window is closing, the snapshot is not current, a newer
            // revision exists, explicit validation owns this revision, the logical name changed,
            // or the hash of the current text differs. The hash test also catches edits made
            // without a reschedule.
            if (_closing || !snapshot.IsCurrent || revision != _editorRevision || _explicitDiagnosticRevision == revision || snapshot.SourceSha256 != Protocol.HashBytes(Encoding.UTF8.GetBytes(SourceEditor.Text)) || name != _logicalName) return;
            // The selected type is kept only if the snapshot still lists it. The type chooser is
            // shown only when more than one type was found.
            _updating = true; try { StrategyTypeSelector.ItemsSource = snapshot.StrategyTypes; StrategyTypeSelector.SelectedItem = snapshot.StrategyTypes.Contains(StrategyTypeEditor.Text) ? StrategyTypeEditor.Text : null; if (_strategyTypeChoice is not null) _strategyTypeChoice.Visibility = snapshot.StrategyTypes.Length > 1 ? Visibility.Visible : Visibility.Collapsed; } finally { _updating = false; }
            var diagnostics = snapshot.Diagnostics.ToArray();
            DisplayEditorDiagnostics(diagnostics, "Live compiler");
            // "succeeded" with no diagnostics means clean, and "succeeded" with any diagnostics is
            // reported as warnings. "compilation_failed" means errors. Any other status is shown
            // verbatim.
            _liveCompilerStatus.Text = snapshot.Status == "succeeded"
                ? diagnostics.Length is 0 ? "No compiler errors · Validate to run" : "Compiler warnings · review Problems"
                : snapshot.Status == "compilation_failed" ? "Compiler errors · review Problems" : $"Compiler check {snapshot.Status}";
        }
        catch (Exception exception)
        {
            // Errors from stale or taken-over analyses are dropped under the same rules as stale
            // results.
            if (_closing || revision != _editorRevision || _explicitDiagnosticRevision == revision) return;
            _liveCompilerStatus.Text = "Compiler check unavailable";
            ErrorPresentation.Show(_diagnosticFixHint, exception, ErrorContext.Strategy, "The background compiler could not finish");
        }
    }

    /// <summary>
    /// Every severity other than "error" counts as a warning. For example, two "error" items and
    /// one "info" item give "Problems · 2 errors · 1 warnings · Live compiler". The first item is
    /// selected so the hint shows a correction straight away.
    /// </summary>
    void DisplayEditorDiagnostics(IReadOnlyList<CompilerDiagnostic> diagnostics, string origin)
    {
        DiagnosticsGrid.ItemsSource = diagnostics; _editorChrome?.SetDiagnostics(diagnostics);
        int errors = diagnostics.Count(item => item.Severity == "error"), warnings = diagnostics.Count(item => item.Severity != "error");
        _problemsHeading.Text = diagnostics.Count is 0 ? "Problems · no diagnostics" : $"Problems · {errors} errors · {warnings} warnings · {origin}";
        if (diagnostics.Count > 0) DiagnosticsGrid.SelectedIndex = 0;
        UpdateDiagnosticFixHint();
    }

    void UpdateDiagnosticFixHint() => _diagnosticFixHint.Text = DiagnosticsGrid.SelectedItem is CompilerDiagnostic diagnostic
        ? $"Suggested correction · {EditorDiagnosticHints.For(diagnostic)}"
        : "No problem selected. Live compilation checks source only; explicit validation also inspects the strategy type and parameters.";

    /// <summary>
    /// Selects the diagnostic, scrolls it into view and then moves the editor to it.
    /// </summary>
    void SelectEditorDiagnostic(CompilerDiagnostic diagnostic) { DiagnosticsGrid.SelectedItem = diagnostic; DiagnosticsGrid.ScrollIntoView(diagnostic); JumpToSelectedDiagnostic(); }

    /// <summary>
    /// Returns without change if the dialog is cancelled, no entry is chosen or the replace prompt
    /// is declined. The entry then opens with discard set, because the prompt has already dealt
    /// with the unsaved edits.
    /// </summary>
    async Task ShowStrategyLibraryAsync()
    {
        var dialog = new StrategyLibraryWindow(_strategyLibrary!, CurrentTheme) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.SelectedEntry is not { } entry || !await ConfirmReplaceEditorAsync()) return;
        OpenStrategyLibraryEntry(entry.Id, discardUnsavedChanges: true);
        // The pending flag is cleared at once when the code can go to Backtest now. Otherwise it
        // stays set and only the status note is shown.
        _libraryBacktestPending = dialog.UseInBacktest;
        if (dialog.UseInBacktest && CanUseCurrentCodeInBacktest) { _libraryBacktestPending = false; await UseCurrentCodeInBacktestAsync(); }
        else if (dialog.UseInBacktest) _status.Text = "Strategy opened for backtest. Validate C# to use this exact source in Backtest; no strategy has run.";
    }

    /// <summary>
    /// Refuses while edits are unsaved unless discard is requested. Entries of kind "Validated
    /// custom" keep their stored name; others use the logical name without its extension. The
    /// placeholder "No description provided." becomes an empty description.
    /// </summary>
    public void OpenStrategyLibraryEntry(string id, bool discardUnsavedChanges = false)
    {
        if (HasUnsavedEditorChanges && !discardUnsavedChanges) throw new InvalidOperationException("Save or explicitly discard the current edits before opening a library strategy.");
        var entry = (_strategyLibrary ?? throw new InvalidOperationException("Editor is not initialized.")).ReadVerified(id);
        SetEditorSource(entry.SourceText, entry.LogicalName, entry.StrategyType);
        _updating = true; try { StrategyNameEditor.Text = entry.Kind == "Validated custom" ? entry.Name : Path.GetFileNameWithoutExtension(entry.LogicalName); StrategyDescriptionEditor.Text = entry.Kind == "Validated custom" && entry.Description != "No description provided." ? entry.Description : ""; }
        finally { _updating = false; }
        // Resetting the baselines after loading makes the opened entry count as saved.
        RememberStrategyMetadata(); _savedEditorSource = SourceEditor.Text; _savedEditorType = StrategyTypeEditor.Text;
        Navigate(StudioPage.Strategies);
        _status.Text = _session.ValidatedArtifact is null ? $"Opened {entry.Name}. Validate C# before using this source in Backtest, Optimize, Research or Execution." : $"Opened {entry.Name}. Its exact prepared source is validated. Review data, parameters and settings before running.";
    }

    /// <summary>
    /// Incrementing `_sourceDocument` makes any open or save still in progress see a changed
    /// document and stop. UpdateSource and AdoptPreparedBundledEditor run after the `_updating`
    /// bracket closes.
    /// </summary>
    void SetEditorSource(string source, string logicalName, string strategyType)
    {
        // A replaced editor document has no file identity until the user chooses Save As.
        _sourceFile = null; _sourceDocument++; _updating = true;
        try { _logicalName = logicalName; SourceEditor.Text = source; StrategyTypeEditor.Text = strategyType; StrategyNameEditor.Text = Path.GetFileNameWithoutExtension(logicalName); StrategyDescriptionEditor.Text = ""; RememberStrategyMetadata(); }
        finally { _updating = false; }
        if (_editorChrome is not null) _editorChrome.FileName = _logicalName;
        UpdateSource();
        AdoptPreparedBundledEditor();
    }

    async Task<bool> ConfirmReplaceEditorAsync()
    {
        // Flushing first makes sure pending keystrokes are counted before the unsaved-changes
        // test.
        await SourceEditor.FlushAsync(); if (!HasUnsavedEditorChanges) return true;
        var result = MessageBox.Show(this, "The editor has unsaved changes. Save the source before replacing them?\n\nName and description are saved to the library with Validate C#. Saving source does not save that metadata.\n\nYes: save source (keep editing if metadata is unsaved). No: discard these edits. Cancel: keep editing.", "Unsaved strategy changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
        // The default button is Cancel. It returns true for No, or for Yes when the save reports
        // everything saved; unsaved name or description make Yes keep the editor.
        return result == MessageBoxResult.No || (result == MessageBoxResult.Yes && await SaveEditorSourceAsync());
    }

    public async Task OpenSourceFileAsync(string path)
    {
        // The text and document counter are captured before the async read. If either changes
        // meanwhile, the open throws rather than overwrite newer edits.
        await SourceEditor.FlushAsync(); string previousSource = SourceEditor.Text;
        long document = _sourceDocument;
        var file = await StrategySourceFile.OpenAsync(path);
        if (SourceEditor.Text != previousSource || document != _sourceDocument)
            throw new InvalidOperationException("Source was not opened because newer edits appeared while reading the file.");
        // The current strategy type is kept. `_sourceFile` is set after SetEditorSource because
        // that call clears it.
        SetEditorSource(file.Source, Path.GetFileName(file.Path), StrategyTypeEditor.Text); _sourceFile = file;
        QueueEditorDraftSave();
        _savedEditorSource = SourceEditor.Text; _savedEditorType = StrategyTypeEditor.Text;
        _status.Text = $"Opened source: {file.Path} · Ctrl+S saves this file.";
    }

    /// <summary>
    /// A second call while a save is running returns false at once. With no path it saves to the
    /// current file and throws if there is none. An existing path is opened first, and a new path
    /// creates a new file object.
    /// </summary>
    public async Task<bool> SaveSourceFileAsync(string? path = null)
    {
        if (_savingSource) return false; _savingSource = true;
        try
        {
            await SourceEditor.FlushAsync();
            long document = _sourceDocument;
            var target = path is null ? _sourceFile ?? throw new InvalidOperationException("Choose a source file first.")
                : File.Exists(path) ? await StrategySourceFile.OpenAsync(path) : StrategySourceFile.New(path);
            // The document is checked after each await. If the editor was given another document,
            // the save stops without adopting the target or moving the baselines.
            if (document != _sourceDocument) return false;
            string source = SourceEditor.Text, type = StrategyTypeEditor.Text;
            await target.SaveAsync(source, !File.Exists(target.Path));
            if (document != _sourceDocument) return false;
            _sourceFile = target; _savedEditorSource = source; _savedEditorType = type;
            QueueEditorDraftSave();
            if (_editorChrome is not null) _editorChrome.FileName = Path.GetFileName(target.Path);
            // True only if nothing was typed during the write. For example, a keystroke during
            // SaveAsync makes this false, adds the "Newer edits" note and makes the method return
            // false.
            bool completely = SourceEditor.Text == source;
            _status.Text = $"Saved source: {target.Path}" + (completely ? "" : " · Newer edits still need saving.");
            if (StrategyNameEditor.Text != _savedStrategyName || StrategyDescriptionEditor.Text != _savedStrategyDescription)
                _status.Text += " · Validate C# to save the name and description in the library.";
            // Also needs name and description to match their library baselines, since saving
            // source never stores that metadata.
            return completely && StrategyNameEditor.Text == _savedStrategyName && StrategyDescriptionEditor.Text == _savedStrategyDescription;
        }
        finally { _savingSource = false; }
    }

    /// <summary>
    /// Saves to the attached file when there is one. Otherwise it shows Save As with the logical
    /// name as the default, and a cancelled dialog returns false.
    /// </summary>
    async Task<bool> SaveEditorSourceAsync()
    {
        if (_savingSource) return false;
        if (_sourceFile is not null) return await SaveSourceFileAsync();
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Save strategy source", Filter = "C# source (*.cs)|*.cs", FileName = _logicalName, AddExtension = true, DefaultExt = ".cs", OverwritePrompt = true };
        return dialog.ShowDialog(this) == true && await SaveSourceFileAsync(dialog.FileName);
    }

    public string EditorRecoveryStatus => _draftStatus.Text;

    void InitializeEditorRecovery()
    {
        StudioTheme.Bind(_draftStatus, TextBlock.ForegroundProperty, "Studio.Muted");
        // Stopping the timer first gives one save per quiet period. Failures are shown in the
        // draft status rather than thrown.
        _draftTimer.Tick += async (_, _) => { _draftTimer.Stop(); try { await SaveEditorDraftAsync(); } catch (Exception exception) { DraftMessage($"Recovery save failed: {exception.Message}"); } };
        SourceEditor.EditorStateChanged += QueueEditorDraftSave;
        Closed += (_, _) => _draftTimer.Stop();
    }

    void DraftMessage(string text) { _draftStatus.Text = text; _draftStatus.Visibility = Visibility.Visible; }

    /// <summary>
    /// Restarting the timer on every change delays the save until the editor has been quiet for one
    /// interval. It is skipped during programmatic updates, while closing or before recovery is
    /// ready.
    /// </summary>
    void QueueEditorDraftSave()
    {
        if (!_draftReady || _updating || _closing || _ownerWindowClosed) return;
        _draftTimer.Stop(); _draftTimer.Start();
    }

    /// <summary>
    /// The draft holds the current values, the saved baselines, the file path and hash, and the
    /// selection, so both the text and its unsaved state can be restored.
    /// </summary>
    public Task SaveEditorDraftAsync()
    {
        if (!_draftReady || _draftStore is null) return Task.CompletedTask;
        var draft = new EditorDraft(1, SourceEditor.Text, _logicalName, StrategyTypeEditor.Text, StrategyNameEditor.Text, StrategyDescriptionEditor.Text,
            _savedEditorSource, _savedEditorType, _savedStrategyName, _savedStrategyDescription,
            _sourceFile?.Path, _sourceFile?.FileSha256, SourceEditor.SelectionStart, SourceEditor.SelectionLength);
        return _draftStore.SaveAsync(draft);
    }

    async Task FlushEditorRecoveryOnCloseAsync()
    {
        _draftTimer.Stop();
        // A flush failure is swallowed so the draft is still written with whatever text the editor
        // holds.
        try { await SourceEditor.FlushAsync(); }
        catch (Exception) { }
        await SaveEditorDraftAsync();
    }

    void InitializeEditorWarmup()
    {
        // Runs once, on the first render. At ContextIdle it puts the Strategies page into its host
        // if that host is still empty.
        ContentRendered += (_, _) =>
        {
            if (_editorWarmupScheduled) return;
            _editorWarmupScheduled = true;
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
            {
                if (_closing || !IsLoaded) return;
                _strategyPageHost.Content ??= _pages[StudioPage.Strategies];
            });
        };
    }

    /// <summary>
    /// The Strategies page keeps its own host. When other pages show, that host is only hidden with
    /// hit testing off, and `??=` keeps its first content. Other pages replace the shared host's
    /// content.
    /// </summary>
    void ShowPageContent(StudioPage page, FrameworkElement content)
    {
        if (page == StudioPage.Strategies)
        {
            _currentPageHost.Content = null; _currentPageHost.Visibility = Visibility.Collapsed;
            _strategyPageHost.Content ??= content;
            _strategyPageHost.Visibility = Visibility.Visible; _strategyPageHost.IsHitTestVisible = true;
            return;
        }
        _strategyPageHost.IsHitTestVisible = false; _strategyPageHost.Visibility = Visibility.Hidden;
        _currentPageHost.Content = content; _currentPageHost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Any page not listed maps to General.
    /// </summary>
    ErrorContext CurrentErrorContext => CurrentPage switch
    {
        StudioPage.Data => ErrorContext.DataCatalog, StudioPage.Strategies => ErrorContext.Strategy, StudioPage.Backtest => ErrorContext.Backtest,
        StudioPage.Optimize => ErrorContext.Optimize, StudioPage.Research => ErrorContext.Research, StudioPage.Results => ErrorContext.Results,
        StudioPage.Settings => ErrorContext.Settings, StudioPage.Activation => ErrorContext.Activation, StudioPage.Execution => ErrorContext.Execution,
        _ => ErrorContext.General,
    };

    /// <summary>
    /// Returns a copy, so later changes to the workspace list do not change it.
    /// </summary>
    public IReadOnlyList<ExecutionWorkspace> ExecutionWorkspaces => [.. _executionWorkspaces];
    public ExecutionWorkspace SelectedExecutionWorkspace { get; private set; }
    public Button AddExecutionWorkspaceButton { get; private set; }
    public Button CloseExecutionWorkspaceButton { get; private set; }
    public IReadOnlyDictionary<ExecutionWorkspace, Button> ExecutionWorkspaceTabButtons => _executionWorkspaceButtons;

    public event Action? LiveDataFeedChanged;
}
