/*
 * Lets the user choose datasets for a workflow operation and writes that choice into either the
 * typed form or the Advanced JSON request. It also tracks which form values the user edited by
 * hand. ShowWorkflowDatasetChooser opens a modal chooser and checks that the mode and JSON text
 * did not change while it was open. It then hands the result to ApplyWorkflowDatasetChoice, which
 * resolves instruments, rewrites the JSON or updates typed-mode state, records the IDs and
 * refreshes the presentation. The event handlers share per-operation WorkflowEdits records,
 * created lazily, and _automaticWorkflowChange separates programmatic updates from user edits.
 */
namespace WelviTor.Desktop;

using System.IO;
using System.Text.Json;

using WelviTor.Activation;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Distribution;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Strategies;
using WelviTor.Studio;
using WelviTor.Workspace;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Parses the editor text and rejects it unless every collection and required string is
    /// present, so callers can dereference Configuration, Instruments, DatasetIds, Parameters,
    /// Domains, Options and Folds without further checks. The editor text itself is never modified
    /// here.
    /// </summary>
    private StudioRunRequest ReadDataChoiceJson(WorkflowOperation operation)
    {
        StudioRunRequest request;
        try
        {
            request = JsonSerializer.Deserialize<StudioRunRequest>(RequestEditor(operation).Text, Json)
                ?? throw new InvalidDataException("The JSON request is empty.");
            // The null checks must come first because the next condition dereferences each
            // instrument, domain and fold.
            if (request.Configuration is null || request.Configuration.Instruments is null
                || request.Configuration.Instruments.Any(item => item is null)
                || request.DatasetIds is null || request.Parameters is null || request.Domains is null
                || request.Options is null || request.Folds is null)
                throw new InvalidDataException("The JSON request has a null required field.");
            if (string.IsNullOrWhiteSpace(request.Configuration.Currency)
                || request.Configuration.Instruments.Any(item => string.IsNullOrWhiteSpace(item.Symbol) || string.IsNullOrWhiteSpace(item.Currency))
                || request.DatasetIds.Any(string.IsNullOrWhiteSpace)
                || request.Parameters.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || pair.Value is null)
                || request.Domains.Any(domain => domain is null || string.IsNullOrWhiteSpace(domain.Name) || domain.Values is null || domain.Values.Any(value => value is null))
                || request.Folds.Any(fold => fold is null || string.IsNullOrWhiteSpace(fold.Id) || fold.Train is null || fold.Validation is null || fold.OutOfSample is null))
                throw new InvalidDataException("The JSON request has an invalid required string, domain, instrument, or fold. Supply complete values; optional Window may be null.");
            TimeWindow? window = request.Window;
            // Both ends must carry a zero offset, so a timestamp at +02:00 is rejected even if it
            // names a valid instant. Equal start and end are rejected too, because the end is
            // exclusive and the range would be empty.
            if (window is not null && (window.Start.Offset != TimeSpan.Zero || window.End.Offset != TimeSpan.Zero || window.Start >= window.End))
                throw new InvalidDataException("Window must have a start before its exclusive end, with both timestamps in UTC (Z or +00:00).");
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            // Only JSON and validation failures are rewrapped, with the inner message appended;
            // any other exception propagates unchanged.
            throw new InvalidDataException("Advanced JSON cannot be changed until it is valid. Its text was preserved. " + ex.Message, ex);
        }
        return request;
    }
    private void ShowWorkflowDatasetChooser(WorkflowOperation operation)
    {
        if (_session.IsBusy)
            throw new InvalidOperationException("Wait for the active operation before choosing data.");
        // Only one chooser exists at a time, so a repeated request brings the open one to the
        // front.
        var active = DatasetChooserWindow;
        if (active is not null)
        {
            active.Activate();
            return;
        }
        SetWorkflowMode(operation, true);
        var inputMode = WorkflowMode(operation);
        var requestText = RequestEditor(operation).Text;
        var chooser = new WorkflowDatasetChooserWindow(
            _datasets, FormDatasetIds(operation), operation.ToString(), CurrentTheme, false,
            FormExecutionModes(operation), Preferences.DisplayTimeZoneId, _catalogIndex,
            CurrentEditorArtifact() is { } choiceArtifact ? WorkflowDataRequirement(choiceArtifact) : null) { Owner = this };
        DatasetChooserWindow = chooser;
        try
        {
            // Cancelling returns with nothing changed, and the finally block still clears the
            // chooser reference.
            if (chooser.ShowDialog() != true)
                return;
            // Applying the choice now would overwrite edits the user made in the meantime, so the
            // choice is discarded and the user must choose again.
            if (WorkflowMode(operation) != inputMode || RequestEditor(operation).Text != requestText)
                throw new InvalidOperationException("Workflow settings changed while the chooser was open. They were preserved; choose data again.");
            ApplyWorkflowDatasetChoice(operation, chooser.SelectedExecutionModes, chooser.SelectedDatasetIds);
        }
        finally
        {
            DatasetChooserWindow = null;
        }
    }
    /// <summary>Applies a non-empty chooser result to the selected native workflow's typed or JSON input.</summary>
    public void ApplyWorkflowDatasetChoice(WorkflowOperation operation, params string[] datasetIds)
    {
        // Validation runs here only to derive default modes; the overload below validates the same
        // IDs again.
        var selected = ValidateDataChoice(datasetIds);
        var executionModes = WorkflowExecutionModes(operation);
        // A modeless caller remains association-safe; the user-facing chooser returns explicit modes.
        ApplyWorkflowDatasetChoice(operation, WorkflowDatasetSelection.AutomaticExecutionModes(selected, executionModes), datasetIds);
    }
    /// <summary>Applies a non-empty chooser result with an explicit feed mode for each selected ID.</summary>
    public void ApplyWorkflowDatasetChoice(
        WorkflowOperation operation, IReadOnlyDictionary<string, ExecutionFeedMode> executionModes, params string[] datasetIds)
    {
        if (_session.IsBusy)
            throw new InvalidOperationException("Wait for the active operation before choosing data.");
        var selected = ValidateDataChoice(datasetIds);
        // Ordinal sorting makes the stored choice independent of selection order. For example, "b"
        // and "A" become "A", "b", because uppercase letters sort before lowercase ones.
        var instruments = WorkflowDatasetSelection.ResolveInstruments(selected, executionModes);
        var ids = selected.Select(item => item.DatasetId).Order(StringComparer.Ordinal).ToArray();
        if (WorkflowMode(operation) == WorkflowInputMode.AdvancedJson)
        {
            var request = ReadDataChoiceJson(operation);
            // Keeps the old non-null pip sizes, but only for symbols that are still present in the
            // new instrument list.
            var existingPipSizes = request.Configuration.Instruments
                .Where(instrument => instrument.PipSize is not null)
                .ToDictionary(instrument => instrument.Symbol, instrument => instrument.PipSize, StringComparer.Ordinal)
                .Where(pair => instruments.Any(item => item.Symbol == pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            var configuration = WorkflowForms.ApplyPipSizes(request.Configuration with { Instruments = instruments }, existingPipSizes);
            // Exchange time zones are carried over for retained symbols even when the old value is
            // null.
            var existingExchangeTimeZones = request.Configuration.Instruments
                .Where(instrument => instruments.Any(item => item.Symbol == instrument.Symbol))
                .ToDictionary(instrument => instrument.Symbol, instrument => instrument.ExchangeTimeZoneId, StringComparer.Ordinal);
            configuration = WorkflowForms.ApplyExchangeTimeZones(configuration, existingExchangeTimeZones);
            // This looks up the old instruments from before the new list replaced them. The
            // market-order quote age is restored only for quote datasets, and only when the old
            // entry had a value.
            var previousMixed = request.Configuration.Instruments
                .ToDictionary(instrument => instrument.Symbol, instrument => instrument.MarketOrderQuoteMaximumAgeTicks, StringComparer.Ordinal);
            // Symbols of selected quote datasets decide which instruments may regain their old
            // quote-age limit.
            var selectedQuoteSymbols = selected.Where(dataset => dataset.Metadata.Kind == DataKind.Quote)
                .Select(dataset => dataset.Metadata.Instrument.Symbol).ToHashSet(StringComparer.Ordinal);
            configuration = configuration with { Instruments = configuration.Instruments.Select(instrument =>
                selectedQuoteSymbols.Contains(instrument.Symbol)
                && previousMixed.TryGetValue(instrument.Symbol, out var existing) && existing is not null
                    ? instrument with { MarketOrderQuoteMaximumAgeTicks = existing.Value }
                    : instrument).ToArray() };
            // Only DatasetIds and Configuration are replaced; Window, Parameters, Domains, Options
            // and Folds keep their JSON values.
            request = request with { DatasetIds = ids, Configuration = configuration };
            RememberWorkflowPipSizes(operation, configuration.Instruments, ids);
            WriteWorkflowJson(operation, request);
        }
        // In typed mode, conventions for newly added inputs are retained before the choice is
        // stored.
        if (WorkflowMode(operation) == WorkflowInputMode.Typed)
            RetainAddedInputConventions(operation, selected);
        // Clearing AutomaticData marks this as an explicit choice, so
        // OnWorkflowCatalogSelectionChanged will not drop it when the catalog selection changes.
        _workflowDatasetChoices[operation] = ids;
        WorkflowEditsFor(operation).AutomaticData = false;
        WorkflowEditsFor(operation).DataCleared = false;
        RememberWorkflowExecutionModes(operation, instruments);
        if (WorkflowMode(operation) == WorkflowInputMode.Typed)
            ReleaseLoadedSymbolsForDatasetChoice(operation, instruments);
        AutoAdjustDataCurrency(operation, selected);
        RefreshWorkflowPresentation();
        _status.Text = WorkflowMode(operation) == WorkflowInputMode.AdvancedJson
            ? $"{operation}: chosen dataset IDs and instrument definitions applied to JSON. Other JSON settings and strategy parameters were preserved. Review, then run."
            : $"{operation}: {ids.Length} dataset(s) chosen. Account currency follows the selected data. Cash amounts and manual parameters are preserved; automatic and preset Symbol values follow the chosen instrument. Review, then run.";
    }
    /// <summary>
    /// The requirement is cached by assembly hash and strategy type and recomputed only when either
    /// one differs from the cached pair.
    /// </summary>
    private StrategyDataRequirement WorkflowDataRequirement(CompiledStrategy artifact)
    {
        if (_workflowDataRequirement is not { } cached
            || cached.AssemblySha256 != artifact.AssemblySha256
            || cached.StrategyType != _session.StrategyType)
            _workflowDataRequirement = (artifact.AssemblySha256, _session.StrategyType, StrategyInputRequirements.ReadData(artifact, _session.StrategyType));
        return _workflowDataRequirement.Value.Requirement;
    }
    private WorkflowEdits WorkflowEditsFor(WorkflowOperation operation)
    {
        // Creates an empty record on first use, so callers never see a missing entry.
        if (!_workflowEdits.TryGetValue(operation, out var edits)) _workflowEdits.Add(operation, edits = new());
        return edits;
    }
    /// <summary>Returns automatic form-preparation notes that must be persisted with the selected record.</summary>
    public string WorkflowPreparationNote(WorkflowOperation operation) => WorkflowEditsFor(operation).Note;
    private void AttachWorkflowPlanningEvents(WorkflowOperation operation)
    {
        // Creates the edits record before any handler below can fire.
        _ = WorkflowEditsFor(operation);
        // Handlers for the shared controls are attached once for all operations, guarded by this
        // flag.
        if (!_workflowSharedEventsAttached)
        {
            _workflowSharedEventsAttached = true;
            _currency.TextChanged += (_, _) => RefreshWorkflowPresentation();
            _initialCash.TextChanged += (_, _) => RefreshWorkflowPresentation();
            _commission.TextChanged += (_, _) => RefreshWorkflowPresentation();
            _liquidity.SelectionChanged += (_, _) => RefreshWorkflowPresentation();
            DisplayPreferencesChanged += _ => RefreshWorkflowPresentation();
        }
        foreach (var (name, field) in _workflowForms[operation].Fields)
            field.TextChanged += (_, _) =>
            {
                // Only user typing is recorded in Fields; changes made while
                // _automaticWorkflowChange is set still refresh the view but are not counted as
                // edits.
                if (!_automaticWorkflowChange) WorkflowEditsFor(operation).Fields.Add(name);
                RefreshWorkflowPresentation();
            };
        _equityCaptureChoices[operation].Checked += (_, _) => RefreshWorkflowPresentation();
        _equityCaptureChoices[operation].Unchecked += (_, _) => RefreshWorkflowPresentation();
        if (_searchMethods.TryGetValue(operation, out var method))
            method.SelectionChanged += (_, _) => { RefreshOptimizationSelection(operation); RefreshWorkflowPresentation(); };
        _marketRulesEditors[operation].TextChanged += (_, _) => RefreshWorkflowPresentation();
        _marketMarginSelectors[operation].SelectionChanged += (_, _) => RefreshWorkflowPresentation();
    }
    private string WorkflowParameterInitial(WorkflowOperation operation, StrategyParameter parameter)
    {
        var edits = WorkflowEditsFor(operation);
        // A saved value is used only when it belongs to the current strategy type and has the same
        // parameter Kind. For example, if a value was saved under one Kind and the parameter now
        // has another, the default is returned.
        return edits.ParameterOwner == _session.StrategyType && edits.Parameters.TryGetValue(parameter.Name, out var saved) && saved.Kind == parameter.Kind
            ? saved.Value : parameter.DefaultValue;
    }
    private string WorkflowCandidatesInitial(WorkflowOperation operation, string name)
    {
        var edits = WorkflowEditsFor(operation);
        // Candidates saved under another strategy type are ignored, and an empty string is
        // returned instead.
        return edits.ParameterOwner == _session.StrategyType ? edits.Candidates.GetValueOrDefault(name, "") : "";
    }
    private void TrackWorkflowParameter(WorkflowOperation operation, StrategyParameter parameter, TextBox value, TextBox? candidates = null)
    {
        var edits = WorkflowEditsFor(operation);
        // A strategy change discards saved parameters, candidates and loaded symbols so that
        // values from the previous strategy cannot carry over.
        if (edits.ParameterOwner != _session.StrategyType)
        {
            edits.ParameterOwner = _session.StrategyType;
            edits.Parameters.Clear();
            edits.Candidates.Clear();
            edits.LoadedDatasetSymbols.Clear();
        }
        value.TextChanged += (_, _) =>
        {
            if (!_automaticWorkflowChange)
            {
                edits.Parameters[parameter.Name] = (parameter.Kind, value.Text);
                // A hand edit stores the text with its Kind and stops treating that parameter as a
                // symbol loaded from the dataset choice.
                edits.LoadedDatasetSymbols.Remove(parameter.Name);
            }
            RefreshWorkflowPresentation();
        };
        if (candidates is not null) candidates.TextChanged += (_, _) =>
        {
            if (!_automaticWorkflowChange) edits.Candidates[parameter.Name] = candidates.Text;
            RefreshWorkflowPresentation();
        };
    }
    private void OnWorkflowCatalogSelectionChanged()
    {
        // Changes raised while _updating is set are ignored.
        if (_updating) return;
        // Automatic choices are dropped so that they follow the new catalog selection; explicit
        // choices are kept.
        foreach (var (operation, edits) in _workflowEdits) if (edits.AutomaticData)
        {
            _workflowDatasetChoices.Remove(operation);
            edits.AutomaticData = false;
        }
        // On the Data page the update is deferred by marking the catalog dirty, and the refresh
        // below is skipped.
        if (CurrentPage == StudioPage.Data)
        {
            _workflowCatalogueDirty = true;
            return;
        }
        _workflowCatalogueDirty = false;
        // Keep the direct-backtest form live even after the user opened
        // another workflow, so it cannot keep yesterday's currency while
        // "use selected data" supplies a current run.
        if (_workflowForms.ContainsKey(WorkflowOperation.Backtest))
        {
            var selected = FormDatasetIds(WorkflowOperation.Backtest);
            var manifests = CatalogSelection(selected);
            // Currency is adjusted only when every selected ID resolves to a manifest; a partial
            // match leaves the currency unchanged.
            if (manifests.Length == selected.Length)
                AutoAdjustDataCurrency(WorkflowOperation.Backtest, manifests);
        }
        RefreshWorkflowPresentation();
    }
}
