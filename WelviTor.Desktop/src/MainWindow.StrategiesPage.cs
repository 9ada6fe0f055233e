/*
 * Builds the strategy editor page and drives validation of the edited source. BuildStrategiesPage
 * lays out a toolbar, name and description fields, a find and replace bar, the code editor and a
 * resizable Problems panel inside a scrolling grid. Edits go through UpdateSource, which pushes
 * the text into the session and clears everything learned from the last validation.
 * ValidateStrategyAsync shares one in-flight validation; a current, successful run saves the
 * strategy to the library under its name and then applies the new build to execution workspaces
 * that asked for automatic updates.
 */
using WelviTor.StrategyHost;
using WelviTor.Studio;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace WelviTor.Desktop;

public sealed partial class MainWindow
{
    public TextBox FindEditor => _find;
    public TextBox ReplaceEditor => _replace;
    public string StatusText => _status.Text;
    /// <summary>
    /// An unset (null) check state reads as false, the same as unchecked.
    /// </summary>
    public bool FindMatchCase
    {
        get => _findCase.IsChecked == true;
        set => _findCase.IsChecked = value;
    }
    public bool FindWholeWord
    {
        get => _findWord.IsChecked == true;
        set => _findWord.IsChecked = value;
    }
    /// <summary>
    /// Empty until BuildStrategiesPage has created the editor chrome.
    /// </summary>
    public string EditorStatusText => _editorChrome?.StatusText ?? "";

    private FrameworkElement BuildStrategiesPage()
    {
        InitializeEditorExperience();
        // Seven rows are declared: toolbar, metadata, find bar, editor (star) and splitter, plus
        // two placeholder rows at indexes 5 and 6 that are replaced further down by one bounded
        // Problems row.
        var page = Rows(GridLength.Auto, GridLength.Auto, GridLength.Auto,
            new GridLength(1, GridUnitType.Star), new GridLength(6), GridLength.Auto, new GridLength(100));
        var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        toolbar.Children.Add(AsyncButton("New strategy", "NewStrategy", NewStrategyWithPromptAsync));
        toolbar.Children.Add(AsyncButton("Strategy library", "OpenStrategyLibrary", ShowStrategyLibraryAsync));
        toolbar.Children.Add(Button("Trading examples", "OpenTradingExamples",
            ShowTradingExamples));
        toolbar.Children.Add(Button("API guide", "OpenStrategyApiGuide", () =>
            Process.Start(new ProcessStartInfo("https://strategy-docs.example/docs/strategy-api") { UseShellExecute = true })));
        toolbar.Children.Add(AsyncButton("Open source…", "LoadSource", LoadSourceAsync));
        toolbar.Children.Add(AsyncButton("Save source…", "SaveSource", SaveSourceAsync));
        var validate = AsyncButton("Validate C#", "ValidateSource", ValidateSourceAsync, primary: true);
        validate.ToolTip = "Compile and validate the current source (F5)";
        toolbar.Children.Add(validate);
        _useEditorInBacktest = AsyncButton("Use this code in backtest",
            "UseEditorInBacktest", UseCurrentCodeInBacktestAsync);
        // Lets the tooltip still appear while the button is disabled.
        ToolTipService.SetShowOnDisabled(_useEditorInBacktest, true);
        toolbar.Children.Add(_useEditorInBacktest);
        _validationState.VerticalAlignment = VerticalAlignment.Center; _validationState.FontSize = 11;
        _validationState.Margin = new Thickness(0);
        var validationPill = new Border { Child = _validationState, CornerRadius = new CornerRadius(12),
            Padding = new Thickness(11, 6, 11, 6), Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center };
        StudioTheme.Bind(validationPill, Border.BackgroundProperty, "Studio.AccentSoft");
        toolbar.Children.Add(validationPill);
        toolbar.Children.Add(_liveCompilerStatus);
        At(page, toolbar, 0);
        var strategy = new StackPanel { Margin = new Thickness(0, 0, 0, 9) };
        var strategyFields = new WrapPanel();
        StrategyNameEditor.Text = Path.GetFileNameWithoutExtension(_logicalName);
        // The text is set and remembered before the TextChanged handlers are attached below, so
        // this initial value does not count as an edit.
        RememberStrategyMetadata();
        AutomationProperties.SetAutomationId(StrategyNameEditor, "StrategyDisplayName");
        AutomationProperties.SetAutomationId(StrategyDescriptionEditor, "StrategyDescription");
        StrategyNameEditor.TextChanged += (_, _) => StrategyTextChanged();
        StrategyDescriptionEditor.TextChanged += (_, _) => StrategyTextChanged();
        strategyFields.Children.Add(Field("Strategy name · save with Validate C#", StrategyNameEditor, 260));
        strategyFields.Children.Add(Field("Description", StrategyDescriptionEditor, 380));
        // The type text box stays hidden and read-only; ValidateStrategyCoreAsync fills it from
        // the session, and UpdateSource passes its text to SetStrategy.
        StrategyTypeEditor.IsReadOnly = true; StrategyTypeEditor.Visibility = Visibility.Collapsed;
        _strategyTypeChoice = Field("Strategy to validate", StrategyTypeSelector, 310);
        _strategyTypeChoice.Visibility = Visibility.Collapsed;
        strategyFields.Children.Add(_strategyTypeChoice);
        // Picking another strategy type is handled the same way as editing the name or
        // description.
        StrategyTypeSelector.SelectionChanged += (_, _) => StrategyTextChanged();
        strategy.Children.Add(strategyFields);
        strategy.Children.Add(_draftStatus);
        var info = Label("Type marketorder or closesellpositions for API suggestions; Ctrl+Space opens completion. F5 validates C# and updates the saved strategy with the same name. Use another name to save a separate strategy. Double-click a problem to jump to its line.", 11, null, Muted);
        info.VerticalAlignment = VerticalAlignment.Center; strategy.Children.Add(info);
        At(page, strategy, 1);

        _find.Width = 215; _replace.Width = 215;
        _find.Margin = new Thickness(0, 0, 8, 0); _replace.Margin = new Thickness(0, 0, 8, 0);
        _find.ToolTip = "Find text (Ctrl+F) · Enter / F3 next · Shift+Enter / Shift+F3 previous";
        _replace.ToolTip = "Replacement text (Ctrl+H)";
        AutomationProperties.SetName(_find, "Find text"); AutomationProperties.SetName(_replace, "Replacement text");
        AutomationProperties.SetAutomationId(_findCase, "FindMatchCase");
        AutomationProperties.SetAutomationId(_findWord, "FindWholeWord");
        // The find bar stacks two rows vertically: search controls first, replace controls
        // beneath.
        _findBar.Orientation = Orientation.Vertical; _findBar.Margin = new Thickness(0, 0, 0, 8);
        var firstFindRow = Row();
        firstFindRow.Children.Add(_find);
        firstFindRow.Children.Add(Button("Previous", "FindPrevious", FindPrevious));
        firstFindRow.Children.Add(Button("Find next", "FindNext", FindNext));
        firstFindRow.Children.Add(_findCase);
        firstFindRow.Children.Add(_findWord);
        firstFindRow.Children.Add(Button("Close", "CloseFind", CloseFind));
        _findMessage.VerticalAlignment = VerticalAlignment.Center;
        _findMessage.FontSize = 11;
        StudioTheme.Bind(_findMessage, TextBlock.ForegroundProperty, "Studio.Muted");
        firstFindRow.Children.Add(_findMessage);
        _findBar.Children.Add(firstFindRow);
        var replaceRow = Row();
        replaceRow.Margin = new Thickness(0, 4, 0, 0);
        replaceRow.Children.Add(_replace);
        _replaceCurrentButton = Button("Replace", "ReplaceCurrent", ReplaceCurrent);
        _replaceAllButton = Button("Replace all", "ReplaceAll", ReplaceAll);
        replaceRow.Children.Add(_replaceCurrentButton);
        replaceRow.Children.Add(_replaceAllButton);
        _replaceRow = replaceRow;
        _findBar.Children.Add(replaceRow);
        At(page, _findBar, 2);

        SourceEditor.MinHeight = 240;
        // The editor row and the chrome share a 288-pixel minimum, so the star row cannot squeeze
        // the editor below that height.
        page.RowDefinitions[3].MinHeight = 288;
        _editorChrome = new CodeEditorChrome(SourceEditor, _logicalName) { MinHeight = 288 };
        _editorChrome.DiagnosticSelected += SelectEditorDiagnostic;
        SourceEditor.ApplyEditorTheme(CurrentTheme);
        // The current theme is applied once, then the subscription keeps the editor in step with
        // later theme switches.
        ThemeChanged += SourceEditor.ApplyEditorTheme;
        At(page, _editorChrome, 3);
        var splitter = new GridSplitter { Height = 6, HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch, ResizeDirection = GridResizeDirection.Rows,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext, ToolTip = "Drag to resize editor and Problems" };
        StudioTheme.Bind(splitter, Control.BackgroundProperty, "Studio.Border");
        // Removing index 6 before index 5 keeps the second index pointing at the intended row;
        // five rows remain and the Problems row added next becomes index 5.
        page.RowDefinitions.RemoveAt(6);
        page.RowDefinitions.RemoveAt(5);
        // Problems starts at 164 pixels, and the splitter can resize it only between 136 and 360.
        var problemsRow = new RowDefinition
        {
            Height = new GridLength(164), MinHeight = 136, MaxHeight = 360,
        };
        page.RowDefinitions.Add(problemsRow);
        // With PreviousAndNext, dragging the splitter in row 4 trades height between the editor
        // row 3 and the Problems row 5.
        At(page, splitter, 4);
        var diagnosticsPanel = Rows(GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto);
        var headingRow = new Grid { Margin = new Thickness(0, 7, 0, 5) };
        headingRow.ColumnDefinitions.Add(new ColumnDefinition());
        headingRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StudioTheme.Bind(_problemsHeading, TextBlock.ForegroundProperty, "Studio.Muted");
        headingRow.Children.Add(_problemsHeading);
        var parameterExpander = new Expander
        {
            Header = "Declared parameters",
            Content = _parameterGrid,
            MaxWidth = 540,
        };
        _parameterGrid.MaxHeight = 155;
        ConfigureDeclaredParameterGrid();
        Grid.SetColumn(parameterExpander, 1);
        headingRow.Children.Add(parameterExpander);
        At(diagnosticsPanel, headingRow, 0);
        Column(DiagnosticsGrid, "Severity", "Severity", .6);
        Column(DiagnosticsGrid, "Code", "Code", .65);
        Column(DiagnosticsGrid, "Line", "Line", .4);
        Column(DiagnosticsGrid, "Column", "Column", .4);
        Column(DiagnosticsGrid, "Message", "Message", 4);
        DiagnosticsGrid.MouseDoubleClick += (_, _) => JumpToSelectedDiagnostic();
        DiagnosticsGrid.PreviewKeyDown += (_, e) =>
        {
            // Marking Enter handled stops the grid's own Enter handling, so the selection stays on
            // the diagnostic just jumped to.
            if (e.Key != Key.Enter) return;
            JumpToSelectedDiagnostic(); e.Handled = true;
        };
        At(diagnosticsPanel, DiagnosticsGrid, 1);
        At(diagnosticsPanel,
            ErrorPresentation.Wrap(_diagnosticFixHint, "EditorDiagnosticFixHint", null), 2);
        At(page, diagnosticsPanel, 5);
        var viewport = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, CanContentScroll = false };
        AutomationProperties.SetAutomationId(viewport, "StrategyPageViewport");
        _layoutQueued = false;
        viewport.Loaded += (_, _) => QueueCompactStrategyPageLayout();
        // On resize the editor height is synced first, then a compact layout pass is queued.
        viewport.SizeChanged += (_, _) =>
        {
            SyncStrategyEditorHeight(viewport);
            QueueCompactStrategyPageLayout();
        };
        // Showing or hiding the find bar changes the space above the editor, so it also queues a
        // layout pass.
        _findBar.IsVisibleChanged += (_, _) =>
        {
            QueueCompactStrategyPageLayout();
        };
        return viewport;
    }
    public void JumpToSelectedDiagnostic()
    {
        // Only diagnostics with a positive line can be jumped to; inspection errors added without
        // a line are ignored.
        if (DiagnosticsGrid.SelectedItem is not CompilerDiagnostic { Line: > 0 } diagnostic) return;
        var targetLine = int.Min(diagnostic.Line!.Value - 1, Math.Max(0, SourceEditor.LineCount - 1));
        var lineStart = SourceEditor.GetCharacterIndexFromLineIndex(targetLine);
        if (lineStart < 0) return;
        // Columns are 1-based too, and a missing column means the start of the line; column 5
        // places the caret at lineStart + 4, capped at the text length.
        SourceEditor.CaretIndex = Math.Min(SourceEditor.Text.Length,
            lineStart + Math.Max(0, (diagnostic.Column ?? 1) - 1));
        SourceEditor.ScrollToLine(targetLine);
        SourceEditor.Focus();
    }
    private void UpdateSource()
    {
        // While _updating is set, as when ValidateStrategyCoreAsync writes the resolved type, the
        // change is not treated as a source edit.
        if (_updating) return;
        _session.SetStrategy(SourceEditor.Text, _logicalName, StrategyTypeEditor.Text);
        // Any edit voids the last validation: schemas, diagnostics and a pending library backtest
        // are cleared until validation runs again.
        ClearWorkflowParameterSchema();
        DiagnosticsGrid.ItemsSource = null;
        SetDeclaredParameterSchema(null);
        _problemsHeading.Text = "Problems · validate current source";
        _validationState.Text = "Changed · validation required";
        _libraryBacktestPending = false;
        ScheduleEditorDiagnostics();
        RefreshWorkflowPresentation();
    }
    public Task<StrategyValidation> ValidateStrategyAsync()
    {
        // A still-running validation is handed to every caller instead of starting a second one;
        // once it has completed, even by faulting or cancelling, the next call starts a fresh run.
        var current = _strategyValidationTask;
        return current is { IsCompleted: false } ? current : _strategyValidationTask = ValidateStrategyCoreAsync();
    }
    private async Task<StrategyValidation> ValidateStrategyCoreAsync()
    {
        // The editor is flushed before the name is applied and validation reads the session.
        await SourceEditor.FlushAsync();
        ApplyStrategyName();
        // Name and description are captured now so they can be compared after the awaits below.
        var validatedName = StrategyNameEditor.Text.Trim();
        var validatedDescription = StrategyDescriptionEditor.Text.Trim();
        // Update targets are collected under the name as it was when validation began, and ToArray
        // fixes that list before any awaiting.
        var updateTargets = _executionWorkspaces.SelectMany(
            w => w.CaptureAutomaticStrategyUpdates(validatedName)).ToArray();
        // Background live diagnostics are cancelled and the revision under explicit validation is
        // recorded, so the two runs do not compete over Problems.
        _editorDiagnostics?.Cancel();
        _explicitDiagnosticRevision = _editorRevision;
        _liveCompilerStatus.Text = "Explicit validation and parameter inspection…";
        var validation = await Track(_session.ValidateAsync(default, true));
        // _updating is raised so that UpdateSource, which returns early while it is set, does not
        // treat writing the resolved type as an edit.
        if (validation.IsCurrent && _session.ValidatedArtifact is not null)
        {
            _updating = true;
            try { StrategyTypeEditor.Text = _session.StrategyType; } finally { _updating = false; }
        }
        var diagnostics = validation.Compilation.Diagnostics.ToList();
        // When validation is not current, the method stops here: Problems, parameter schema,
        // library and workspaces are left untouched.
        if (!validation.IsCurrent) return validation;
        var inspection = validation.Inspection;
        // A failed inspection becomes an error with no line or column; its message comes from the
        // response error, then standard error, then the status text.
        if (inspection is not null && (inspection.Status != "succeeded" ||
            inspection.Response?.Status != "succeeded"))
            diagnostics.Add(new CompilerDiagnostic("INSPECTION", "error",
                inspection.Response?.Error ?? inspection.StandardError ?? inspection.Status,
                _logicalName, null, null));
        DisplayEditorDiagnostics(diagnostics, "Explicit validation");
        SetDeclaredParameterSchema(validation.Inspection?.Response?.ParameterSchema);
        var registered = false;
        // The strategy is saved only when the session's validated artifact is the one this
        // compilation produced and both the inspection and its response succeeded.
        if (_session.ValidatedArtifact is { } validatedArtifact &&
            validatedArtifact == validation.Compilation.Artifact &&
            validation.Inspection is { Status: "succeeded", Response.Status: "succeeded" })
        {
            SetWorkflowParameterSchema(validation.Inspection.Response.ParameterSchema);
            _liveCompilerStatus.Text = "Validated · current source ready";
            try
            {
                // If the name or description was edited during the awaits, saving is skipped;
                // registered stays false, so no automatic updates are applied either.
                if (StrategyNameEditor.Text.Trim() != validatedName ||
                    StrategyDescriptionEditor.Text.Trim() != validatedDescription)
                {
                    _liveCompilerStatus.Text = "Name or description changed during validation · Validate C# again to save";
                    return validation;
                }
                _strategyLibrary.RegisterValidated(_session, validatedName, validatedDescription);
                registered = true;
                _liveCompilerStatus.Text = "Validated · saved " + validatedName + " · same-name entry updated";
                RememberStrategyMetadata();
                _savedEditorSource = SourceEditor.Text;
                _savedEditorType = StrategyTypeEditor.Text;
                // A library backtest requested earlier continues only after a successful save.
                if (_libraryBacktestPending) { _libraryBacktestPending = false; await UseCurrentCodeInBacktestAsync(); }
            }
            catch (Exception exception)
            {
                _liveCompilerStatus.Text = "Validated · library snapshot unavailable";
                ErrorPresentation.Show(_diagnosticFixHint, exception, ErrorContext.Strategy,
                    "Could not save the validated library snapshot");
            }
        }
        else _liveCompilerStatus.Text = "Validation failed · review Problems";
        if (registered && updateTargets.Length > 0)
        {
            // Yields null when no execution strategy matches both the artifact and the type, and
            // then no workspace is updated.
            var source = _session.GetExecutionStrategies().SingleOrDefault(x =>
                x.Artifact == validation.Compilation.Artifact &&
                x.StrategyType == _session.StrategyType);
            if (source is not null)
            {
                var applied = 0; var skipped = 0; var failed = 0;
                // Targets are updated one at a time, and any outcome other than "applied" or
                // "skipped" counts as failed; outcomes applied, skipped and "error" give 1
                // updated, 1 skipped and 1 needing attention.
                foreach (var target in updateTargets)
                {
                    _liveCompilerStatus.Text = "Validated · applying automatic updates…";
                    var outcome = await target.Workspace.ApplyAutomaticStrategyUpdateAsync(target, source);
                    if (outcome == "applied") applied++;
                    else if (outcome == "skipped") skipped++;
                    else failed++;
                }
                _liveCompilerStatus.Text = $"Validated · {applied} instance(s) updated · {skipped} unchanged/skipped · {failed} need attention";
            }
        }
        UpdateSessionStatus();
        return validation;
    }
    private async Task LoadSourceAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Load strategy source", Filter = "C# source (*.cs)|*.cs", CheckFileExists = true };
        // The replace confirmation is asked only after a file has been picked; cancelling either
        // step returns without loading.
        if (dialog.ShowDialog(this) != true || !await ConfirmReplaceEditorAsync()) return;
        await OpenSourceFileAsync(dialog.FileName);
    }
    private async Task SaveSourceAsync()
    {
        await SaveEditorSourceAsync();
    }
    /// <summary>
    /// The Strategies page is shown first so the editor's find bar is on screen when it opens.
    /// </summary>
    public void OpenFind(bool replace = false) { Navigate(StudioPage.Strategies); SourceEditor.OpenFind(replace); }
    /// <summary>
    /// Hiding the find bar also fires its IsVisibleChanged handler, which queues a layout pass.
    /// </summary>
    private void CloseFind() { _findBar.Visibility = Visibility.Collapsed; SourceEditor.Focus(); }
}
