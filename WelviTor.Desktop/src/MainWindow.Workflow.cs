/*
 * Builds the form for each workflow page in code and registers its controls by operation in
 * _workflowForms and the per-operation choice dictionaries. Later code looks up fields by the same
 * string keys. A parameter schema taken from the validated source fills each form's parameter
 * panel: Backtest gets fixed values and the other operations get optimization rows. A form built
 * before any schema exists shows a placeholder until SetWorkflowParameterSchema rebuilds it.
 * ValidateWorkflowFields checks the search limits before a run. RefreshWorkflowPresentation
 * recomputes labels and Run buttons from the editor artifact, chosen datasets and input mode.
 * ApplyDatasetParameterDefaults writes instrument values into parameter boxes and remembers what
 * it wrote, so user edits can be told apart from automatic ones.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.Studio;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed partial class MainWindow
{
    private sealed partial class WorkflowFormControls
    {
        /// <summary>
        /// Each constant's value is its own name. The same string is used as the key in Fields when
        /// the form is built and again when it is validated.
        /// </summary>
        public const string WindowStart = nameof(WindowStart);
        public const string WindowEnd = nameof(WindowEnd);
        public const string MaximumEvaluations = nameof(MaximumEvaluations);
    }

    /// <summary>
    /// The reviewed form of one workflow page: input mode, search limits, execution and fill
    /// options, instrument conventions, market rules, dataset defaults, parameters and (Research)
    /// folds. The request editor shows the JSON the form produces.
    /// </summary>
    private FrameworkElement BuildWorkflowForm(WorkflowOperation operation, TextBox request)
    {
        // The new state replaces any earlier form for this operation. It is registered first
        // because the date-field helper and the parameter builders look it up in _workflowForms.
        var state = new WorkflowFormControls();
        _workflowForms[operation] = state;
        // Pages start in Form mode; typing into the request switches them to advanced JSON.
        state.Mode.ItemsSource = new[] { WorkflowInputMode.Form, WorkflowInputMode.AdvancedJson };
        state.Mode.SelectedItem = WorkflowInputMode.Form;
        // Automation ids are prefixed with the operation name, such as "OptimizeInputMode", so ids
        // stay unique across pages.
        AutomationProperties.SetAutomationId(state.Mode, operation + "InputMode");
        var panel = new StackPanel();
        panel.Children.Add(Field("Input", state.Mode, 200));

        var limits = new WrapPanel();
        // Creates an entry with id operation+key, registers it under key in state.Fields for
        // validation and lookup, and adds it to the limits panel.
        TextBox Add(string key, string label, string initial, double width = 170)
        {
            var box = Entry(operation + key, initial);
            state.Fields[key] = box;
            limits.Children.Add(Field(label, box, width));
            return box;
        }
        // Search settings exist only on non-Backtest pages, so a Backtest form has none of these
        // keys.
        if (operation != WorkflowOperation.Backtest)
        {
            Add(WorkflowFormControls.MaximumEvaluations, "Maximum evaluations", "100");
            Add(nameof(SearchOptions.MaximumConcurrency), "Parallel runs (Auto or 1–64)", "Auto");
            Add(nameof(SearchOptions.Seed), "Seed", "1");
            Add(nameof(SearchOptions.PopulationSize), "Population (genetic)", "8");
            Add(nameof(SearchOptions.Generations), "Generations (genetic)", "4");
            Add(nameof(SearchOptions.MutationPercent), "Mutation %", "20");
            state.ContinueOnFailure.Content = "Continue when a candidate fails";
            AutomationProperties.SetAutomationId(state.ContinueOnFailure, operation + "ContinueOnFailure");
            limits.Children.Add(state.ContinueOnFailure);
        }
        // The validation shortlist field exists only on the Research page.
        if (operation == WorkflowOperation.Research) Add("ValidationShortlist", "Validation shortlist (1–64)", "2");
        // A blank FX age is the default; the label describes blank as no limit.
        Add("FxMaximumAgeSeconds", "FX maximum age (seconds, blank = none)", "", 240);
        Add("MarketQuoteAgeSeconds", "Market-order quote age (seconds)", "5", 220);
        panel.Children.Add(limits);

        var choices = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
        // Each check box is stored under this operation in the given dictionary, replacing one
        // from an earlier build of the same page.
        CheckBox Choice(Dictionary<WorkflowOperation, CheckBox> target, string id, string text, bool initial)
        {
            var box = new CheckBox { Content = text, IsChecked = initial, Margin = new Thickness(0, 0, 16, 4) };
            AutomationProperties.SetAutomationId(box, operation + id);
            target[operation] = box;
            choices.Children.Add(box);
            return box;
        }
        Choice(_equityCaptureChoices, "CaptureEquity", "Capture equity & drawdown", true);
        Choice(_currentQuoteChoices, "CurrentQuoteMarketOrders", "Market orders fill at the current quote", false);
        Choice(_mixedQuoteChoices, "MixedQuoteFills", "Market orders at quote when a trade feed is mixed with quotes", false);
        panel.Children.Add(choices);

        panel.Children.Add(BuildInstrumentPipForm(operation));
        panel.Children.Add(BuildMarketRulesForm(operation));
        panel.Children.Add(BuildDatasetDefaultsControls(operation));
        panel.Children.Add(Label("Parameters", 15, FontWeights.SemiBold));
        panel.Children.Add(state.ParameterPanel);
        // With a schema already known, parameters are built now; otherwise the placeholder stays
        // until SetWorkflowParameterSchema or ClearWorkflowParameterSchema rebuilds the panel.
        if (_workflowSchema is not null) BuildWorkflowParameters(operation, state, _workflowSchema);
        else state.ParameterPanel.Children.Add(Label("Validate the strategy to list its parameters.", 12, null, Muted));
        var parameterTools = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
        parameterTools.Children.Add(Button("Load parameters…", operation + "LoadParameters", () => RunUi(() => LoadWorkflowParameters(operation)), false));
        // Saving and loading optimization parameters is offered only on the Optimize page, and
        // evaluating all combinations only on non-Backtest pages.
        if (operation == WorkflowOperation.Optimize)
        {
            parameterTools.Children.Add(Button("Save Opt. param…", "SaveOptimizationParameters", () => RunUi(SaveOptimizationParameters), false));
            parameterTools.Children.Add(Button("Load Opt. param…", "LoadOptimizationParameters", () => RunUi(LoadOptimizationParameters), false));
        }
        if (operation != WorkflowOperation.Backtest)
            parameterTools.Children.Add(Button("Evaluate all combinations", operation + "EvaluateAll", () => RunUi(() => EvaluateAllCombinations(operation)), false));
        panel.Children.Add(parameterTools);

        if (operation == WorkflowOperation.Research)
        {
            // Columns are declared by hand and bound to FoldRows, and the user may add rows
            // directly in the grid.
            state.Folds.AutoGenerateColumns = false;
            state.Folds.CanUserAddRows = true;
            state.Folds.ItemsSource = state.FoldRows;
            AutomationProperties.SetAutomationId(state.Folds, "ResearchFolds");
            foreach (var (header, path) in new[]
            {
                ("Fold", nameof(WorkflowFoldRow.Id)), ("Train from", nameof(WorkflowFoldRow.TrainStart)), ("Train to", nameof(WorkflowFoldRow.TrainEnd)),
                ("Validation from", nameof(WorkflowFoldRow.ValidationStart)), ("Validation to", nameof(WorkflowFoldRow.ValidationEnd)),
                ("Out-of-sample from", nameof(WorkflowFoldRow.OutOfSampleStart)), ("Out-of-sample to", nameof(WorkflowFoldRow.OutOfSampleEnd))
            })
                state.Folds.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            // CellEditEnding fires before the edited value is committed to the row, so the refresh
            // is posted to the dispatcher to run after the binding has updated.
            state.Folds.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(RefreshWorkflowPresentation);
            panel.Children.Add(Label("Research folds", 15, FontWeights.SemiBold));
            panel.Children.Add(_foldSuggestionNote);
            // The Suggest folds button calls PrepareResearchFolds directly rather than through
            // RunUi like the parameter buttons.
            panel.Children.Add(Button("Suggest folds", "SuggestResearchFolds", () => PrepareResearchFolds(true), false));
            panel.Children.Add(state.Folds);
        }

        var json = new Expander { Header = "Run request (JSON)", Content = request, Margin = new Thickness(0, 10, 0, 0) };
        AutomationProperties.SetAutomationId(json, operation + "RequestJson");
        request.TextChanged += (_, _) =>
        {
            // Typing into the request switches the page to advanced JSON; programmatic writes do not.
            if (_writingWorkflowJson) return;
            state.Mode.SelectedItem = WorkflowInputMode.AdvancedJson;
            RefreshWorkflowPresentation();
        };
        // The request box is made editable so the user can write the JSON by hand.
        request.IsReadOnly = false;
        // Changing the mode refreshes the Run buttons, because advanced JSON mode enables Run even
        // with no datasets chosen.
        state.Mode.SelectionChanged += (_, _) => RefreshWorkflowPresentation();
        panel.Children.Add(json);
        return panel;
    }

    /// <summary>A titled, collapsible group with its explanation above the content.</summary>
    private static Expander WorkflowSection(string title, string text, UIElement content)
    {
        var body = new StackPanel();
        // The explanation text sits above the content inside the expander body, so it is hidden
        // while the section is collapsed.
        body.Children.Add(Label(text, 11, null, Muted));
        body.Children.Add(content);
        return new Expander { Header = title, Content = body, Margin = new Thickness(0, 6, 0, 6) };
    }

    /// <summary>A date-range field registered in the workflow form under key; its tooltip names the zone.</summary>
    private StackPanel Field(WorkflowOperation operation, string key, string label, string zoneId)
    {
        // The entry id is operation+key, such as "ResearchWindowStart". The form state must
        // already exist in _workflowForms, or the lookup throws KeyNotFoundException.
        var box = Entry(operation + key);
        box.ToolTip = "Date (2024-06-30), local time (2024-06-30 09:00) in " + zoneId + ", or an ISO timestamp with an offset. Blank uses the selected history.";
        _workflowForms[operation].Fields[key] = box;
        // The zone id is appended to the visible label as well as the tooltip.
        return Field(label + " · " + zoneId, box, 240);
    }

    /// <summary>Fills the parameter panel: fixed values for Backtest, optimization rows otherwise.</summary>
    private void BuildWorkflowParameters(WorkflowOperation operation, WorkflowFormControls state, StrategyParameter[] schema)
    {
        // All four collections are emptied first so a new schema fully replaces the old one;
        // otherwise Add would throw on a parameter name already present.
        state.ParameterPanel.Children.Clear();
        state.Parameters.Clear();
        state.Candidates.Clear();
        state.OptimizationRows.Clear();
        if (operation != WorkflowOperation.Backtest)
        {
            BuildOptimizationParameters(operation, state, schema);
            return;
        }
        var fields = new WrapPanel();
        foreach (var definition in schema)
        {
            // Entry ids take the form operation+"Parameter_"+name, such as
            // "BacktestParameter_Period".
            var value = Entry(operation + "Parameter_" + definition.Name, WorkflowParameterInitial(operation, definition));
            // Add throws if the schema lists the same parameter name twice.
            state.Parameters.Add(definition.Name, value);
            TrackWorkflowParameter(operation, definition, value);
            value.ToolTip = ParameterCaption(definition) + " · " + definition.Kind;
            fields.Children.Add(Field(ParameterCaption(definition), value, 205));
        }
        // An empty schema shows a message instead of an empty panel.
        state.ParameterPanel.Children.Add(schema.Length == 0 ? Label("This strategy declares no parameters.", 13, null, Muted) : fields);
    }

    /// <summary>Takes the parameter schema of the validated source and rebuilds every workflow form's parameters.</summary>
    private void SetWorkflowParameterSchema(StrategyParameter[] schema)
    {
        // The artifact and strategy type are recorded at the same moment as the schema, tying the
        // parameters to the source that was validated.
        _workflowSchema = schema;
        _workflowSchemaArtifact = CurrentEditorArtifact();
        _workflowSchemaType = _session.StrategyType;
        // Only forms already built are rebuilt here; forms built later read _workflowSchema
        // directly.
        foreach (var (operation, state) in _workflowForms) BuildWorkflowParameters(operation, state, schema);
        RefreshWorkflowPresentation();
    }

    private void ClearWorkflowParameterSchema()
    {
        _workflowSchema = null;
        _workflowSchemaArtifact = null;
        // Each form is reset to the same placeholder it shows before any validation.
        _workflowSchemaType = null;
        foreach (var state in _workflowForms.Values)
        {
            state.ParameterPanel.Children.Clear();
            state.Parameters.Clear();
            state.Candidates.Clear();
            state.OptimizationRows.Clear();
            state.ParameterPanel.Children.Add(Label("Validate the strategy to list its parameters.", 12, null, Muted));
        }
    }

    /// <summary>Checks the whole-number form fields against the limits the research engine enforces.</summary>
    private void ValidateWorkflowFields(WorkflowOperation operation)
    {
        // Flags from an earlier check are cleared first, so only current problems are marked.
        ClearWorkflowValidation();
        // The scope is passed by reference to each check, so every message a check adds is visible
        // here at the end.
        var scope = new WorkflowValidationScope(_workflowForms[operation]);
        if (operation != WorkflowOperation.Backtest)
        {
            // Accepted ranges are: evaluations 1–10,000, population 2–64, generations 1–100 and
            // mutation 0–100.
            ValidateWholeNumberField(WorkflowFormControls.MaximumEvaluations, 1, 10_000, ref scope);
            ValidateWholeNumberField(nameof(SearchOptions.PopulationSize), 2, 64, ref scope);
            ValidateWholeNumberField(nameof(SearchOptions.Generations), 1, 100, ref scope);
            ValidateWholeNumberField(nameof(SearchOptions.MutationPercent), 0, 100, ref scope);
            if (scope.state.Fields.TryGetValue(nameof(SearchOptions.MaximumConcurrency), out var concurrency))
            {
                // SearchConcurrency.Resolve parses the Auto or number text. Its FormatException
                // message becomes the field's flag, and the result itself is discarded.
                try { SearchConcurrency.Resolve(concurrency.Text); }
                catch (FormatException error) { FlagWorkflowField(concurrency, error.Message, ref scope); }
            }
            // NumberStyles.None accepts digits only, so "-1", "+1", "1,000" and "1e3" are
            // rejected, as is any value above ulong's maximum; surrounding spaces are trimmed
            // first.
            if (scope.state.Fields.TryGetValue(nameof(SearchOptions.Seed), out var seed) &&
                !ulong.TryParse(seed.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out _))
                FlagWorkflowField(seed, "Seed: enter a whole number.", ref scope);
        }
        if (operation == WorkflowOperation.Research) ValidateWholeNumberField("ValidationShortlist", 1, 64, ref scope);
        // All problems are thrown together, one per line, after every field has been checked.
        if (scope.messages.Count > 0) throw new ArgumentException(string.Join("\n", scope.messages));
    }

    /// <summary>
    /// Brings every workflow page up to date: strategy identity and readiness, chosen data, the
    /// Run buttons and the run summaries.
    /// </summary>
    private void RefreshWorkflowPresentation()
    {
        // This guard keeps the refresh from running while workflow inputs are being refreshed.
        if (_refreshingWorkflowInputs) return;
        // A null artifact means the current source has not been validated, which disables every
        // Run button below.
        var artifact = CurrentEditorArtifact();
        foreach (var (operation, identity) in _workflowStrategyLabels)
        {
            identity.Text = (_logicalName ?? "Untitled strategy") + " · " + StrategyTypeEditor.Text;
            // A page with labels but no registered form is treated as having no data chosen.
            var ids = _workflowForms.ContainsKey(operation) ? FormDatasetIds(operation) : [];
            if (_workflowReadinessLabels.TryGetValue(operation, out var readiness))
                readiness.Text = artifact is null
                    ? "Validate the exact current source before running."
                    : "Validated current source · " + artifact.SourceSha256[..12] + (ids.Length == 0 ? " · choose data" : "");
            if (_workflowDataLabels.TryGetValue(operation, out var data))
                data.Text = ids.Length == 0
                    ? "No data chosen. Choose data, or select datasets on the Data page."
                    : ids.Length + " dataset(s): " + string.Join(", ", ids.Select(id => FindDatasetManifest(id) is { } manifest
                        ? manifest.Metadata.Instrument.Symbol + " · " + manifest.Metadata.Kind : id).Take(8)) + (ids.Length > 8 ? ", …" : "");
            if (_workflowRunButtons.TryGetValue(operation, out var run))
                run.IsEnabled = !_session.IsBusy && artifact is not null &&
                    (ids.Length > 0 || _workflowForms.ContainsKey(operation) && WorkflowMode(operation) == WorkflowInputMode.AdvancedJson);
        }
        RefreshWorkflowRunSummaries();
    }

    /// <summary>A remembered price tick or quantity step; blank means not set.</summary>
    private static decimal? Parse(string text) => WorkflowForms.ParseInstrumentIncrement(text, "Instrument increment");

    /// <summary>
    /// Fills parameters the strategy recognizes (Symbol, tick, step…) from the single chosen
    /// instrument. Values the user typed are kept unless replaceManual (the button) is set.
    /// </summary>
    private void ApplyDatasetParameterDefaults(WorkflowOperation operation, bool replaceManual)
    {
        // Without a schema or a built form for this operation there is nothing to fill.
        if (_workflowSchema is null || !_workflowForms.TryGetValue(operation, out var state)) return;
        var note = _datasetDefaultNotes.GetValueOrDefault(operation);
        // A null instrument is ignored silently on automatic refreshes. It throws only when the
        // button asked for dataset values.
        var instrument = SuggestionInstrument(operation);
        if (instrument is null)
        {
            if (replaceManual) throw new InvalidOperationException("Choose exactly one instrument to use its dataset values.");
            return;
        }
        var edits = WorkflowEditsFor(operation);
        // Per operation, this map keeps the last value written automatically to each parameter,
        // keyed by exact name.
        if (!_automaticDatasetValues.TryGetValue(operation, out var automatic))
            _automaticDatasetValues[operation] = automatic = new(StringComparer.Ordinal);
        var filled = new List<string>();
        // The flag is raised while boxes are written so change tracking treats these writes as
        // automatic. The previous value is restored in finally, so nested calls and exceptions
        // leave it as it was.
        var wasAutomatic = _automaticWorkflowChange;
        _automaticWorkflowChange = true;
        try
        {
            foreach (var parameter in _workflowSchema)
            {
                if (WorkflowParameterSuggestions.DatasetValue(parameter, instrument) is not { } suggestion ||
                    !state.Parameters.TryGetValue(parameter.Name, out var box)) continue;
                // A value counts as typed when an edit is recorded for it, it did not come from
                // loaded dataset symbols, and it differs from the last automatic value. For
                // example, if EURUSD was filled and the user typed GBPUSD, GBPUSD stays unless the
                // button is used.
                var typed = edits.Parameters.ContainsKey(parameter.Name) && !edits.LoadedDatasetSymbols.Contains(parameter.Name) &&
                    automatic.GetValueOrDefault(parameter.Name) != box.Text;
                if (typed && !replaceManual) continue;
                box.Text = suggestion.Value;
                automatic[parameter.Name] = suggestion.Value;
                // Using the button forgets the recorded edit, so the new value is treated as
                // automatic from then on.
                if (replaceManual) edits.Parameters.Remove(parameter.Name);
                filled.Add(parameter.Name + " = " + suggestion.Value);
            }
        }
        finally { _automaticWorkflowChange = wasAutomatic; }
        // The note changes only when the button was used or something was filled, so a quiet
        // automatic pass leaves the previous note in place.
        if (note is not null && (replaceManual || filled.Count > 0))
            note.Text = filled.Count == 0
                ? "No recognized instrument parameters to fill from " + instrument.Symbol + "."
                : "Filled from " + instrument.Symbol + ": " + string.Join("; ", filled) + ". Manual edits are preserved unless you use dataset values again.";
    }
}
