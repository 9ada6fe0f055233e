/*
 * Gates Live order execution on either a per-session owner/development flag or a licensed feature,
 * and builds the strategy-parameter UI: the declared-parameter grid, the dataset-defaults controls
 * and the optimization rows with their candidate values and combination summary. The session flag
 * is written only on the dispatcher thread and read through Volatile, so other threads can check
 * HasLiveExecutionAuthorization without a lock. Optimization rows share per-operation state: the
 * CompactParameterForm's UpdatingRows flag holds back per-row handling during bulk work, and each
 * finished change runs SynchronizeOptimizationCandidates, RememberOptimizationDrafts,
 * RefreshOptimizationSelection and RefreshWorkflowPresentation in that order.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Numerics;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Workspace;
using WelviTor.Studio;
using WelviTor.Activation;
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.StrategyHost;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Its Checked and Unchecked events are the only shown path that changes the owner/development
    /// flag; a refused change puts IsChecked back to the current flag value.
    /// </summary>
    public CheckBox OwnerDevelopmentLiveAcknowledgement { get; } = new();
    /// <summary>
    /// Volatile.Read pairs with the Volatile.Write in ChangeOwnerDevelopmentLive, so a read on
    /// another thread is not served from a stale cached or reordered value.
    /// </summary>
    public bool IsOwnerDevelopmentLiveEnabled => Volatile.Read(ref _ownerDevelopmentLive);

    // Live GO authorization: owner/development Live mode OR the licensed feature.
    internal bool HasLiveExecutionAuthorization =>
        IsOwnerDevelopmentLiveEnabled || _activation.GetStatus().HasFeature("live-execution");

    /// <summary>
    /// Chosen by whether this build permits owner mode, not by whether it is on, so the owner-mode
    /// hint only appears in builds where the checkbox can take effect.
    /// </summary>
    internal string LiveExecutionAuthorizationHelp => _allowOwnerDevelopmentLive
        ? "Open Activation and explicitly enable owner/development Live mode for this session, or verify a licence with live-execution."
        : "Open Activation and verify a licence with the live-execution feature.";

    /// <summary>
    /// When owner mode is on, this returns without any licence check; otherwise the decision rests
    /// entirely on DemandLicensedFeature for "live-execution".
    /// </summary>
    internal void DemandLiveExecutionAuthorization()
    {
        if (!IsOwnerDevelopmentLiveEnabled)
            _activation.DemandLicensedFeature("live-execution");
    }

    /// <summary>
    /// Wires the acknowledgement checkbox and its status line into a card; the status starts at the
    /// "Off" text to match a new CheckBox, which is unchecked.
    /// </summary>
    private FrameworkElement BuildOwnerDevelopmentLiveControls()
    {
        StackPanel stack = new() { Margin = new Thickness(0, 16, 0, 0) };
        stack.Children.Add(Label("Owner/development Live execution", 17, FontWeights.SemiBold));
        stack.Children.Add(Label("For the owner's development build. This enables the Live entitlement check for this session; real orders still require account reconciliation, current market data and an explicit Start or Submit action. It resets when Studio closes.", 12, null, Muted));
        IntegrationControls.Identify(OwnerDevelopmentLiveAcknowledgement, "OwnerDevelopmentLiveAcknowledgement");
        IntegrationControls.Identify(_ownerDevelopmentStatus, "OwnerDevelopmentLiveStatus");
        // Both directions run through the same guard. A refused change resets IsChecked, which
        // raises the opposite event; that call is refused too, but it assigns the value IsChecked
        // already has, so no further event fires and the loop ends.
        OwnerDevelopmentLiveAcknowledgement.Checked += (_, _) => ChangeOwnerDevelopmentLive(true);
        OwnerDevelopmentLiveAcknowledgement.Unchecked += (_, _) => ChangeOwnerDevelopmentLive(false);
        stack.Children.Add(OwnerDevelopmentLiveAcknowledgement);
        stack.Children.Add(_ownerDevelopmentStatus);
        _ownerDevelopmentStatus.Text = "Off. No owner/development Live authorization is active.";
        return Card(stack);
    }

    /// <summary>
    /// VerifyAccess throws when called off the dispatcher thread, so the flag and its controls
    /// change only on the UI thread; builds without owner mode throw ActivationException before any
    /// state changes.
    /// </summary>
    private void ChangeOwnerDevelopmentLive(bool enabled)
    {
        Dispatcher.VerifyAccess();
        if (!_allowOwnerDevelopmentLive)
            throw new Activation.ActivationException("This build does not enable owner/development Live mode.");
        // While any Live account is busy or running a strategy, the authorization it
        // relies on must not change. Refuse the change and restore the checkbox.
        if (ExecutionWorkspaces.Any(workspace => workspace.BlocksLiveAuthorizationChange))
        {
            // Example: the user checks the box while a workspace is blocked; the flag is still
            // false, so IsChecked is set back to false and the flag stays unchanged.
            OwnerDevelopmentLiveAcknowledgement.IsChecked = IsOwnerDevelopmentLiveEnabled;
            _ownerDevelopmentStatus.Text = "Finish the current Live account action, then stop strategies and Reconcile or Disconnect each Live account in Connection before changing owner/development mode.";
            return;
        }
        // Written before the workspaces refresh, so whatever they re-read during
        // RefreshLiveExecutionAuthorization already reflects the new value.
        Volatile.Write(ref _ownerDevelopmentLive, enabled);
        _ownerDevelopmentStatus.Text = enabled
            ? "Enabled for this session · owner/development authorization. Start a strategy or submit a reviewed order after connecting and reconciling."
            : "Off. No owner/development Live authorization is active.";
        foreach (var workspace in ExecutionWorkspaces) workspace.RefreshLiveExecutionAuthorization();
    }

    /// <summary>
    /// Falls back to the stable Name when DisplayName is null, empty or whitespace; for example, a
    /// DisplayName of " " shows the Name.
    /// </summary>
    private static string ParameterCaption(StrategyParameter parameter) =>
        string.IsNullOrWhiteSpace(parameter.DisplayName) ? parameter.Name : parameter.DisplayName;

    /// <summary>
    /// Null and whitespace groups become "", so all ungrouped parameters form one bucket under the
    /// ordinal GroupBy and the grid grouping.
    /// </summary>
    private static string ParameterGroup(StrategyParameter parameter) =>
        string.IsNullOrWhiteSpace(parameter.Group) ? "" : parameter.Group;

    private static string ParameterGroupCaption(string group) => group.Length == 0 ? "Other parameters" : group;

    /// <summary>
    /// The first heading gets no top margin so it sits flush with the panel. The automation id
    /// joins the operation with an invariant-culture index, such as "…ParameterGroup_0", so it does
    /// not change with the user's culture.
    /// </summary>
    private static TextBlock ParameterGroupHeading(WorkflowOperation operation, string group, int index)
    {
        TextBlock heading = (TextBlock)Label(ParameterGroupCaption(group), 13, FontWeights.SemiBold);
        heading.Margin = new Thickness(0, index == 0 ? 0 : 6, 0, 8); StudioTheme.Bind(heading, TextBlock.ForegroundProperty, "Studio.SectionHeading");
        AutomationProperties.SetAutomationId(heading, operation + "ParameterGroup_" + index.ToString(CultureInfo.InvariantCulture));
        return heading;
    }

    /// <summary>
    /// Column order matters: SetDeclaredParameterSchema retitles column 0 and shows or hides column
    /// 1 by index. Column 0 binds the whole parameter through ParameterCaptionConverter but still
    /// sorts by the stable Name.
    /// </summary>
    private void ConfigureDeclaredParameterGrid()
    {
        var columns = _parameterGrid.Columns;
        columns.Add(new DataGridTextColumn
        {
            Header = "Name",
            Binding = new Binding(".") { Converter = new ParameterCaptionConverter() },
            SortMemberPath = "Name",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 68,
        });
        Column(_parameterGrid, "Key", "Name", 1);
        // Column 1 is the "Key" column just added; it stays hidden until a schema has captions
        // that differ from the names.
        _parameterGrid.Columns[1].Visibility = Visibility.Collapsed;
        Column(_parameterGrid, "Type", "Kind", 1); Column(_parameterGrid, "Default", "DefaultValue", 1);
        Column(_parameterGrid, "Min", "Minimum", 1); Column(_parameterGrid, "Max", "Maximum", 1);
        FrameworkElementFactory header = new(typeof(TextBlock));
        // In a group header template the data context is the group, so "Name" is the group's name,
        // not a parameter's.
        header.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        header.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        header.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 8, 8, 4));
        header.SetResourceReference(TextBlock.ForegroundProperty, "Studio.SectionHeading");
        _parameterGrid.GroupStyle.Add(new GroupStyle { HeaderTemplate = new() { VisualTree = header } });
        // WPF turns off item virtualization when grouping is active unless this is set, which
        // would create every row of a long grouped schema.
        VirtualizingPanel.SetIsVirtualizingWhenGrouping(_parameterGrid, true);
        _parameterGrid.ToolTip = "Parameter captions are display labels. Key is the stable name used by strategy code and saved requests.";
    }

    /// <summary>
    /// A null schema resets the headers and clears the grid. Captions count as named when any
    /// DisplayName differs from its Name (for example "Fast period" against "FastPeriod"); the Key
    /// column is then shown so the stable name stays visible.
    /// </summary>
    private void SetDeclaredParameterSchema(StrategyParameter[]? schema)
    {
        bool named = schema is not null && schema.Any(parameter => ParameterCaption(parameter) != parameter.Name);
        _parameterGrid.Columns[0].Header = named ? "Parameter" : "Name";
        _parameterGrid.Columns[1].Visibility = named ? Visibility.Visible : Visibility.Collapsed;
        if (schema is null) { _parameterGrid.ItemsSource = null; return; }
        ListCollectionView view = new(schema);
        // Grouping is added only when at least one parameter declares a group, so an ungrouped
        // schema gets no lone "Other parameters" header.
        if (schema.Any(parameter => ParameterGroup(parameter).Length > 0))
            view.GroupDescriptions.Add(new PropertyGroupDescription("Group", new ParameterGroupConverter()));
        _parameterGrid.ItemsSource = view;
    }

    /// <summary>
    /// Indexes by operation, so it throws KeyNotFoundException for an operation whose
    /// dataset-defaults controls have not been built.
    /// </summary>
    public string DatasetDefaultsNote(WorkflowOperation operation) => _datasetDefaultNotes[operation].Text;

    private FrameworkElement BuildDatasetDefaultsControls(WorkflowOperation operation)
    {
        StackPanel stack = new();
        Button apply = Button("Use dataset values", operation + "UseDatasetValues",
            () => RunUi(() => ApplyDatasetParameterDefaults(operation, true)), false);
        apply.HorizontalAlignment = HorizontalAlignment.Left;
        apply.ToolTip = "Fill recognized instrument parameters from the selected instrument and its explicit run conventions. Replaces their manual values only when you click this button.";
        stack.Children.Add(apply);
        TextBlock note = Label("Choose one instrument to fill Symbol / SymbolName and known price and quantity increments. Manual edits are preserved. Symbols loaded with Load Opt. param follow your next single-instrument data selection.", 11, null, Muted);
        note.Margin = new Thickness(0, 0, 0, 10); _datasetDefaultNotes.Add(operation, note); stack.Children.Add(note);
        return stack;
    }

    /// <summary>
    /// Does nothing unless exactly one instrument is chosen and a schema is loaded. A loaded symbol
    /// value is released only when all hold: it came from the dataset, its text box exists, the
    /// retained edit has the same kind and still equals the box text (so it was not edited since),
    /// and the new instrument supplies a value.
    /// </summary>
    private void ReleaseLoadedSymbolsForDatasetChoice(WorkflowOperation operation, InstrumentConfig[] instruments)
    {
        if (instruments.Length != 1 || _workflowSchema is null) return;
        WorkflowEdits edits = WorkflowEditsFor(operation);
        // Edits owned by a different strategy type describe other parameters, so they are left
        // untouched.
        if (edits.ParameterOwner != _session.StrategyType) return;
        WorkflowFormControls state = _workflowForms[operation];
        foreach (StrategyParameter parameter in _workflowSchema.Where(WorkflowParameterSuggestions.IsSymbolParameter))
        {
            if (edits.LoadedDatasetSymbols.Contains(parameter.Name) &&
                state.Parameters.TryGetValue(parameter.Name, out TextBox? control) &&
                edits.Parameters.TryGetValue(parameter.Name, out var retained) &&
                retained.Kind == parameter.Kind && retained.Value == control.Text &&
                WorkflowParameterSuggestions.DatasetValue(parameter, instruments[0]) is not null)
            {
                // This value was never typed by the user, so the new single-symbol
                // selection supersedes it.
                edits.Parameters.Remove(parameter.Name);
                edits.LoadedDatasetSymbols.Remove(parameter.Name);
            }
        }
    }
    private InstrumentConfig? SuggestionInstrument(WorkflowOperation operation)
    {
        InstrumentConfig[] instruments = WorkflowDatasetSelection.ResolveInstruments(
            ResolveFormDatasets(operation), WorkflowExecutionModes(operation));
        if (instruments.Length != 1) return null;
        InstrumentConfig instrument = instruments[0];
        // The saved run convention for this increment selection and symbol is the weakest source;
        // editor fields below override it.
        RunInstrumentConvention? savedConvention = RunConventions.Get(IncrementSelection(operation), instrument.Symbol);
        decimal? tick = savedConvention?.PriceTickSize; decimal? quantity = savedConvention?.QuantityStep;
        decimal? pip = null; string? timeZone = savedConvention?.ExchangeTimeZoneId;
        if (_incrementEditors.TryGetValue(operation, out var increments) && increments.TryGetValue(instrument.Symbol, out var fields))
        {                    // Using manual values preserves the separation between verified
            // data selection and strategy convention; suggestions follow the same rule.
            tick = WorkflowForms.ParseInstrumentIncrement(fields.Price.Text, "Price tick size");
            quantity = WorkflowForms.ParseInstrumentIncrement(fields.Quantity.Text, "Quantity step");
        }
        if (_zoneEditors.TryGetValue(operation, out var zones) &&
            zones.TryGetValue(instrument.Symbol, out var zoneBox)) timeZone = WorkflowForms.ParseExchangeTimeZone(zoneBox.Text);
        if (_pipEditors.TryGetValue(operation, out var pips) &&
            pips.TryGetValue(instrument.Symbol, out var pipBox)) pip = WorkflowForms.ParsePipSize(pipBox.Text);
        // The record copy prefers the instrument's own values, then the editors, then the saved
        // convention. Example: instrument tick null, saved 0.25, editor "0.5" gives 0.5; the pip
        // size comes only from the editor.
        return instrument with
        { PriceTickSize = instrument.PriceTickSize ?? tick, QuantityStep = instrument.QuantityStep ?? quantity,
            PipSize = instrument.PipSize ?? pip, ExchangeTimeZoneId = instrument.ExchangeTimeZoneId ?? timeZone };
    }

    /// <summary>
    /// Refused while a run is busy. Pip forms refresh first so SuggestionInstrument reads current
    /// editors, and only checked rows get new ranges; SuggestionInstrument returns null unless
    /// exactly one instrument resolves.
    /// </summary>
    public void SuggestOptimizationRanges(WorkflowOperation operation) => RunUi(() =>
    {
        if (_session.IsBusy) throw new InvalidOperationException("Wait for the active run before changing search ranges.");
        RefreshWorkflowInstrumentPipForms();
        RefreshSuggestedRanges(operation, selectedOnly: true, SuggestionInstrument(operation));
        RememberOptimizationDrafts(); RefreshOptimizationSelection(operation); RefreshWorkflowPresentation();
    });

    /// <summary>
    /// UpdatingRows stays true while rows are created and restored, so their change events do not
    /// each resynchronize and refresh; the finally resets it even on failure, and the summary is
    /// computed once at the end.
    /// </summary>
    private void BuildOptimizationParameters(WorkflowOperation operation, WorkflowFormControls state,
        StrategyParameter[] schema)
    {
        var form = CompactParameters(operation);
        form.RowsOwner = _session.StrategyType;
        // Any stored suggestion signature for this operation is dropped because its rows are being
        // rebuilt.
        _suggestionSignatures.Remove(operation);
        form.UpdatingRows = true;
        try
        {
            state.OptimizationRows.Clear();
            bool grouped = schema.Any(parameter => ParameterGroup(parameter).Length > 0);
            int groupHeadings = 0;
            // GroupBy keeps groups in order of first appearance and parameters in schema order;
            // for groups "", "Risk" the headings are "Other parameters" (index 0) and "Risk"
            // (index 1).
            foreach (IGrouping<string, StrategyParameter> group in schema.GroupBy(ParameterGroup, StringComparer.Ordinal))
            {
                if (grouped) state.ParameterPanel.Children.Add(ParameterGroupHeading(operation, group.Key, groupHeadings++));
                foreach (StrategyParameter definition in group)
                {
                string name = definition.Name;
                var value = Entry(operation + "Parameter_" + name, WorkflowParameterInitial(operation, definition));
                // Free-text parameters get a wrapping multi-line box that scrolls beyond 100
                // pixels.
                if (definition.Kind == ParameterKind.Text)
                {
                    value.AcceptsReturn = true; value.TextWrapping = TextWrapping.Wrap;
                    value.MaxHeight = 100; value.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }
                state.Parameters.Add(name, value);
                TrackWorkflowParameter(operation, definition, value);
                AutomationProperties.SetName(value, ParameterCaption(definition) + " fixed value");
                value.ToolTip = ParameterCaption(definition) + " · " + definition.Kind + " · Fixed value when unchecked";
                var candidates = Entry(operation + "Candidates_" + name,
                    WorkflowCandidatesInitial(operation, name));
                state.Candidates.Add(name, candidates);
                var row = new OptimizationParameterRow(definition, value, operation.ToString());
                state.OptimizationRows.Add(name, row);
                // Restore order: a draft saved for this strategy type with an identical
                // definition, then structured candidate values, then the plain candidate text. The
                // definition check keeps a draft from landing on a parameter whose type or bounds
                // changed.
                if (form.DraftOwner == _session.StrategyType && form.Drafts.TryGetValue(name, out var draft) && draft.Parameter.HasSameDefinition(definition))
                {
                    row.Restore(draft.Draft);
                }
                else if (state.StructuredCandidates.TryGetValue(name, out string[]? structured))
                {
                    row.SetCandidateValues(structured);
                }
                else row.SetCompatibilityText(candidates.Text);
                row.Changed += () => OptimizationRowChanged(operation, state, row);
                row.EditValuesRequested += () => RunUi(() =>
                {
                    // A bounded choice set gets the choice editor; any other parameter
                    // gets the free-form candidate values editor.
                    IReadOnlyList<string>? choices = definition.Choices ??
                        (definition.Kind == ParameterKind.Boolean ? ["false", "true"] : null);
                    if (choices is not null)
                    {
                        ParameterChoicesWindow chooser = new(ParameterCaption(definition), choices,
                            row.ValuesForEditing(), CurrentTheme) { Owner = this };
                        // Only an accepted dialog with a result replaces the values; cancelling
                        // leaves the row as it was.
                        if (chooser.ShowDialog() == true && chooser.Result is not null)
                            row.SetCandidateValues(chooser.Result);
                        return;
                    }
                    CandidateValuesWindow editor = new(ParameterCaption(definition),
                        row.ValuesForEditing(), CurrentTheme) { Owner = this };
                    if (editor.ShowDialog() == true && editor.Result is not null)
                        row.SetCandidateValues(editor.Result);
                });
                // WritingCandidates ignores text written by WriteCandidateFields itself. Typing
                // makes the text the source, so structured values are dropped and the text is
                // recorded as an edit unless the change is automatic.
                candidates.TextChanged += (_, _) =>
                {
                    if (state.WritingCandidates) return;
                    state.StructuredCandidates.Remove(name);
                    if (!_automaticWorkflowChange)
                        WorkflowEditsFor(operation).Candidates[name] = candidates.Text;
                    row.SetCompatibilityText(candidates.Text);
                };
                state.ParameterPanel.Children.Add(row);
            }
            }
            // An empty schema still gets the footer, so the selection summary reads "All
            // parameters fixed · 1 combination".
            if (schema.Length == 0)
                state.ParameterPanel.Children.Add(Label("This strategy declares no parameters.", 13, null, Muted));
            DockPanel footer = new() { Margin = new Thickness(0, 8, 0, 0), LastChildFill = true };
            StackPanel tools = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button suggest = Button("Suggest ranges", operation + "SuggestRanges", () => SuggestOptimizationRanges(operation), false);
            suggest.ToolTip = "Replace ranges of checked numeric parameters with context-aware starting ranges. Fixed values and unchecked ranges are kept. Individual Suggest buttons explain each range.";
            tools.Children.Add(suggest);
            tools.Children.Add(Label("Select", 11, null, Muted));
            form.SelectAll = Button("All", operation + "SelectAll", () => SelectOptimizationRows(operation, true), false);
            form.SelectNone = Button("None", operation + "SelectNone", () => SelectOptimizationRows(operation, false), false);
            form.SelectAll.Margin = new Thickness(8, 0, 6, 0); form.SelectNone.Margin = new Thickness(0);
            tools.Children.Add(form.SelectAll); tools.Children.Add(form.SelectNone);
            DockPanel.SetDock(tools, Dock.Right); footer.Children.Add(tools);
            form.Selection = Label("", 11, null, Muted);
            form.Selection.Margin = new Thickness(0, 5, 8, 0); AutomationProperties.SetAutomationId(form.Selection, operation + "SelectionSummary");
            footer.Children.Add(form.Selection);
            state.ParameterPanel.Children.Add(footer);
            // Writes every row's candidates into its text field once, while UpdatingRows still
            // holds back OptimizationRowChanged.
            foreach (OptimizationParameterRow row in state.OptimizationRows.Values)
                SynchronizeOptimizationCandidates(operation, state, row);
        }
        finally { form.UpdatingRows = false; }
        RefreshOptimizationSelection(operation);
    }

    /// <summary>
    /// Returns during bulk updates and while candidate fields are being written, which stops a
    /// field write from re-entering row handling.
    /// </summary>
    private void OptimizationRowChanged(WorkflowOperation operation, WorkflowFormControls state, OptimizationParameterRow row)
    {
        if (CompactParameters(operation).UpdatingRows || state.WritingCandidates) return;
        SynchronizeOptimizationCandidates(operation, state, row);
        RememberOptimizationDrafts();
        RefreshOptimizationSelection(operation);
        RefreshWorkflowPresentation();
    }

    /// <summary>
    /// Copies the row's candidate values into its text field and, unless the change is automatic,
    /// into the saved edits. Argument, format and overflow errors leave the field and edits as they
    /// were; any other exception propagates.
    /// </summary>
    private void SynchronizeOptimizationCandidates(WorkflowOperation operation, WorkflowFormControls state, OptimizationParameterRow row)
    {
        try
        {
            WriteCandidateFields(state, row.Definition.Name, row.CandidateValues());
            if (!_automaticWorkflowChange)
                WorkflowEditsFor(operation).Candidates[row.Definition.Name] = state.Candidates[row.Definition.Name].Text;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
        {
            // Keep the raw text visible for correction; launch validation remains authoritative.
        }
    }

    /// <summary>
    /// Checks or unchecks every row with per-row handling held back, then synchronizes all rows in
    /// one pass and refreshes once.
    /// </summary>
    private void SelectOptimizationRows(WorkflowOperation operation, bool selected)
    {
        WorkflowFormControls state = _workflowForms[operation];
        CompactParameterForm form = CompactParameters(operation);
        form.UpdatingRows = true;
        try
        {
            // A header/bulk choice must not first synchronize and reveal ranges for a
            // parameter the user is hiding anyway. Synchronize afterwards in one pass.
            foreach (OptimizationParameterRow row in state.OptimizationRows.Values) row.OptimizeChoice.IsChecked = selected;
        }
        finally { form.UpdatingRows = false; }
        foreach (OptimizationParameterRow row in state.OptimizationRows.Values)
            SynchronizeOptimizationCandidates(operation, state, row);
        RememberOptimizationDrafts();
        RefreshOptimizationSelection(operation);
        RefreshWorkflowPresentation();
    }

    /// <summary>
    /// Returns when the operation has no form. More than 128 checked rows raises an
    /// ArgumentException that the filter below catches, so the summary shows the message instead of
    /// a count.
    /// </summary>
    private void RefreshOptimizationSelection(WorkflowOperation operation)
    {
        if (!_workflowForms.TryGetValue(operation, out WorkflowFormControls? state)) return;
        CompactParameterForm form = CompactParameters(operation);
        int selected = state.OptimizationRows.Values.Count(row => row.OptimizeChoice.IsChecked == true);
        try
        {
            if (selected > 128)
                throw new ArgumentException("Select at most 128 parameters for one search.");
            // BigInteger keeps the product from overflowing; for example, 30 checked rows of 1,000
            // values each give 10^90, far beyond a long.
            BigInteger combinations = 1;
            // Only checked rows contribute: an unchecked row is held at its fixed value and
            // CandidateValues returns none for it. For example, three checked rows with 5, 4 and
            // 10 candidates give 200. A row with zero candidate values is skipped and leaves the
            // product unchanged.
            foreach (OptimizationParameterRow row in state.OptimizationRows.Values)
            {
                string[] values = row.CandidateValues();
                if (values.Length > 0) combinations *= values.Length;
            }
            form.Selection.Text = selected == 0
                ? "All parameters fixed · 1 combination"
                : selected + " selected · " + combinations.ToString("N0", CultureInfo.InvariantCulture) + " possible combinations";
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
        { form.Selection.Text = selected + " selected · " + ex.Message; }
        // Appended after either branch, including an error message, whenever Genetic is the
        // selected search method.
        if (_searchMethods.TryGetValue(operation, out ComboBox? methodBox) &&
            methodBox.SelectedItem is SearchMethod.Genetic)
            form.Selection.Text += " · Genetic samples a subset (see Search limits)";
        // The tooltip repeats the final summary text, including any Genetic note or error.
        form.Selection.ToolTip = "Combinations are the complete candidate product. The evaluation budget and search method are reviewed separately.\n" + form.Selection.Text;
    }
}
