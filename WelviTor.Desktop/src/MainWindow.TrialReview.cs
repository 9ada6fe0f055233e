/*
 * Builds the panel for reviewing the trials of a verified search or research run, and helpers for
 * the backtest workflow forms: the date range, the strategy and data summaries, dataset choices
 * and per-symbol execution modes. Trial rows come from TrialRows, and grid selection goes to
 * ShowTrialDetails, which renders either one trial or the whole run into the shared result views.
 * The _bindingTrials flag stops the grid's selection handler while RestoreRunResult clears the
 * selection in code. CurrentEditorArtifact is the gate for using editor code in a backtest: the
 * editor text, the strategy type and the validated artifact must all still agree.
 */
using System.Collections;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using WelviTor.Activation;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Strategies;
using WelviTor.Studio;
using WelviTor.Workspace;
using ExecutionFeedMode = WelviTor.Engine.ExecutionFeedMode;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    public TrialDisplay? InspectedTrial => _inspectedTrial;

    private FrameworkElement BuildTrialReview()
    {
        // Three auto-height rows hold the coverage text, the note and the action buttons; the
        // fourth is a star row, so the trial grid takes the remaining height.
        var panel = Rows(GridLength.Auto, GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star));
        At(panel, _trialCoverage, 0);
        At(panel, _trialReviewNote, 1);
        var actions = new WrapPanel { Margin = new(12, 0, 12, 8) };
        // Starts disabled, and ResetTrialReview disables it again.
        UseTrialParametersButton = AsyncButton("Use parameters in Backtest", "UseTrialParametersInBacktest", async () => await UseDisplayedParametersInBacktestAsync(), false);
        UseTrialParametersButton.IsEnabled = false;
        actions.Children.Add(UseTrialParametersButton);
        SaveResultParameterButton = Button("Save parameters…", "SaveResultParameters", () => RunUi(SaveDisplayedParameters), false);
        SaveResultParameterButton.IsEnabled = false;
        actions.Children.Add(SaveResultParameterButton);
        // Tab indexes 0 and 6 are fixed positions in _resultTabs, so reordering those tabs changes
        // what these buttons open.
        actions.Children.Add(Button("Equity & drawdown", "TrialViewEquity", () => _resultTabs.SelectedIndex = 0, false));
        actions.Children.Add(Button("Trade History", "TrialViewTrades", () => _resultTabs.SelectedIndex = 6, false));
        _restoreRunResult = Button("Show run result", "RestoreRunResult", RestoreRunResult, false);
        _restoreRunResult.IsEnabled = false;
        actions.Children.Add(_restoreRunResult);
        At(panel, actions, 2);
        At(panel, _trialGrid, 3);
        // Selection changes made while _bindingTrials is set are ignored, so code that resets the
        // grid does not trigger a detail render.
        _trialGrid.SelectionChanged += (_, _) => { if (!_bindingTrials) ShowTrialDetails(_trialGrid.SelectedItem as TrialDisplay); };
        return panel;
    }
    /// <summary>
    /// Search trials take priority: if Search exists, its trials are used even when the list is
    /// empty. Otherwise each research fold adds its training trials, then its validation trials,
    /// then its out-of-sample trial if there is one. Each trial's window falls back to the
    /// request's fold plan with the same Id. With neither Search nor Research, the result is empty.
    /// </summary>
    private static TrialDisplay[] TrialRows(VerifiedRun saved, ResultsRunSummary[]? statistics = null)
    {
        var trials = saved.Outcome.Search?.Trials
            .Select(trial => new TrialDisplay("Search", trial, saved.Request.Window))
            .ToArray() ?? saved.Outcome.Research?.Folds.SelectMany(fold => (fold.Training?.Trials ?? []).Select(trial =>
                new TrialDisplay(fold.Id + " · Training", trial, fold.TrainingInput?.Window ?? saved.Request.Folds.FirstOrDefault(plan => plan.Id == fold.Id)?.Train)).Concat(fold.Validation.Select(trial =>
                new TrialDisplay(fold.Id + " · Validation", trial, fold.ValidationInput?.Window ?? saved.Request.Folds.FirstOrDefault(plan => plan.Id == fold.Id)?.Validation))).Concat(
                fold.OutOfSample is { } oosTrial ? [new TrialDisplay(fold.Id + " · OOS", oosTrial, fold.OutOfSampleInput?.Window ?? saved.Request.Folds.FirstOrDefault(plan => plan.Id == fold.Id)?.OutOfSample)] : [])).ToArray() ?? [];
        // Statistics are matched to rows by position. For example, with three rows and two
        // precomputed summaries, the third row is computed with ResultsRunSummary.ForTrial.
        return trials.Select((row, index) => row with { Statistics = statistics is not null && index < statistics.Length ? statistics[index] : ResultsRunSummary.ForTrial(saved, row.Trial) }).ToArray();
    }
    private void ShowTrialDetails(TrialDisplay? selected)
    {
        // Without a shown verified run, nothing is rendered.
        if (_shownVerifiedRun is not { } saved) return;
        // A row that is no longer in the grid's items is ignored, so a selection left over from an
        // earlier binding cannot render against the current run.
        if (selected is not null && !_trialGrid.Items.Contains(selected)) return;
        _inspectedTrial = selected;
        // A null selection means the whole run: the cached display summary and parameters are used
        // if present, otherwise they are rebuilt from the verified run.
        var statistics = selected is not null ? selected.Statistics ?? ResultsRunSummary.ForTrial(saved, selected.Trial) : _shownDisplay?.Summary ?? ResultsRunSummary.FromVerified(saved);
        // The parameter set is labelled with the phase and candidate id, for example "Search · "
        // followed by the candidate id.
        var parameters = selected is not null ? ResultParameters.ForTrial(saved, selected.Trial, selected.Phase + " · " + selected.Candidate.CandidateId) : _shownDisplay?.Parameters ?? ResultParameters.FromVerified(saved);
        RenderResultDetails(saved, statistics, parameters, selected);
    }
    public void RestoreRunResult()
    {
        // The flag is set around clearing the selection so the grid handler does not run, and
        // finally resets it even if the setter throws. The run-level view is then shown with an
        // explicit call.
        _bindingTrials = true;
        try { _trialGrid.SelectedItem = null; } finally { _bindingTrials = false; }
        ShowTrialDetails(null);
    }
    private void ResetTrialReview()
    {
        _inspectedTrial = null;
        _trialCoverage.Text = "";
        _trialReviewNote.Text = "";
        // The null-forgiving operator assumes BuildTrialReview has already created the restore
        // button.
        UseTrialParametersButton.IsEnabled = SaveResultParameterButton.IsEnabled = _restoreRunResult!.IsEnabled = false;
    }

    public string SearchCoverageText => _trialCoverage.Text;
    public Button UseTrialParametersButton { get; private set; } = null!;
    public Button SaveResultParameterButton { get; private set; } = null!;

    /// <summary>
    /// Reads the form's WindowStart and WindowEnd text in the display time zone against the form's
    /// datasets. ResolveFormDatasets throws if a chosen dataset has left the catalog.
    /// </summary>
    private TimeWindow ReadWorkflowDateRange(WorkflowOperation operation) =>
        WorkflowDateInput.Resolve(_workflowForms[operation].Fields["WindowStart"].Text, _workflowForms[operation].Fields["WindowEnd"].Text, Preferences.DisplayTimeZoneId, ResolveFormDatasets(operation));

    private FrameworkElement BuildWorkflowDateRange(WorkflowOperation operation)
    {
        var panel = new StackPanel { Margin = new(0, 0, 0, 10) };
        var row = new WrapPanel();
        // nameof yields the same "WindowStart" and "WindowEnd" keys that ReadWorkflowDateRange
        // looks up in the form's Fields.
        row.Children.Add(Field(operation, nameof(WorkflowFormControls.WindowStart), "Date From", Preferences.DisplayTimeZoneId));
        row.Children.Add(Field(operation, nameof(WorkflowFormControls.WindowEnd), "Date To (whole day)", Preferences.DisplayTimeZoneId));
        panel.Children.Add(row);
        panel.Children.Add(Label("Blank uses selected history. Date To includes the whole day; date/time values are exact end bounds.", 11, null, Muted));
        return panel;
    }

    public bool CanUseCurrentCodeInBacktest
    {
        get
        {
            // Only the file's existence and the busy flag are checked here; the assembly hash is
            // checked in UseCurrentCodeInBacktestAsync.
            if (CurrentEditorArtifact() is not { } artifact) return false;
            return File.Exists(artifact.AssemblyPath) && !_session.IsBusy;
        }
    }

    public string WorkflowStrategySummary(WorkflowOperation operation) => _workflowStrategyLabels[operation].Text;

    public string WorkflowReadinessSummary(WorkflowOperation operation) => _workflowReadinessLabels[operation].Text;

    public string WorkflowDataSummary(WorkflowOperation operation) => _workflowDataLabels[operation].Text;

    public WorkflowDatasetChooserWindow? DatasetChooserWindow { get; private set; }

    private async Task NewStrategyWithPromptAsync()
    {
        // If the user declines, the editor is left unchanged.
        if (!await ConfirmReplaceEditorAsync())
        {
            return;
        }

        // The user has already confirmed, so unsaved edits are discarded without the exception
        // CreateNewStrategy would otherwise throw.
        CreateNewStrategy(discardUnsavedChanges: true);
    }

    public void CreateNewStrategy(bool discardUnsavedChanges = false)
    {
        if (_session.IsBusy) throw new InvalidOperationException("Wait for the active operation before creating a strategy.");
        // Unsaved edits block a new strategy unless the caller passes discardUnsavedChanges.
        if (HasUnsavedEditorChanges && !discardUnsavedChanges) throw new InvalidOperationException("Save or explicitly discard the current edits before creating a new strategy.");
        const string template = """
using System.Linq;
using WelviTor.Engine;
using WelviTor.Strategies;

namespace UserStrategies;

public sealed class MyStrategy : Robot
{
    [Parameter("Enabled", Group = "Core", DefaultValue = true)]
    public bool Enabled { get; set; }

    public override void OnStart(ReplayContext context)
    {
        // Symbols contains the selected backtest or assigned live instruments.
        // With several instruments, read Symbols.GetSymbol(name) outside callbacks.
    }

    public override void OnBarOpened(ReplayContext context, BarOpen bar)
    {
        // Only the opening price is known here: bar.Open.
        // Use bar.Symbol to trade this instrument; no Symbol parameter is needed.
    }

    public override void OnBarClosed(ReplayContext context, BarClose bar)
    {
        if (!Enabled) return;
        // Completed OHLCV is available here. Add your bar-based logic.
        // Positions and PendingOrders support LINQ filtering by Symbol and Label.
    }

    public override void OnQuote(ReplayContext context, Quote quote)
    {
        if (!Enabled) return;
        // Symbol.Name and Symbol.TickSize describe this callback instrument.
        // Example: var tick = Symbol.TickSize;
        // With an explicit exchange zone: var local = Symbol.ToLocalTime(quote.Timestamp);
        // Symbol.TimeZone is a TimeZoneInfo; UTC event timestamps remain unchanged.
        // Use Symbol.NormalizePrice(price, Buy) for valid limit prices.
        // Example: SubmitMarketOrder(Buy, quote.Symbol, 1m);
    }

    public override void OnTick(ReplayContext context, MarketEvent tick)
    {
        // A Trade or Quote observation arrives here; bars are separate callbacks.
        // Add your tick-based logic. This starter places no orders.
        // Keep default routing if you later add OnTrade/OnQuote overrides.
        base.OnTick(context, tick);
    }

    protected override void OnStop()
    {
        // Read final state through Context here. Stop also runs after cancellation
        // or an error following successful startup. Order changes are not allowed.
    }
}

""";
        SetEditorSource(template, NewStrategyFileName, NewStrategyType);
        // The saved baseline is read back from the editors after SetEditorSource, so the fresh
        // template is not reported as unsaved.
        _savedEditorSource = SourceEditor.Text;
        _savedEditorType = StrategyTypeEditor.Text;
        Navigate(StudioPage.Strategies);
        SourceEditor.Focus();
        // The hint depends on whether the session already holds a validated artifact.
        _status.Text = _session.ValidatedArtifact is null
            ? "New strategy created. Add your logic, save a copy, then Validate C# before using it in a backtest."
            : "New strategy created from a validated blank template. Add your logic, then validate the edited code.";
    }

    /// <summary>
    /// Returns the validated artifact only when every link still matches: the workflow schema came
    /// from this artifact and this type, the session's type, source and logical name match the
    /// editor, and the hash of the editor text's UTF-8 bytes equals the artifact's SourceSha256.
    /// Any edit after validation makes this null.
    /// </summary>
    private CompiledStrategy? CurrentEditorArtifact() => _session.ValidatedArtifact is { } artifact &&
        artifact == _workflowSchemaArtifact &&
        _workflowSchema is not null &&
        _workflowSchemaType == StrategyTypeEditor.Text &&
        _session.StrategyType == StrategyTypeEditor.Text &&
        _session.SourceText == SourceEditor.Text &&
        _session.LogicalName == _logicalName &&
        artifact.LogicalName == _logicalName &&
        artifact.SourceSha256 == Protocol.HashBytes(Encoding.UTF8.GetBytes(SourceEditor.Text)) ? artifact : null;

    public async Task UseCurrentCodeInBacktestAsync()
    {
        // Flushing first makes pending keystrokes part of SourceEditor.Text before it is compared.
        await SourceEditor.FlushAsync();
        if (_session.IsBusy) throw new InvalidOperationException("Wait for the active operation before choosing this strategy.");
        if (CurrentEditorArtifact() is not { } artifact) throw new InvalidOperationException("Validate the exact current C# source and strategy type before using this code in a backtest.");
        // Hashing the assembly runs off the UI thread, and a mismatch with AssemblySha256 counts
        // the same as a missing file.
        if (!await Task.Run(() => File.Exists(artifact.AssemblyPath) && Protocol.HashFile(artifact.AssemblyPath) == artifact.AssemblySha256)) throw new InvalidOperationException("The validated strategy artifact is missing or changed. Validate the current source again.");
        // The window stays responsive during the await, so the source, the type or the busy state
        // may change. The match is checked again before navigating.
        if (CurrentEditorArtifact() != artifact || _session.IsBusy)
        {
            throw new InvalidOperationException("The source or strategy type changed while checking the artifact. Validate the current source again.");
        }

        Navigate(StudioPage.Backtest);
        RefreshWorkflowPresentation();
        _status.Text = $"Backtest is using {_logicalName} · {StrategyTypeEditor.Text}. Choose data and review settings, then Run backtest. Nothing has run.";
    }

    private FrameworkElement BuildWorkflowStrategySummary(WorkflowOperation operation)
    {
        var grid = new Grid { Margin = new(0, 0, 0, 10) };
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var text = new StackPanel { Margin = new(0, 0, 12, 0) };
        var identity = Label("", 12, FontWeights.SemiBold);
        identity.Margin = new(0, 0, 0, 3);
        var readiness = Label("", 11, null, Muted);
        readiness.Margin = new(0);
        AutomationProperties.SetAutomationId(identity, operation + "StrategyIdentity");
        AutomationProperties.SetAutomationId(readiness, operation + "StrategyReadiness");
        // Labels are stored under the operation key, and WorkflowStrategySummary and
        // WorkflowReadinessSummary read them back from there.
        _workflowStrategyLabels.Add(operation, identity);
        _workflowReadinessLabels.Add(operation, readiness);
        text.Children.Add(identity);
        text.Children.Add(readiness);
        grid.Children.Add(text);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(Button("Edit strategy", operation + "EditStrategy", () => Navigate(StudioPage.Strategies), false));
        actions.Children.Add(AsyncButton("Strategy library", operation + "StrategyLibrary", async () =>
        {
            Navigate(StudioPage.Strategies);
            await ShowStrategyLibraryAsync();
        }, false));
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        // This method runs once per operation, but the catalog grid handler is attached only once.
        // Without the flag, each build would add another call to
        // OnWorkflowCatalogSelectionChanged.
        if (!_workflowSelectionEventsAttached)
        {
            _workflowSelectionEventsAttached = true;
            DataGrid.SelectionChanged += (_, _) => OnWorkflowCatalogSelectionChanged();
        }
        return Card(grid);
    }

    private FrameworkElement BuildWorkflowDataSummary(WorkflowOperation operation)
    {
        var text = Label("", 11, null, Muted);
        text.Margin = new(0, 0, 0, 10);
        AutomationProperties.SetAutomationId(text, operation + "ChosenData");
        // WorkflowDataSummary reads this label back by operation.
        _workflowDataLabels.Add(operation, text);
        return ErrorPresentation.Wrap(text, operation + "ChosenDataStatus");
    }

    /// <summary>
    /// In AdvancedJson mode the ids come from the JSON text. Operations without a form skip the
    /// mode lookup and use the form choice.
    /// </summary>
    public IReadOnlyList<string> WorkflowDatasetIds(WorkflowOperation operation) =>
        _workflowForms.ContainsKey(operation) && WorkflowMode(operation) == WorkflowInputMode.AdvancedJson
            ? ReadDataChoiceJson(operation).DatasetIds.ToArray()
            : FormDatasetIds(operation);

    /// <summary>
    /// Falls back to the catalog-wide selection when this operation has no choice of its own, and
    /// always returns a new array.
    /// </summary>
    private string[] FormDatasetIds(WorkflowOperation operation) =>
        _workflowDatasetChoices.TryGetValue(operation, out var choice) ? choice.ToArray() : SelectedDatasetIds.ToArray();

    private DatasetManifest[] ResolveFormDatasets(WorkflowOperation operation)
    {
        var ids = FormDatasetIds(operation);
        var byId = _catalogIndex.ById;
        // The first id missing from the catalog throws and names that id in the message.
        return ids.Select(id => byId.GetValueOrDefault(id) ?? throw new InvalidOperationException(
            $"A chosen dataset is no longer available. Choose data again: {id}")).ToArray();
    }

    private DatasetManifest[] ValidateDataChoice(IEnumerable<string> ids)
    {
        var chosen = ids.ToArray();
        // An empty choice and duplicate ids (compared ordinally) are rejected before any catalog
        // lookup.
        if (chosen.Length == 0) throw new InvalidOperationException("Choose at least one execution dataset.");
        if (chosen.Distinct(StringComparer.Ordinal).Count() != chosen.Length) throw new InvalidOperationException("A dataset cannot be chosen twice.");
        var byId = _catalogIndex.ById;
        var datasets = chosen.Select(id => byId.GetValueOrDefault(id) ?? throw new InvalidOperationException(
            $"A chosen dataset is no longer available: {id}")).ToArray();
        // Describe runs over the resolved datasets before they are returned, so any exception it
        // raises rejects the choice.
        WorkflowDatasetSelection.Describe(datasets);
        return datasets;
    }

    /// <summary>
    /// ToDictionary throws if the JSON lists the same symbol twice.
    /// </summary>
    private Dictionary<string, ExecutionFeedMode> WorkflowExecutionModes(WorkflowOperation operation) =>
        WorkflowMode(operation) == WorkflowInputMode.AdvancedJson
            ? ReadDataChoiceJson(operation).Configuration.Instruments.ToDictionary(static item => item.Symbol, static item => item.ExecutionFeedMode, StringComparer.Ordinal)
            : FormExecutionModes(operation);

    private Dictionary<string, ExecutionFeedMode> FormExecutionModes(WorkflowOperation operation) =>
        _workflowExecutionModes.TryGetValue(operation, out var modes)
            ? new(modes, StringComparer.Ordinal)
            : new(StringComparer.Ordinal);

    private void RememberWorkflowExecutionModes(WorkflowOperation operation, IEnumerable<InstrumentConfig> instruments)
    {
        // Replaces the whole stored map for this operation, and symbols absent from instruments
        // are dropped. A repeated symbol makes ToDictionary throw.
        _workflowExecutionModes[operation] = instruments.ToDictionary(static item => item.Symbol, static item => item.ExecutionFeedMode, StringComparer.Ordinal);
    }
}
