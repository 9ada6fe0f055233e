/*
 * Builds and reads the per-operation forms for exchange time zones, JPX tick references and the
 * optional calendar, funding and margin policy, then folds their values into replay configurations
 * before a run. Each form keeps its controls in dictionaries keyed by WorkflowOperation, and the
 * Build methods must run first because later code indexes those dictionaries directly. The
 * time-zone panels are rebuilt from the currently resolved instruments whenever a refresh finds a
 * changed selection or changed metadata. The policy form, its JSON editor and the margin selector
 * are kept in step, with _writingMarketPolicy suppressing the editor's own change handling. A
 * per-operation compatibility error blocks run requests until a valid policy is loaded or edited.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using CoreBrushes = System.Windows.Media.Brushes;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed partial class MainWindow
{
    void SaveRunInstrumentConventions(StudioRunRequest request)
    {
        // Each symbol maps to two flags, one for each of its two increment editors, that are true
        // when that editor's Tag marks it as an observed estimate; indexing throws if no editors
        // were registered for the operation.
        var margins = _incrementEditors[request.Operation].ToDictionary(
            item => item.Key,
            item => (Equals(item.Value.Item1.Tag, "observed-estimate"),
                Equals(item.Value.Item2.Tag, "observed-estimate")),
            StringComparer.Ordinal);
        RunConventions.Save(request.DatasetIds, request.Configuration.Instruments, margins);
    }

    /// <summary>
    /// Refreshes first so the returned box matches the current data selection; the lookup throws
    /// when the symbol has no editor, for example after instrument resolution failed and cleared
    /// the editors.
    /// </summary>
    public ComboBox WorkflowExchangeTimeZoneEditor(WorkflowOperation operation, string symbol)
    {
        RefreshWorkflowTimeZoneForms();
        return _zoneEditors[operation][symbol];
    }

    /// <summary>
    /// Registers the panel and both empty lookups for the operation; Add throws if the form is
    /// built twice for the same operation, and the placeholder label stays until a refresh replaces
    /// it.
    /// </summary>
    FrameworkElement BuildInstrumentTimeZoneForm(WorkflowOperation operation)
    {
        var panel = new StackPanel();
        _zonePanels.Add(operation, panel);
        _zoneEditors.Add(operation, new(StringComparer.Ordinal));
        _zoneMetadata.Add(operation, new(StringComparer.Ordinal));
        panel.Children.Add(Label("Choose data to review exchange time zones.", 11, brush: Muted));
        return panel;
    }

    void RememberWorkflowTimeZones(WorkflowOperation operation,
        IEnumerable<InstrumentConfig> instruments, IEnumerable<string> datasetIds)
    {
        // ToDictionary throws on duplicate symbols; a null zone is stored as a value, not skipped.
        var remembered = instruments.ToDictionary(item => item.Symbol,
            item => item.ExchangeTimeZoneId, StringComparer.Ordinal);
        _savedExchangeZones[operation] = remembered;
        // The saved zones are reused by RefreshWorkflowTimeZoneForms only while the current
        // selection equals this key.
        _savedZoneSelections[operation] = RunInstrumentConventions.SelectionKey(datasetIds);
        // Existing editors are updated in place: enabled editors take the remembered zone, while
        // disabled ones keep showing the dataset's declared zone, and a missing value becomes
        // blank.
        if (_zoneEditors.TryGetValue(operation, out var editors))
            foreach (var (symbol, editor) in editors)
                editor.Text =
                    (editor.IsEnabled
                        ? remembered.GetValueOrDefault(symbol)
                        : _zoneMetadata[operation].GetValueOrDefault(symbol))
                    ?? "";
    }

    void RefreshWorkflowTimeZoneForms()
    {
        foreach (var (operation, panel) in _zonePanels)
        {
            InstrumentConfig[] instruments;
            try
            {
                // Resolution can reject incompatible datasets; the caught exception types turn
                // such a selection into a hint instead of an error.
                instruments = WorkflowDatasetSelection.ResolveInstruments(
                    ResolveFormDatasets(operation), FormExecutionModes(operation));
            }
            catch (Exception exception) when (exception is InvalidOperationException or
                ArgumentException or InvalidDataException or JsonException)
            {
                panel.Children.Clear();
                panel.Children.Add(Label(
                    "Choose compatible data to review exchange time zones.",
                    11,
                    brush: Muted));
                // Clearing both lookups forces a full rebuild on the next successful refresh,
                // because the metadata comparison below can no longer match.
                _zoneEditors[operation].Clear();
                _zoneMetadata[operation].Clear();
                continue;
            }
            var metadata = instruments.ToDictionary(item => item.Symbol,
                item => item.ExchangeTimeZoneId, StringComparer.Ordinal);
            var selection = IncrementSelection(operation);
            // Typed values are carried over only when the selection is the one the panel was last
            // built for.
            var canReuseEnteredZones = _zoneSelections.GetValueOrDefault(operation) == selection;
            var previousMetadata = _zoneMetadata[operation];
            // Example: with the same selection and metadata {A: null, B: "Asia/Tokyo"} on both
            // passes the panel is left untouched, so text the user typed survives; a different
            // zone for B, or an added symbol, forces a rebuild.
            if (canReuseEnteredZones && metadata.Count == previousMetadata.Count &&
                metadata.All(pair =>
                    previousMetadata.TryGetValue(pair.Key, out var previous) &&
                    pair.Value == previous))
                continue;
            _zoneSelections[operation] = selection;
            var previousZones = _zoneEditors[operation];
            var zones = new Dictionary<string, ComboBox>(StringComparer.Ordinal);
            panel.Children.Clear();
            foreach (var instrument in instruments)
            {
                // Only the datasets of this symbol feed detection, so each instrument gets its own
                // estimate.
                var datasets = ResolveFormDatasets(operation).Where(x =>
                    x.Metadata.Instrument.Symbol == instrument.Symbol).ToArray();
                var detectedZone = InstrumentObservationEstimates.ExchangeZone(datasets);
                // The source-timestamp estimate is computed only when no exchange zone was
                // detected, so at most one of the two is non-null.
                var inferredZone = detectedZone is null
                    ? InstrumentObservationEstimates.SourceZoneEstimate(datasets)
                    : null;
                // In-memory saved zones win when their selection matches; otherwise the stored run
                // convention for this selection and symbol is tried.
                var remembered =
                    _savedZoneSelections.GetValueOrDefault(operation) == selection
                    && _savedExchangeZones.GetValueOrDefault(operation) is { } savedZones
                        ? savedZones.GetValueOrDefault(instrument.Symbol) : null;
                remembered ??= RunConventions.Get(selection, instrument.Symbol)?.ExchangeTimeZoneId;
                // Precedence: declared metadata zone, then the previous enabled editor's text when
                // reuse is allowed, then remembered, detected, inferred, blank. Example: no
                // metadata, nothing remembered, a new selection and a detected "Asia/Tokyo" gives
                // "Asia/Tokyo"; the same selection with "Europe/London" typed keeps
                // "Europe/London".
                var value = instrument.ExchangeTimeZoneId ??
                    (canReuseEnteredZones && previousZones.TryGetValue(
                         instrument.Symbol, out var previous) && previous.IsEnabled
                        ? previous.Text
                        : remembered ?? detectedZone ?? inferredZone ?? "");
                var lockedToMetadata = instrument.ExchangeTimeZoneId != null;
                // The leading blank item lets the user select "unavailable"; text search is off so
                // typing a prefix does not jump to a listed zone.
                var zone = new ComboBox { IsEditable = true, IsTextSearchEnabled = false,
                    ItemsSource = new[] { "" }.Concat(SourceTimeZones.CommonZones).ToArray(),
                    Text = value,
                    IsEnabled = !lockedToMetadata, MinWidth = 260,
                    ToolTip = lockedToMetadata
                        ? "Declared dataset exchange zone; retained by the run."
                        : "Select or enter an exchange region, such as Asia/Tokyo or America/New_York. Blank means unavailable, not UTC. Required only when using the exchange-time API. This does not define holidays or trading sessions."
                };
                AutomationProperties.SetName(zone,
                    instrument.Symbol + " Exchange time zone, optional");
                zones.Add(instrument.Symbol, zone);
                var field = Field(
                    instrument.Symbol + " · Exchange time zone, optional", zone, 340);
                // Any prefilled, unlocked value gets a tooltip saying it came from a saved or
                // detected setting and stays editable.
                if (instrument.ExchangeTimeZoneId is null && value.Length > 0)
                    zone.ToolTip =
                        "Saved setting or detected venue time zone: " + value +
                        ". Editable. Timestamp display offsets alone do not determine the exchange.";
                field.Margin = new(0, 0, 12, 8);
                panel.Children.Add(field);
                // When the value can only have come from the timestamp estimate, the tooltip is
                // replaced and a visible hint is added under the field.
                if (instrument.ExchangeTimeZoneId is null && remembered is null &&
                    inferredZone is not null)
                {
                    zone.ToolTip =
                        "Estimated from the dataset's source timestamp region: " +
                        inferredZone +
                        ". Verify the exchange region; export time zone can differ. " +
                        "Editable; no holiday/session rules are inferred.";
                    panel.Children.Add(Label(
                        "Estimated from source timestamps · " + inferredZone +
                        " · verify the exchange region", 11, brush: Muted));
                }
            }
            // The lookups are replaced only after every instrument succeeded, so the stored
            // metadata always describes the editors shown.
            _zoneEditors[operation] = zones;
            _zoneMetadata[operation] = metadata;
        }
    }

    ReplayConfig ApplyInstrumentTimeZoneForm(WorkflowOperation operation,
        ReplayConfig configuration)
    {
        // Refreshing first ensures the editors match the current selection; disabled editors
        // holding declared zones are parsed too.
        RefreshWorkflowTimeZoneForms();
        var zones = _zoneEditors[operation].ToDictionary(
            pair => pair.Key,
            pair => WorkflowForms.ParseExchangeTimeZone(pair.Value.Text),
            StringComparer.Ordinal);
        return WorkflowForms.ApplyExchangeTimeZones(configuration, zones);
    }

    JpxTickPeriod[] JpxRules(WorkflowOperation operation, InstrumentConfig instrument)
    {
        // Null means "no JPX rules" and the caller then leaves the instrument unchanged.
        if (instrument.Currency != "JPY" || instrument.Accounting != InstrumentAccounting.CashEquity)
            return null;
        try
        {
            // The reference store is created lazily from the workspace root; import resets it to
            // null so the next call reloads the file.
            _jpxReferences ??= new(_session.Options.WorkspaceRoot);
            var key = (operation, IncrementSelection(operation), instrument.Symbol);
            // A confirmation held in memory for this operation, selection and symbol takes
            // precedence over the stored run convention; either it or the instrument's own flag
            // confirms raw prices.
            var confirmed = _jpxRawConfirmations.TryGetValue(key, out var memory) ? memory :
                RunConventions.Get(key.Item2, key.Symbol)?.JpxRawPricesConfirmed is true;
            // Tick periods loaded for the same key replace the instrument's own before resolution.
            if (_jpxLoadedRules.TryGetValue(key, out var loaded))
                instrument = instrument with { JpxTickPeriods = loaded };
            return _jpxReferences.Resolve(instrument, ResolveFormDatasets(operation),
                confirmed || instrument.JpxRawPricesConfirmed);
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or
            InvalidOperationException or KeyNotFoundException or FormatException or JsonException)
        {
            // The failure is recorded rather than thrown here; ApplyJpxTickRules turns a recorded
            // error into a run-blocking exception.
            _jpxReferenceError = "JPX reference file needs attention: " +
                exception.Message;
            return null;
        }
    }

    void ImportJpxTickReferences()
    {
        var dialog = new OpenFileDialog { Title = "Load dated JPX tick references",
            Filter = "JPX reference JSON|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            JpxInstrumentReferences.Import(dialog.FileName, _session.Options.WorkspaceRoot);
            // Dropping the cached store, the recorded error and the increment signatures makes the
            // following refreshes rebuild against the imported file.
            _jpxReferences = null;
            _jpxReferenceError = null;
            _incrementSignatures.Clear();
            RefreshWorkflowIncrementForms();
            RefreshWorkflowPresentation();
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or
            InvalidOperationException or KeyNotFoundException or FormatException or JsonException)
        {
            // Import failures are shown to the user and leave the previous state in place.
            MessageBox.Show(this, exception.Message, "JPX tick references", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    ReplayConfig ApplyJpxTickRules(WorkflowOperation operation, ReplayConfig configuration)
    {
        // Every instrument goes through JpxRules, so any failure during this pass is recorded
        // before the check below.
        var result = configuration with { Instruments = [.. configuration.Instruments.Select(instrument =>
        {
            var rules = JpxRules(operation, instrument);
            return rules is null ? instrument : instrument with { JpxTickPeriods = rules };
        })] };
        // The error blocks the run when any instrument is priced in JPY, regardless of its
        // accounting type.
        if (_jpxReferenceError != null &&
            configuration.Instruments.Any(i => i.Currency == "JPY"))
            throw new InvalidOperationException(_jpxReferenceError +
                ". Correct the reference file before running; no estimated fallback is applied.");
        return result;
    }

    /// <summary>
    /// These accessors throw when BuildMarketRulesForm has not run for the operation.
    /// </summary>
    public MarketRulesEditor WorkflowMarketRulesForm(WorkflowOperation operation) => _marketRulesForms[operation];
    public TextBox WorkflowMarketRulesEditor(WorkflowOperation operation) => _marketRulesEditors[operation];
    public ComboBox WorkflowMarginModelSelector(WorkflowOperation operation) => _marketMarginSelectors[operation];
    public Expander WorkflowMarketRulesSection(WorkflowOperation operation) => _marketRuleSections[operation];

    FrameworkElement BuildMarketRulesForm(WorkflowOperation operation)
    {
        var root = new StackPanel { Margin = new(0, 12, 0, 0) };
        root.Children.Add(Label("Optional explicit calendar and accounting policy", 15, FontWeights.SemiBold));
        root.Children.Add(Label("Keep explicit rules switched off to use the research ledger. Turn on only the calendar, funding, corporate-action and margin conventions required by your experiment.", 12, brush: Muted));
        // The selector defaults to the research ledger, so explicit gross margin applies only when
        // chosen.
        var margin = new ComboBox { ItemsSource = new object[] { MarginModel.ResearchLedger, MarginModel.ExplicitGross }, SelectedItem = MarginModel.ResearchLedger, MinWidth = 200 };
        IntegrationControls.Identify(margin, operation + "MarginModel");
        _marketMarginSelectors.Add(operation, margin);
        root.Children.Add(Field("Margin policy", margin, 280));
        var editor = CodeBox(operation + "MarketRules", true);
        _marketRulesEditors.Add(operation, editor);
        var form = new MarketRulesEditor(operation.ToString());
        _marketRulesForms.Add(operation, form);
        root.Children.Add(form);
        form.Changed += () =>
        {
            // A successful read-only API refresh can restate the saved policy before the
            // researcher acts. Only an actual edit should discard a preserved incompatibility.
            if (!_writingMarketPolicy) _marketRuleCompatibilityErrors.Remove(operation);
            RefreshWorkflowRunSummaries();
        };
        editor.TextChanged += (_, _) =>
        {
            // Do not overwrite the researcher's in-progress edit while the form is
            // deliberately resynchronising from the policy contract.
            if (_writingMarketPolicy) return;
            try
            {
                // Blank text means no explicit policy and loads null into the form; a JSON literal
                // null is rejected as empty.
                var parsed = string.IsNullOrWhiteSpace(editor.Text) ? null :
                    JsonSerializer.Deserialize<MarketRulesConfiguration>(editor.Text, Json) ??
                    throw new ArgumentException("The saved calendar and accounting settings are empty.");
                form.LoadPolicy(parsed);
                _marketRuleCompatibilityErrors.Remove(operation);
            }
            catch (Exception exception) when (exception is JsonException || exception is ArgumentException
                                               or OverflowException)
            {
                // The parse failure is kept so ApplyMarketRulesForm refuses to run with a form
                // that does not reflect the editor text.
                _marketRuleCompatibilityErrors[operation] = exception;
            }
        };
        var buttons = new WrapPanel();
        // Each button goes through RunUi, so exceptions from loading, saving or validation are
        // handled there.
        buttons.Children.Add(Button("Load policy…", operation + "LoadMarketRules", () => RunUi(() => LoadMarketRulesFile(operation)),
            false));
        buttons.Children.Add(Button("Save policy…", operation + "SaveMarketRules", () => RunUi(() => SaveMarketRulesFile(operation)),
            false));
        buttons.Children.Add(Button("Review these rules", operation + "ValidateMarketRules", () => RunUi(() => ApplyWorkflowForm(operation)),
            false));
        root.Children.Add(buttons);
        root.Children.Add(Label("Funding uses noncompounding actual/365 accrual. Explicit gross margin uses the supplied ratios: an initial limit can reject a fill; a maintenance breach restricts increases rather than inventing a liquidation. Use the switches and fields above to choose outside-session and corporate-action behaviour.", 11, brush: Muted));
        var section = new Expander { Header = "Calendar, funding and margin · optional",
            Content = root, IsExpanded = false,
            Margin = new(0, 0, 0, 12) };
        IntegrationControls.Identify(section, operation + "MarketRulesSection");
        _marketRuleSections.Add(operation, section);
        return section;
    }

    StudioRunRequest ApplyMarketRulesForm(WorkflowOperation operation, StudioRunRequest request)
    {
        // A stored parse failure is wrapped as the inner exception so the user sees both the
        // guidance and the original cause.
        if (_marketRuleCompatibilityErrors.TryGetValue(operation, out var compatibilityError))
            throw new ArgumentException("Saved calendar and accounting settings could not be loaded. Load a valid policy file or correct the fields in this form.", compatibilityError);
        var policy = _marketRulesForms[operation].ReadPolicy();
        var configuredReplay = request.Configuration with { MarginModel = (MarginModel)_marketMarginSelectors[operation].SelectedItem, MarketRules = policy };
        // A run needs a validated strategy artifact, because the snapshot below is built around
        // it.
        var artifact = _session.ValidatedArtifact ?? throw new InvalidOperationException("Validate the current strategy first.");
        // The snapshot's configuration, not the form's raw policy, is what the run uses and what
        // is written back to the editor.
        var workspaceRequest = WorkspaceProtocol.Snapshot(new(request.Operation, artifact, _session.StrategyType,
            request.Parameters, request.DatasetIds, configuredReplay, request.Domains, request.Options,
            request.Folds, request.Window, request.ValidationShortlist, request.TimeoutMilliseconds));
        // Writing the snapshotted rules back also clears any stored compatibility error for the
        // operation.
        WriteMarketRulesState(operation, workspaceRequest.Configuration.MarketRules);
        return request with { Configuration = workspaceRequest.Configuration };
    }

    void LoadMarketRulesForm(WorkflowOperation operation, ReplayConfig configuration)
    {
        // The selector is assigned the configuration's margin model, which is expected to be one
        // of the two listed items.
        _marketMarginSelectors[operation].SelectedItem = configuration.MarginModel;
        _marketRulesForms[operation].LoadPolicy(configuration.MarketRules);
        WriteMarketRulesState(operation, configuration.MarketRules);
    }

    void WriteMarketRulesState(WorkflowOperation operation, MarketRulesConfiguration policy)
    {
        // The flag makes the editor's TextChanged handler return early and stops the form's
        // Changed handler from discarding a stored error during this write.
        _writingMarketPolicy = true;
        try
        {
            _marketRulesEditors[operation].Text =
                policy is null ? "" : JsonSerializer.Serialize(policy, Json);
        }
        finally
        {
            // Resetting in finally keeps the handlers active even if serialization throws.
            _writingMarketPolicy = false;
        }
        // The written text came from a valid policy, so any earlier parse failure no longer
        // applies.
        _marketRuleCompatibilityErrors.Remove(operation);
    }

    void LoadMarketRulesFile(WorkflowOperation operation)
    {
        var dialog = new OpenFileDialog { Title = "Load calendar and accounting settings",
            Filter = "Saved policy (*.qrpolicy;*.json)|*.qrpolicy;*.json", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        var file = new FileInfo(dialog.FileName);
        // 2_097_152 bytes is 2 MiB; the size is checked before the file is read.
        if (file.Length > 2_097_152) throw new ArgumentException("The policy file must not exceed 2 MiB.");
        // A file holding only null is rejected; other parse errors propagate to RunUi.
        var policy = JsonSerializer.Deserialize<MarketRulesConfiguration>(File.ReadAllText(dialog.FileName), Json)
            ?? throw new ArgumentException("The policy file contains no settings.");
        // The form is loaded before the editor text is written, so both show the same policy.
        _marketRulesForms[operation].LoadPolicy(policy);
        WriteMarketRulesState(operation, policy);
        _status.Text = "Saved rules loaded into the form. Review them against the selected instruments and account before running.";
    }
}
