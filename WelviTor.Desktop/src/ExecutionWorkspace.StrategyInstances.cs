/*
 * Builds the strategy-instance section of the execution workspace and keeps a list of
 * StrategyInstanceDraft objects in step with the grid and the editor controls. Control edits flow
 * through CaptureExecutionInstance into the selected draft, which then refreshes the grid rows and
 * persists the setup. Selecting a row goes the other way: the draft's values are loaded into the
 * controls while _loadingExecutionInstance is set, so their change handlers do not write back
 * half-loaded values. Parameters are held as JSON text in ExecutionParametersEditor. A generated
 * per-parameter form mirrors that text in both directions, guarded by
 * _syncingExecutionParameterForm.
 */
using WelviTor.Execution;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using WelviTor.Strategies;
using WelviTor.Providers;
using WelviTor.Studio;
using WelviTor.Workspace;

namespace WelviTor.Desktop;
public sealed partial class ExecutionWorkspace : UserControl
{
    /// <summary>
    /// Change handlers are attached only after the controls are configured. The first instance is
    /// added last, so its selection fills in the editor and the captures land on a real draft.
    /// </summary>
    private StackPanel BuildExecutionStrategyInstances()
    {
        var root = new StackPanel();
        root.Children.Add(Label("Strategies on this account", 18, FontWeights.SemiBold));
        root.Children.Add(Label("Click a name to rename it. Use the Strategy, Instruments and Parameters cells to configure each instance. Other running strategies keep running.", 12, brush: Muted));
        BuildExecutionStrategyTable();
        ExecutionStrategyInstancesGrid.Height = 225;
        ExecutionStrategyInstancesGrid.SelectionMode = DataGridSelectionMode.Single;
        root.Children.Add(ExecutionStrategyInstancesGrid);
        root.Children.Add(Label("Needs setup: choose code, instruments and valid parameters. Not started: setup is complete; the strategy has not run. Connecting and applying instruments reconcile the account automatically. Start this strategy when ready.", 11, brush: Muted));
        var commands = new WrapPanel { Margin = new Thickness(0, 9, 0, 14) };
        AddExecutionStrategyButton = Button("Add strategy", "ExecutionAddStrategy", () => AddExecutionStrategyInstance());
        DuplicateExecutionStrategyButton = Button("Duplicate selected", "ExecutionDuplicateStrategy", () => AddExecutionStrategyInstance(true));
        RemoveExecutionStrategyButton = Button("Remove selected", "ExecutionRemoveStrategy", () => _ = RemoveSelectedExecutionStrategyInstanceAsync());
        commands.Children.Add(AddExecutionStrategyButton); commands.Children.Add(DuplicateExecutionStrategyButton); commands.Children.Add(RemoveExecutionStrategyButton);
        root.Children.Add(commands);
        _executionInstanceEditor = new StackPanel();
        StudioTheme.Bind(_executionSelectedInstanceTitle, TextBlock.ForegroundProperty, "Studio.SectionHeading");
        _executionInstanceEditor.Children.Add(_executionSelectedInstanceTitle);
        ExecutionUseSelectedSymbolButton = Button("Use selected instrument as strategy Symbol", "ExecutionUseSelectedSymbol", UseSelectedStrategySymbol);
        ExecutionUseSelectedSymbolButton.Visibility = Visibility.Collapsed;
        _executionInstanceEditor.Children.Add(ExecutionUseSelectedSymbolButton);
        IntegrationControls.Identify(ExecutionStrategySelector, "ExecutionStrategy");
        ExecutionStrategySelector.DisplayMemberPath = nameof(ExecutionStrategyChoice.Label);
        _executionSource.TextWrapping = TextWrapping.Wrap;
        ExecutionParametersEditor.Text = "{}";
        // Skipped while a draft is loading, so the draft is not overwritten. Also skipped while
        // the parameter form itself is writing the text, so the form is not rebuilt underneath the
        // field being typed in.
        ExecutionParametersEditor.TextChanged += (_, _) => { if (!_loadingExecutionInstance && !_syncingExecutionParameterForm) { RebuildExecutionParameterForm(); CaptureExecutionInstance(); } };
        var controls = new WrapPanel();
        ExecutionMarketModeSelector.ItemsSource = Enum.GetValues<ExecutionMarketMode>();
        ExecutionMarketModeSelector.SelectedItem = ExecutionMarketMode.Quotes;
        IntegrationControls.Identify(ExecutionMarketModeSelector, "ExecutionMarketMode");
        controls.Children.Add(Field("Observed feed for this instance", ExecutionMarketModeSelector, 250));
        controls.Children.Add(Field("Bar interval · seconds", ExecutionBarIntervalEditor, 170));
        var feedSettings = new StackPanel();
        feedSettings.Children.Add(controls);
        feedSettings.Children.Add(Label("Quotes supplies bid/ask observations. Trades requires genuine provider trade events. QuoteMidpointBars builds midpoint OHLC with unavailable trade volume (0); intervals close on a later quote and missing intervals are not invented.", 11, brush: Muted));
        _executionInstanceEditor.Children.Add(new Expander { Header = "Event feed settings", Content = feedSettings, Margin = new Thickness(0, 0, 0, 12) });
        IntegrationControls.Identify(_executionInstanceHint, "ExecutionStrategyInstanceHint");
        _executionInstanceHintPanel = ErrorPresentation.Wrap(_executionInstanceHint, "ExecutionStrategyInstanceHint");
        _executionInstanceEditor.Children.Add(_executionInstanceHintPanel);
        root.Children.Add(Card(_executionInstanceEditor));
        var instruments = new StackPanel();
        BuildExecutionInstrumentControls(instruments);
        // Programmatic grid selection sets _refreshingExecutionInstanceRows, so only a user's pick
        // reaches SelectExecutionStrategyInstance.
        ExecutionStrategyInstancesGrid.SelectionChanged += (_, _) => { if (!_refreshingExecutionInstanceRows && ExecutionStrategyInstancesGrid.SelectedItem is StrategyInstanceDraft selected) SelectExecutionStrategyInstance(selected.Id); };
        ExecutionStrategyNameEditor.TextChanged += (_, _) => CaptureExecutionInstance();
        ExecutionMarketModeSelector.SelectionChanged += (_, _) => CaptureExecutionInstance();
        ExecutionBarIntervalEditor.TextChanged += (_, _) => CaptureExecutionInstance();
        ExecutionTrustedCodeAcknowledgement.Checked += (_, _) => CaptureExecutionInstance();
        ExecutionTrustedCodeAcknowledgement.Unchecked += (_, _) => CaptureExecutionInstance();
        // Seeds one instance; adding it also selects it and persists the setup.
        AddExecutionStrategyInstance();
        return root;
    }
    /// <summary>
    /// Pending control values are captured first so they land on the current selection before it
    /// moves. Duplicating copies source, parameters, symbols, mode and bar interval but not Trusted
    /// or AutomaticUpdates. With no selection, a duplicate request behaves like a plain add.
    /// </summary>
    public StrategyInstanceDraft AddExecutionStrategyInstance(bool duplicateSelected = false)
    {
        CaptureExecutionInstance();
        if (_executionInstances.Count >= 32) throw new ArgumentException("This tab supports up to 32 strategy instances. Remove a stopped instance before adding another.");
        // Picks the smallest unused "Strategy N" name, e.g. with "Strategy 1" and "Strategy 3"
        // present it yields "Strategy 2".
        int number = 1; while (_executionInstances.Any(x => x.Name == "Strategy " + number)) number++;
        var instance = duplicateSelected ? _selectedExecutionInstance : null;
        // Symbols are copied into a new ordinal collection, so editing the duplicate's instruments
        // leaves the original's untouched.
        var draft = new StrategyInstanceDraft { Name = "Strategy " + number, SourceKey = instance?.SourceKey, SourceName = instance?.SourceName ?? "Choose a validated strategy", ParametersJson = instance?.ParametersJson ?? "{}", ParameterSetName = instance?.ParameterSetName ?? "Default values", Symbols = instance == null ? new(StringComparer.Ordinal) : new(instance.Symbols, StringComparer.Ordinal), Mode = instance?.Mode ?? ExecutionMarketMode.Quotes, BarSeconds = instance?.BarSeconds ?? "60" };
        // The applied-instruments state carries over only when the original already had its
        // instruments applied.
        if (instance != null && HasAppliedExecutionInstruments(instance)) MarkExecutionInstrumentsApplied(draft);
        _executionInstances.Add(draft); RefreshExecutionInstanceRows(); SelectExecutionStrategyInstance(draft.Id); PersistExecutionSetup(); return draft;
    }
    public void SelectExecutionStrategyInstance(string id)
    {
        // Single throws unless exactly one draft has this id. Reselecting the current draft does
        // nothing.
        var draft = _executionInstances.Single(x => x.Id == id);
        if (draft == _selectedExecutionInstance) return;
        // Saves the outgoing draft's edits before the controls are overwritten with the new
        // draft's values.
        CaptureExecutionInstance();
        _selectedExecutionInstance = draft;
        _loadingExecutionInstance = true;
        try
        {
            ExecutionStrategyNameEditor.Text = draft.Name;
            _updatingExecutionStrategies = true;
            // If no listed choice matches the saved SourceKey, the selector ends up with no
            // selection.
            ExecutionStrategySelector.SelectedItem = ExecutionStrategySelector.Items.Cast<ExecutionStrategyChoice>().FirstOrDefault(x => x.Key == draft.SourceKey);
            _updatingExecutionStrategies = false;
            ExecutionParametersEditor.Text = draft.ParametersJson;
            ExecutionMarketModeSelector.SelectedItem = draft.Mode; ExecutionBarIntervalEditor.Text = draft.BarSeconds; ExecutionTrustedCodeAcknowledgement.IsChecked = draft.Trusted; ExecutionAutomaticUpdates.IsChecked = draft.AutomaticUpdates;
            _executionSource.Text = SelectedExecutionSource() is { } source ? $"{source.LogicalName} · {source.StrategyType}\nValidated snapshot {source.Key}" : "Validate a strategy in Strategies, then refresh this list.";
            // The grid selection is set under the refresh flag so the SelectionChanged handler
            // does not call back into this method.
            _refreshingExecutionInstanceRows = true; ExecutionStrategyInstancesGrid.SelectedItem = draft; _refreshingExecutionInstanceRows = false;
        }
        finally { _updatingExecutionStrategies = false; _loadingExecutionInstance = false; }
        // Needed because the TextChanged handler ignored the parameter text set during loading.
        RebuildExecutionParameterForm();
        RefreshExecutionInstrumentChoices(); UpdateExecutionPresentation(); PersistExecutionSetup();
    }
    public Task RemoveSelectedExecutionStrategyInstanceAsync()
    {
        // The draft, session and peer instrument selections are captured at click time, so the
        // asynchronous removal acts on this exact state even if the selection changes meanwhile.
        var draft = _selectedExecutionInstance; var session = _execution; var originalSelections = ExecutionPeerInstrumentSelections("");
        // Removal itself (checks, quote-scope change, feed restart and reconciliation) is in
        // RemoveExecutionInstanceSetupAsync; it refuses when the captured state has changed.
        return ExecutionTask = RunExecutionActionAsync(() => RemoveExecutionInstanceSetupAsync(draft, session, originalSelections), false);
    }
    /// <summary>
    /// An instance whose feed is recovering counts as running too.
    /// </summary>
    private bool IsExecutionInstanceRunning(string? id) => id is not null && PresentationSnapshot is { } snapshot && snapshot.StrategyInstances.Any(x => x.Id == id && (x.State is ExecutionStrategyInstanceState.Running || x.IsRecoveringFeed));
    private void CaptureExecutionInstance()
    {
        // Drafts of running instances are frozen: control changes made while one is selected are
        // not written into it.
        if (_loadingExecutionInstance || _selectedExecutionInstance is not { } draft || IsExecutionInstanceRunning(draft.Id)) return;
        draft.Name = ExecutionStrategyNameEditor.Text.Trim();
        if (ExecutionStrategySelector.SelectedItem is ExecutionStrategyChoice selected) draft.SourceKey = selected.Key;
        // When the source is found, the name is rebuilt as "logical · type". When there is no key,
        // the placeholder is used. Otherwise the prefix is added once; the StartsWith check stops
        // repeated captures from stacking "Unavailable validated strategy · " again and again.
        draft.SourceName = SelectedExecutionSource() is { } source ? $"{source.LogicalName} · {source.StrategyType}" : draft.SourceKey is null ? "Choose a validated strategy" : draft.SourceName.StartsWith("Unavailable validated strategy", StringComparison.Ordinal) ? draft.SourceName : "Unavailable validated strategy · " + draft.SourceName;
        draft.ParametersJson = ExecutionParametersEditor.Text;
        // Falls back to Quotes when the selector holds nothing.
        draft.Mode = ExecutionMarketModeSelector.SelectedItem is ExecutionMarketMode mode ? mode : ExecutionMarketMode.Quotes;
        draft.BarSeconds = ExecutionBarIntervalEditor.Text;
        draft.Trusted = ExecutionTrustedCodeAcknowledgement.IsChecked == true;
        RefreshExecutionInstanceRows(); PersistExecutionSetup();
    }
    /// <summary>
    /// Every draft's derived fields are recomputed on each call. The grid itself is rebound only
    /// when the visible row signature changes.
    /// </summary>
    private void RefreshExecutionInstanceRows()
    {
        foreach (var draft in _executionInstances)
        {
            draft.InstrumentsApplied = HasAppliedExecutionInstruments(draft);
            var source = _executionStrategies.FirstOrDefault(candidate => candidate.Key == draft.SourceKey);
            var running = PresentationSnapshot?.StrategyInstances.FirstOrDefault(candidate => candidate.Id == draft.Id && candidate.State == ExecutionStrategyInstanceState.Running && candidate.SourceKey == draft.SourceKey);
            // A source counts as unavailable only if it has a key, is missing from the validated
            // list, and no running instance with the same id and key still supplies it.
            draft.SourceUnavailable = draft.SourceKey is not null && source is null && running is null;
            draft.AvailableSourceName = source is not null ? Path.GetFileName(source.LogicalName) : running is not null ? Path.GetFileName(running.LogicalName) : null;
            draft.StrategyCellHint = source is not null ? source.LogicalName + "\n" + source.StrategyType + "\nValidated version " + source.Key : running is not null ? running.LogicalName + "\n" + running.StrategyType + "\nValidated version " + running.SourceKey : draft.SourceUnavailable ? draft.StateHint + "\nSaved source: " + draft.SourceName + "\nValidated version " + draft.SourceKey : "Choose a validated strategy";
            // Unavailable sources get no parameter review, since there is no schema to check
            // against.
            draft.ParameterReviewMessage = draft.SourceUnavailable ? string.Empty : ExecutionParameterReviewMessage(draft);
        }
        // While a name is being edited in the grid, the derived fields still update, but the grid
        // is not rebound, so the edit in progress is not disrupted.
        if (_executionNameEditing) return;
        // Only these fields trigger a rebind. Changes to hints or review messages alone leave the
        // current ItemsSource in place.
        var signature = string.Join("\n", _executionInstances.Select(x => $"{x.Id}|{x.Name}|{x.State}|{x.SourceName}|{x.Instruments}|{x.ParameterSetName}|{x.SourceUnavailable}"));
        if (_executionInstanceRowsSignature == signature) return;
        _executionInstanceRowsSignature = signature; _refreshingExecutionInstanceRows = true;
        // A fresh array is bound and the selection restored under the refresh flag. The finally
        // clears the flag even if binding throws.
        try { ExecutionStrategyInstancesGrid.ItemsSource = _executionInstances.ToArray(); ExecutionStrategyInstancesGrid.SelectedItem = _selectedExecutionInstance; }
        finally { _refreshingExecutionInstanceRows = false; }
    }
    private static Dictionary<string, string> ExecutionParameterDefaults(ExecutionStrategySource source)
    {
        // Schema defaults come first, then any values declared by the validated source override
        // them.
        var values = WorkflowForms.Defaults(source.ParameterSchema);
        foreach (var item in source.Parameters) values[item.Key] = item.Value;
        return values;
    }

    private void RebuildExecutionParameterForm()
    {
        if (_syncingExecutionParameterForm) return;
        var source = SelectedExecutionSource();
        var rendered = (source?.Key, ExecutionParametersEditor.Text);
        // The render key is the source key plus the exact JSON text. An unchanged pair skips the
        // rebuild.
        if (_renderedExecutionParameters is { } previous && previous == rendered) return;
        var completed = true;
        _syncingExecutionParameterForm = true;
        try
        {
            _executionParameterFields.Children.Clear(); _executionParameterInputs.Clear();
            // Returning here still records the render in the finally block, so the placeholder is
            // not redrawn until the source or text changes.
            if (source is null) { _executionParameterFields.Children.Add(Label("Choose a validated strategy to see its parameters.", 11, brush: Muted)); return; }
            Dictionary<string, string> supplied;
            // Invalid JSON, a JSON null, or non-string values all yield an empty map, so the form
            // shows schema defaults.
            try { supplied = JsonSerializer.Deserialize<Dictionary<string, string>>(ExecutionParametersEditor.Text, Json) ?? new(StringComparer.Ordinal); }
            catch (JsonException) { supplied = new(StringComparer.Ordinal); }
            var schema = source.ParameterSchema;
            // Parameters present in the JSON but absent from the schema get no field; they remain
            // only in the text.
            if (schema.Length == 0 && supplied.Count == 0) { _executionParameterFields.Children.Add(Label("This strategy declares no parameters.", 11, brush: Muted)); return; }
            foreach (var definition in schema)
            {
                var value = supplied.GetValueOrDefault(definition.Name, definition.DefaultValue);
                Control editor;
                if (definition.Kind == ParameterKind.Boolean)
                {
                    // Only "true", in any letter case, checks the box; any other value, including
                    // a missing one, leaves it unchecked.
                    editor = new CheckBox { IsChecked = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase), VerticalAlignment = VerticalAlignment.Center };
                    ((CheckBox)editor).Checked += (_, _) => WriteExecutionParameter(definition.Name, "true");
                    ((CheckBox)editor).Unchecked += (_, _) => WriteExecutionParameter(definition.Name, "false");
                }
                else { var text = Entry("ExecutionParameter" + definition.Name, value); text.TextChanged += (_, _) => WriteExecutionParameter(definition.Name, text.Text); editor = text; }
                IntegrationControls.Identify(editor, "ExecutionParameter" + definition.Name);
                // A duplicate name in the schema makes Add throw. The catch below then clears the
                // recorded render so the next call rebuilds instead of skipping.
                _executionParameterInputs.Add(definition.Name, editor);
                var field = Field((definition.Group is { Length: > 0 } ? definition.Group + " · " : "") + (definition.DisplayName ?? definition.Name) + " · " + definition.Kind, editor, 240);
                field.Margin = new Thickness(0, 0, 12, 10);
                field.Children.Add(Label("Default " + definition.DefaultValue + (definition.Minimum is null ? "" : $" · Min {definition.Minimum}") + (definition.Maximum is null ? "" : $" · Max {definition.Maximum}") + (definition.Step is null ? "" : $" · Step {definition.Step}"), 10, brush: Muted));
                _executionParameterFields.Children.Add(field);
            }
        }
        catch { completed = false; throw; }
        finally { _syncingExecutionParameterForm = false; _renderedExecutionParameters = completed ? rendered : null; }
    }
    private void WriteExecutionParameter(string name, string value)
    {
        if (_syncingExecutionParameterForm || _loadingExecutionInstance) return;
        var source = SelectedExecutionSource();
        if (source is null) return;
        // Keep the editor synchronized while preserving hidden parameters supplied by a validated source.
        var defaults = ExecutionParameterDefaults(source);
        // Merge order is source defaults, then the current text, then the new value. For example,
        // defaults {A:1,B:2}, text {"B":"5"} and setting A=3 give {A:3,B:5}. Unparseable text is
        // ignored, so the merge starts from defaults.
        try { foreach (var item in JsonSerializer.Deserialize<Dictionary<string, string>>(ExecutionParametersEditor.Text, Json) ?? new(StringComparer.Ordinal)) defaults[item.Key] = item.Value; } catch (JsonException) { }
        defaults[name] = value;
        // The sync flag stops the editor's TextChanged handler from rebuilding the form or
        // capturing mid-write; the capture happens at the end of this method.
        _syncingExecutionParameterForm = true;
        try
        {
            ExecutionParametersEditor.Text = JsonSerializer.Serialize(defaults, Json);
        }
        finally { _syncingExecutionParameterForm = false; }
        if (_executionParameterInputs.TryGetValue(name, out var editor))
        {
            var definition = source.ParameterSchema.Single(x => x.Name == name);
            // Validates the one changed value against its own definition. An ArgumentException
            // marks the field invalid; any other exception propagates.
            try { new ExecutionParameterValidator(new[] { definition }).ConfigureParameters(new Dictionary<string, string> { [name] = value }); StudioTheme.SetIsInvalid(editor, false); }
            catch (ArgumentException) { StudioTheme.SetIsInvalid(editor, true); }
        }
        if (_selectedExecutionInstance is { } selected) selected.ParameterSetName = "Custom values";
        // Any parameter edit clears the trusted-code acknowledgement, so the changed configuration
        // has to be acknowledged again.
        ExecutionTrustedCodeAcknowledgement.IsChecked = false;
        CaptureExecutionInstance();
    }
}
