/*
 * Collects a source file and import settings, proposes values by inspecting the file in the
 * background, and then drives three steps: read columns into a verified source snapshot, preview a
 * sample of mapped events, and publish the dataset. Background inspection runs in
 * AnalyzeSourceAsync and is tracked by inferenceTask and sourceRevision, and every user operation
 * first awaits it through WaitForSuggestionsAsync. Controls the user has edited are recorded in
 * manualFields, so SetAutomatic never overwrites them with later suggestions. Each button
 * operation runs through RunOwnedOperationAsync, which owns the cancellation source and the busy
 * flag. Any edit clears the preview approval, and publishing compares the serialized request
 * against the approved one.
 */
using System.Text.Json;
using DataFormat = WelviTor.Data.DataFormat;
using System.Diagnostics.CodeAnalysis;
using WelviTor.Engine;
using WelviTor.StrategyHost;
using WelviTor.Data;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Security.Cryptography;
using System.ComponentModel;

namespace WelviTor.Desktop;

public sealed partial class ImportDataWindow : Window, IOwnedDataOperationDialog {
    /// <summary>
    /// The main window supplies the theme and theme-change events, and it backs the default import
    /// operations when none are injected.
    /// </summary>
    private readonly MainWindow owner;
    /// <summary>
    /// The source box is read-only, so the path changes only through the file picker or SetSource.
    /// The vendor box starts as "Unknown", which ResetAutomaticFields restores.
    /// </summary>
    private readonly TextBox source = new() { IsReadOnly = true }, name = new(), symbol = new(), vendor = new() { Text = "Unknown" }, currency = new();
    /// <summary>
    /// The zone box is editable with text search turned off, so a typed zone name is kept as typed
    /// rather than autocompleted to a list entry.
    /// </summary>
    private readonly ComboBox zone = new() { IsEditable = true, IsTextSearchEnabled = false, Text = "UTC", ItemsSource = SourceTimeZones.CommonZones },
        kind = new(), priceBasis = new(), timeMode = new(), barStamp = new(), accounting = new(), delimiter = new(), archive = new(), identifierColumn = new(), textFormat = new();
    private readonly TextBox offset = new() { Text = "0" }, interval = new(), tick = new(), quantity = new(), multiplier = new() { Text = "1" }, fxBase = new() { Text = "USD" }, python = new(), bridge = new(), dbnId = new();
    private readonly CheckBox dateOnly = new() { Content = "Date-only daily/weekly bars · use source-zone midnight", Margin = new Thickness(0, 6, 0, 8) };
    private readonly Expander instrumentSettings = new(), mappingSettings = new();
    private readonly TextBlock inferenceNote = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) };
    /// <summary>
    /// Maps each editor to the captioned panel built by Field, so UpdateApplicableFields can hide
    /// the caption and message together with the editor.
    /// </summary>
    private readonly Dictionary<FrameworkElement, FrameworkElement> fieldPanels = new();
    /// <summary>
    /// Column names reported by inference or by a DBN header. BuildMappings offers them as choices
    /// until a prepared snapshot supplies its own column list.
    /// </summary>
    private string[] inferredColumns = Array.Empty<string>();
    private readonly CheckBox normalize = new() { Content = "Floor sub-100ns timestamps to 100ns; retain original ns and source order", Margin = new Thickness(0, 8, 0, 8) };
    private readonly Expander binarySettings = new();
    private readonly StackPanel mappings = new(), nativeFields = new();
    /// <summary>
    /// Maps a target field name such as "price" to the combo box that selects its source column.
    /// BuildMappings recreates it whenever the data kind or bar stamp changes.
    /// </summary>
    private readonly Dictionary<string, ComboBox> map = new(StringComparer.Ordinal);
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly DataGrid sample = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 185 };
    private readonly Button inspect = new(), previewButton = new(), importButton = new();
    private readonly TextBox mappedJson = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 330, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Non-null only while an owned operation runs. RunOwnedOperationCoreAsync creates it, and the
    /// core operations read its token.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// The verified source snapshot from the last successful inspect. It is disposed whenever it is
    /// replaced, discarded or the window closes.
    /// </summary>
    private ImportSourcePreview? prepared;
    /// <summary>
    /// preparedRequest is the header-probe request that produced prepared, and preview checks it
    /// for changed extraction settings. approvedRequest is set only by a successful preview.
    /// </summary>
    private ImportRequest? preparedRequest, approvedRequest;
    /// <summary>
    /// Set when a saved import request is loaded. CreateRequest then returns it directly, and field
    /// validation and parser explanations are skipped.
    /// </summary>
    private ImportRequest? mappedRequest;
    /// <summary>
    /// Serialized form of the previewed request. Publishing compares a freshly built request
    /// against it.
    /// </summary>
    private string? approvedJson;
    /// <summary>
    /// Schema name and replay timestamp source taken from a DBN header. AnalyzeSourceAsync clears
    /// both for any other format.
    /// </summary>
    private string? dbnSchema;
    private string? dbnTimestampSource;
    private DataFormat format;
    /// <summary>
    /// While applyingSuggestions is set, programmatic changes are not recorded as manual edits.
    /// validating stops RefreshValidation re-entering itself, and configuringSource suppresses the
    /// archive handler.
    /// </summary>
    private bool busy, closed, applyingSuggestions, validating, configuringSource;
    /// <summary>
    /// Incremented whenever the source analysis restarts. Async inspections capture it and drop
    /// their results if it has moved on.
    /// </summary>
    private int sourceRevision;
    private CancellationTokenSource? inferenceCancellation;
    /// <summary>
    /// Starts completed, so waiting for suggestions returns at once when no inspection is running.
    /// </summary>
    private Task inferenceTask = Task.CompletedTask;
    /// <summary>
    /// Keyed by "ImportColumn_&lt;field&gt;" automation IDs. It holds the column the user chose,
    /// which BuildMappings restores when it recreates the combo boxes.
    /// </summary>
    private readonly Dictionary<string, string?> manualMappings = new(StringComparer.Ordinal);
    /// <summary>
    /// Automation IDs of controls the user has changed. SetAutomatic skips any control listed here.
    /// </summary>
    private readonly HashSet<string> manualFields = new(StringComparer.Ordinal);
    /// <summary>
    /// Ensures change handlers are attached only once per control, even when RegisterInput is
    /// called again to reset the automation ID.
    /// </summary>
    private readonly HashSet<Control> registeredInputs = [];
    private Button? sourceBrowse;
    private readonly IImportDialogOperations operations;
    /// <summary>
    /// Automation IDs of fields currently showing a timestamp parser diagnostic. ClearParserErrors
    /// uses it to remove those messages without touching ordinary validation errors.
    /// </summary>
    private readonly Dictionary<string, string> parserErrors = new(StringComparer.Ordinal);
    /// <summary>
    /// The current error per control. While it is non-empty, edits trigger RefreshValidation so the
    /// messages track the form.
    /// </summary>
    private readonly Dictionary<Control, string> validationMessages = new();
    private readonly Dictionary<Control, TextBlock> fieldMessages = new();
    /// <summary>
    /// A control missing from this map counts as applicable; see IsFieldApplicable.
    /// </summary>
    private readonly Dictionary<Control, bool> applicableFields = new();

    /// <summary>Automation/test hook for the timestamp interpretation control.</summary>
    public ComboBox TimestampModeSelector => timeMode;
    public ComboBox TimestampFormatSelector => textFormat;
    public ComboBox TimeZoneEditor => zone;
    public TextBox OffsetEditor => offset;
    public TextBox VendorEditor => vendor;
    public TextBox PriceTickEditor => tick;
    public TextBox QuantityStepEditor => quantity;
    public TextBox MultiplierEditor => multiplier;
    public CheckBox DateOnlySelector => dateOnly;
    public Expander AdvancedInstrumentSettings => instrumentSettings;
    public string InferenceText => inferenceNote.Text;
    /// <summary>Automation/test hook: concise field validation, plus any parser diagnostic replacing it.</summary>
    public IReadOnlyDictionary<string, string> ValidationMessages => validationMessages.ToDictionary(pair => AutomationProperties.GetAutomationId(pair.Key), pair => pair.Value, StringComparer.Ordinal);
    /// <summary>
    /// True when the form shows a loaded saved request rather than settings built from the editors.
    /// </summary>
    public bool IsMappedRequest => mappedRequest is not null;
    public TextBox SourcePathEditor => source;
    public TextBox SymbolEditor => symbol;
    public TextBox DisplayNameEditor => name;
    public ComboBox KindSelector => kind;
    public ComboBox SourceIdentifierSelector => identifierColumn;
    public Button InspectButton => inspect;
    public Button PreviewButton => previewButton;
    public Button ImportButton => importButton;
    public TextBox DbnInstrumentEditor => dbnId;
    public TextBox CurrencyEditor => currency;
    public TextBox BarIntervalEditor => interval;
    public ComboBox BarStampSelector => barStamp;
    public ComboBox PriceBasisSelector => priceBasis;
    public IReadOnlyDictionary<string, ComboBox> MappingSelectors => map;
    /// <summary>Test/support hook: point native import at the Parquet/DBN reader.</summary>
    public void SetBinaryReader(string interpreter, string script) {
        python.Text = interpreter;
        bridge.Text = script;
        InvalidateApproval();
    }
    public string StatusText => status.Text;
    /// <summary>
    /// Set only after a successful publish. From then on the import button stays disabled and a
    /// second publish throws.
    /// </summary>
    public DatasetManifest? ImportedDataset { get; private set; }

    /// <summary>
    /// Defaults are assigned before RegisterInputs attaches the change handlers, so they are not
    /// recorded as manual edits. SetSource runs last because it needs the finished form and its
    /// handlers.
    /// </summary>
    public ImportDataWindow(MainWindow owner, string? selectedPath, IImportDialogOperations? operations = null) {
        ExecutionChartRendering.Install(this);
        this.owner = owner;
        // Tests can inject operations. Otherwise the owner window performs preview, publish and
        // catalog refresh.
        this.operations = operations ?? new OwnerImportDialogOperations(owner);
        Title = "Import data — DormeLin Studio";
        // Each size is capped by the work area, so the window and its minimum size still fit small
        // screens.
        var work = SystemParameters.WorkArea;
        Width = Math.Min(1080, work.Width);
        Height = Math.Min(860, work.Height);
        MinWidth = Math.Min(800, work.Width);
        MinHeight = Math.Min(620, work.Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StudioTheme.Install(this, owner.CurrentTheme);
        AutomationProperties.SetAutomationId(this, "ImportDataWindow");
        kind.ItemsSource = new[] { DataKind.Trade, DataKind.Quote, DataKind.Bar };
        // No data kind is chosen until inference, a DBN header or the user picks one. While it
        // stays unset, BuildMappings does nothing.
        kind.SelectedIndex = -1;
        priceBasis.ItemsSource = Enum.GetValues<PriceBasis>();
        priceBasis.SelectedItem = PriceBasis.Raw;
        timeMode.ItemsSource = Enum.GetValues<TimestampMode>();
        timeMode.SelectedIndex = -1;
        barStamp.ItemsSource = Enum.GetValues<BarStamp>();
        barStamp.SelectedIndex = -1;
        textFormat.ItemsSource = Enum.GetValues<TimestampTextFormat>();
        textFormat.SelectedItem = TimestampTextFormat.Auto;
        accounting.ItemsSource = Enum.GetValues<InstrumentAccounting>();
        accounting.SelectedItem = InstrumentAccounting.CashEquity;
        delimiter.ItemsSource = new[] { "Comma", "Tab" }; delimiter.SelectedIndex = 0;
        // The interpreter comes from the bundled reader if one resolves, then from the environment
        // variable, then from a discovered local install. It is empty if none is found.
        python.Text = BundledImportReader.TryResolve(null)?.PythonPath ??
            Environment.GetEnvironmentVariable("WELVITOR_IMPORT_PYTHON") ?? DiscoverPython();
        bridge.Text = FindBridge();
        Content = Build();
        // The required mapping fields depend on the data kind and, for bars, on the stamp
        // convention. Both changes therefore rebuild the mappings, update which fields are visible
        // and clear approval.
        kind.SelectionChanged += (_, _) => { BuildMappings(); UpdateApplicableFields(); InvalidateApproval(); };
        barStamp.SelectionChanged += (_, _) => { BuildMappings(); UpdateApplicableFields(); InvalidateApproval(); };
        timeMode.SelectionChanged += (_, _) => UpdateApplicableFields();
        interval.TextChanged += (_, _) => UpdateApplicableFields();
        RegisterInputs();
        owner.ThemeChanged += ApplyTheme;
        InitializeOperationLifecycle();
        // The closed flag makes pending async work discard its results. The snapshot and any
        // operation cancellation source are released here.
        Closed += (_, _) => {
            closed = true;
            inferenceCancellation?.Cancel();
            owner.ThemeChanged -= ApplyTheme;
            prepared?.Dispose();
            cancellation?.Dispose();
        };
        SetSource(selectedPath);
    }

    /// <summary>Compose the focused, native-style dataset import form.</summary>
    private FrameworkElement Build() {
        var root = new DockPanel { Margin = new Thickness(22) };
        var actions = new StackPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        status.Margin = new Thickness(0, 10, 0, 8);
        StudioTheme.Bind(status, TextBlock.ForegroundProperty, "Studio.Muted");
        actions.Children.Add(ErrorPresentation.Wrap(status, "ImportError", null));
        var buttons = new WrapPanel();
        Configure(inspect, "Read columns", "ImportInspectSource", InspectAsync);
        Configure(previewButton, "Preview data", "ImportPreviewEvents", PreviewAsync);
        Configure(importButton, "Import data", "ImportPublish", PublishAsync);
        // Only import, cancel and close sit in the bottom bar. Read columns and Preview live
        // inside the mapping expander.
        buttons.Children.Add(importButton);
        buttons.Children.Add(CancelOperationButton);
        buttons.Children.Add(CloseButton);
        actions.Children.Add(buttons);
        root.Children.Add(actions);

        var form = new StackPanel();
        form.Children.Add(Text("Import data", 23));
        form.Children.Add(Text("Choose a file and import. Studio detects Trade, Quote or Bar data and reads every row before saving. You can edit metadata later in Data → Edit metadata.", 12));
        // This local panel shadows the source field, so this.source below refers to the path text
        // box.
        var source = new DockPanel { Margin = new Thickness(0, 12, 0, 8) };
        var browse = new Button { Content = "Choose file", Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(browse, Dock.Right);
        // Choosing a file sends the path through SetSource, which starts a new analysis.
        browse.Click += (_, _) => { var dialog = SourcePicker(); if (dialog.ShowDialog(this) == true) SetSource(dialog.FileName); };
        sourceBrowse = browse;
        source.Children.Add(browse); source.Children.Add(this.source); form.Children.Add(source);
        var required = new WrapPanel();
        required.Children.Add(Field("Dataset name", name, 300));
        required.Children.Add(Field("Symbol", symbol, 150));
        required.Children.Add(Field("Price currency", currency, 130));
        required.Children.Add(Field("Data type", kind, 190));
        nativeFields.Children.Add(required);
        var timestamp = new WrapPanel();
        timestamp.Children.Add(Field("Timestamp meaning", timeMode, 200));
        timestamp.Children.Add(Field("Source time zone", zone, 215));
        timestamp.Children.Add(Field("UTC offset · minutes", offset, 175));
        timestamp.Children.Add(Field("Bar timestamp", barStamp, 190));
        timestamp.Children.Add(Field("Bar interval · seconds", interval, 180));
        timestamp.Children.Add(Field("ZIP member", archive, 300));
        nativeFields.Children.Add(timestamp);
        StudioTheme.Bind(inferenceNote, TextBlock.ForegroundProperty, "Studio.Muted");
        nativeFields.Children.Add(ErrorPresentation.Wrap(inferenceNote, "ImportInferenceError", null));
        var advancedFields = new WrapPanel();
        advancedFields.Children.Add(Field("Vendor", vendor, 180));
        advancedFields.Children.Add(Field("Price adjustment", priceBasis, 200));
        advancedFields.Children.Add(Field("Date/time format", textFormat, 190));
        advancedFields.Children.Add(Field("Delimiter", delimiter, 130));
        advancedFields.Children.Add(Field("Date-only bars", dateOnly, 450));
        advancedFields.Children.Add(Field("Instrument accounting", accounting, 185));
        advancedFields.Children.Add(Field("Price tick", tick, 155));
        advancedFields.Children.Add(Field("Quantity step", quantity, 165));
        advancedFields.Children.Add(Field("Contract multiplier", multiplier, 165));
        advancedFields.Children.Add(Field("FX base", fxBase, 170));
        instrumentSettings.Header = "More settings"; instrumentSettings.Content = advancedFields;
        nativeFields.Children.Add(instrumentSettings);
        var binary = new WrapPanel();
        binary.Children.Add(Field("Python interpreter", python, 420));
        binary.Children.Add(Field("Local reader", bridge, 420));
        binary.Children.Add(Field("DBN instrument ID", dbnId, 190));
        binary.Children.Add(normalize);
        binarySettings.Header = "Parquet / DBN reader"; binarySettings.Content = binary;
        nativeFields.Children.Add(binarySettings);
        var mapContent = new StackPanel();
        mapContent.Children.Add(mappings);
        mapContent.Children.Add(Field("Additional identifier column", identifierColumn, 360));
        mapContent.Children.Add(inspect);
        mapContent.Children.Add(previewButton);
        mapContent.Children.Add(sample);
        mappingSettings.Header = "Detected columns and optional preview"; mappingSettings.Content = mapContent;
        nativeFields.Children.Add(mappingSettings);
        form.Children.Add(nativeFields);
        form.Children.Add(mappedJson);
        root.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Has no effect while no data kind is selected.
        BuildMappings();
        StudioTheme.Primary(importButton);
        return root;
    }

    /// <summary>
    /// Returns the dialog without showing it. The caller shows it and reads FileName.
    /// </summary>
    public static OpenFileDialog SourcePicker() {
        var dialog = new OpenFileDialog {
            Title = "Import historical data",
            Filter = "Supported data and import requests (*.csv;*.csv.gz;*.zip;*.parquet;*.dbn.zst;*.json)|*.csv;*.csv.gz;*.zip;*.parquet;*.dbn.zst;*.json|CSV (*.csv)|*.csv|Compressed CSV (*.csv.gz)|*.csv.gz|ZIP CSV archive (*.zip)|*.zip|Parquet (*.parquet)|*.parquet|Databento DBN (*.dbn.zst)|*.dbn.zst|Saved mapped import request (*.json)|*.json",
            CheckFileExists = true,
            Multiselect = false
        };
        return dialog;
    }

    /// <summary>
    /// Time shows "Not specified" without a rule, the zone ID for TimeZone, "UTC offset N minutes"
    /// for FixedOffset, and otherwise the mode name. For example, FixedOffset with -300 gives "UTC
    /// offset -300 minutes". Each mapping line reads target field, arrow, source column.
    /// </summary>
    public static string DescribeSavedImport(ImportRequest request) {
        var time = request.Layout.Time is null ? "Not specified" : request.Layout.Time.Mode == TimestampMode.TimeZone ? request.Layout.Time.ZoneId :
            request.Layout.Time.Mode == TimestampMode.FixedOffset ? "UTC offset " + request.Layout.Time.OffsetMinutes + " minutes" :
            request.Layout.Time.Mode.ToString();
        return "Saved import settings\n\n" +
            "Dataset: " + request.Metadata.DisplayName + "\n" +
            "Source: " + request.SourcePath + "\n" +
            "Format: " + request.Format + "\n" +
            "Symbol: " + request.Metadata.Instrument.Symbol + "\n" +
            "Currency: " + request.Metadata.Instrument.Currency + "\n" +
            "Vendor: " + request.Metadata.Vendor + "\n" +
            "Data type: " + request.Metadata.Kind + "\n" +
            "Time zone: " + time + "\n" +
            "Price basis: " + request.Metadata.PriceBasis +
            (request.ArchiveEntry is null ? "" : "\nArchive member: " + request.ArchiveEntry) +
            "\n\nColumn mapping\n" + string.Join("\n", request.Layout.Columns.Select(pair => pair.Key + "  ←  " + pair.Value)) +
            "\n\nChoose Import data to validate and save. To change settings, choose the original source file.";
    }

    /// <summary>
    /// Only one owned operation can run at a time. The window stays open afterwards.
    /// </summary>
    public Task InspectAsync() => RunOwnedOperationAsync(InspectCoreAsync, closeAfterSuccess: false);

    private async Task InspectCoreAsync() {
        // Waits for inference so the probe request is built from the detected format, delimiter
        // and archive member, not from values that are about to change.
        await WaitForSuggestionsAsync();
        // Captured so results of an inspect that outlives a source change are discarded.
        var revision = sourceRevision;
        // A header probe uses placeholder metadata; only the extraction settings in it are real.
        var request = CreateRequest(true);
        // The old snapshot is dropped before awaiting, so no stale snapshot can pair with a new
        // request.
        prepared?.Dispose(); prepared = null; InvalidateApproval();
        var preview = await operations.PreviewSourceAsync(request, cancellation!.Token);
        // Results for a closed window or a replaced source are disposed instead of kept.
        if (closed || revision != sourceRevision) { preview.Dispose(); return; }
        prepared = preview;
        // A saved request pins its source hash. If the file now hashes differently, the snapshot
        // is discarded and the operation fails.
        if (request.ExpectedSourceSha256 is not null && request.ExpectedSourceSha256 != prepared.SourceSha256) {
            prepared.Dispose(); prepared = null; throw new InvalidDataException("The saved request source hash differs from its current source.");
        }
        preparedRequest = request;
        var priorIdentifier = identifierColumn.SelectedItem as string;
        // The blank first entry means no identifier column.
        identifierColumn.ItemsSource = new[] { "" }.Concat(prepared.Columns).ToArray();
        // A previous identifier choice survives only if the new snapshot still has that column.
        identifierColumn.SelectedItem = prepared.Columns.Contains(priorIdentifier, StringComparer.Ordinal) ? priorIdentifier : "";
        // DBN settings already come from the file header, and a saved request carries its own
        // mapping, so payload inference runs only in the remaining cases.
        if (mappedRequest is null && request.Format != DataFormat.DbnZstd) {
            var inferred = await ImportInference.InspectPayloadAsync(prepared.PayloadPath, request.SourcePath, cancellation!.Token);
            if (closed || revision != sourceRevision) return;
            ApplySuggestions(inferred);
        }
        BuildMappings();
        // Shows only the first 12 hex characters of the source hash.
        status.Text = $"Read {prepared.Columns.Length} columns from a verified source snapshot. Map fields, then Preview mapped events. Source SHA256 {prepared.SourceSha256[..12]}…";
    }

    public Task PreviewAsync() => RunOwnedOperationAsync(PreviewCoreAsync, closeAfterSuccess: false);

    /// <summary>
    /// Produces the approval that publishing requires. It reads a 50-event sample with the full
    /// mapping and records the request that produced it.
    /// </summary>
    private async Task PreviewCoreAsync() {
        await WaitForSuggestionsAsync();
        // Inspects implicitly if there is no snapshot. If it is still missing afterwards, the
        // inspect was discarded or did not complete.
        if (prepared is null) await InspectCoreAsync();
        if (prepared is null) throw new InvalidOperationException("Read columns first.");
        // Pins the snapshot's hash, so the approved request refers to exactly these source bytes.
        var request = CreateRequest() with { ExpectedSourceSha256 = prepared.SourceSha256 };
        // Mapping and metadata edits can be previewed against the existing snapshot. Changes to
        // path, format, archive member, binary reader or delimiter alter what was extracted, so
        // they need a new read.
        if (preparedRequest is null || request.SourcePath != preparedRequest.SourcePath ||
            request.Format != preparedRequest.Format || request.ArchiveEntry != preparedRequest.ArchiveEntry ||
            request.Binary != preparedRequest.Binary || request.Layout.Delimiter != preparedRequest.Layout.Delimiter)
            throw new InvalidOperationException("Source extraction settings changed. Read columns again before previewing.");
        MarketEvent[] sample;
        // A parse failure is mapped onto the offending timestamp field first, then rethrown so the
        // owned operation reports it.
        try { sample = prepared.ReadSample(request, 50, cancellation!.Token); }
        catch (Exception error) { ExplainParserError(error); throw; }
        var selectedIds = request.Layout.SourceIdentifiers;
        // Without an identifier column, the declared symbol applies to every row. Otherwise the
        // identifier pairs read from the source are shown with the symbol they map to.
        var sourceIdentity = selectedIds is null ? " No identifier column: declared symbol applies to every row." :
            " Source identity: " + string.Join(", ", selectedIds.Select(pair => pair.Key + "=" + pair.Value)) +
            " → " + request.Metadata.Instrument.Symbol + ".";
        // Anonymous rows let the auto-generating grid show timestamp, event type, symbol and text
        // for each sampled event.
        this.sample.ItemsSource = sample.Select(item => new { Timestamp = item.Timestamp.ToString("O"), Type = item.GetType().Name, item.Symbol, Value = item.ToString() }).ToArray();
        ClearParserErrors();
        // Approval is stored both as the request and as its JSON. Publishing compares JSON, so any
        // difference in any serialized member counts as a change.
        approvedRequest = request;
        approvedJson = JsonSerializer.Serialize(request, StrategyHost.Protocol.JsonOptions);
        importButton.IsEnabled = true;
        // The bar interval is shown as a TimeSpan. For example, 600,000,000 ticks prints as
        // 00:01:00. Explicit open/close bars say that instead.
        var bar = request.Metadata.Kind == DataKind.Bar ? $" · {request.Layout.BarStamp} bars · {(request.Layout.BarIntervalTicks is null ? "explicit open/close times" : TimeSpan.FromTicks(request.Layout.BarIntervalTicks.Value).ToString())}" : "";
        status.Text = $"Previewed {sample.Length} normalized observations · {request.Metadata.Instrument.Symbol} · {request.Metadata.Instrument.Currency} · {request.Layout.Time.Mode} {request.Layout.Time.ZoneId}{bar}. Every row is validated during import; source or mapping changes require a new preview.{sourceIdentity}";
    }

    /// <summary>
    /// Closes the window once the dataset is saved and the catalog is refreshed.
    /// </summary>
    public Task PublishAsync() => RunOwnedOperationAsync(PublishCoreAsync, closeAfterSuccess: true);

    private async Task PublishCoreAsync() {
        // Stops a second publish of the same source from this window.
        if (ImportedDataset is not null) throw new InvalidOperationException("This dataset was already saved. Close this window and use Refresh catalog to view it.");
        await WaitForSuggestionsAsync();
        // Discards the snapshot so the preview below re-reads and re-hashes the current file,
        // rather than trusting the bytes read earlier.
        prepared?.Dispose(); prepared = null; preparedRequest = null;
        await PreviewCoreAsync();
        if (prepared is null || approvedRequest is null || approvedJson is null) throw new InvalidOperationException("Source preparation did not complete.");
        // Rebuilding and comparing against the approved JSON catches any difference between the
        // request the preview approved and the one about to be published.
        var current = CreateRequest() with { ExpectedSourceSha256 = prepared.SourceSha256 };
        if (JsonSerializer.Serialize(current, StrategyHost.Protocol.JsonOptions) != approvedJson) { InvalidateApproval(); throw new InvalidOperationException("Mapping or metadata changed. Preview again before importing."); }
        try {
            // ImportedDataset is assigned before the refresh, so a refresh failure can be reported
            // as saved but not refreshed rather than as a failed import.
            ImportedDataset = await operations.PublishAsync(current, cancellation!.Token);
            await operations.RefreshAfterImportAsync(ImportedDataset);
        }
        catch (Exception error) { ExplainParserError(error); throw; }
        status.Text = $"Imported {ImportedDataset.Events.Rows:N0} rows as {ImportedDataset.Metadata.DisplayName}. Dropped {ImportedDataset.Source.Quality?.DroppedRows ?? 0:N0} invalid row(s). Original source retained; sample reasons are in provenance.";
        // With ImportedDataset set, UpdateOperationActions now keeps the import button disabled.
        InvalidateApproval();
    }

    /// <summary>
    /// Builds the request from the editors. A header probe returns early with placeholder metadata
    /// once the extraction settings are known. Otherwise the function validates and assembles the
    /// full layout and metadata. Every result goes through DataProtocol.Snapshot.
    /// </summary>
    private ImportRequest CreateRequest(bool headerProbe = false) {
        // A blank box yields null, meaning unspecified. Otherwise the text is parsed as an exact
        // decimal.
        decimal? Optional(TextBox editor) => string.IsNullOrWhiteSpace(editor.Text)
            ? null : DataProtocol.ExactDecimal(editor.Text);
        // A loaded saved request is returned as stored, except that skipping invalid rows is
        // always turned on.
        if (mappedRequest is not null)
            return DataProtocol.Snapshot(mappedRequest with { Layout = mappedRequest.Layout with { SkipInvalidRows = true } });
        // Rejects a JSON source path when no saved request has been loaded.
        if (source.Text.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Choose a valid saved import settings file first.");
        // Throws after highlighting fields if any applicable field is invalid, before any value
        // below is parsed.
        ValidateApplicableFields(headerProbe);
        BinaryImportOptions? binary = null;
        // Only Parquet and DBN use the external reader. The options carry the interpreter, the
        // reader script and a hash of that script. For DBN they also carry the invariantly parsed
        // instrument ID and the header's timestamp source.
        if (format is DataFormat.Parquet or DataFormat.DbnZstd)
            binary = new(python.Text.Trim(), bridge.Text.Trim(), BinaryImport.FileHash(bridge.Text.Trim()), format == DataFormat.DbnZstd ? uint.Parse(dbnId.Text, System.Globalization.CultureInfo.InvariantCulture) : null, normalize.IsChecked.GetValueOrDefault()) {
                TimestampSource = format == DataFormat.DbnZstd ? dbnTimestampSource : null
            };
        // The probe maps fixed timestamp and price columns under a "PREVIEW" instrument with
        // ExplicitOffset time. Only the path, format, delimiter, ZIP member and binary options
        // shape the column read.
        if (headerProbe) return DataProtocol.Snapshot(new(source.Text, format, new("Source inspection", "source_probe", "Unknown", DataKind.Trade,
            new("PREVIEW", "USD", ExecutionFeedMode.Trade, null, null, 1m, InstrumentAccounting.CashEquity, null, null), PriceBasis.Raw, null), new(
                new() { ["timestamp"] = "timestamp", ["price"] = "price" }, delimiter.SelectedIndex == 1 ? '\t' : ',',
                new(TimestampMode.ExplicitOffset, null, null), null, null), format == DataFormat.ZipCsv ? archive.SelectedItem as string : null) { Binary = binary });
        var selectedKind = (DataKind)kind.SelectedItem!;
        if (string.IsNullOrWhiteSpace(symbol.Text))
            throw new ArgumentException("Enter the actual data symbol before previewing events.");
        if (string.IsNullOrWhiteSpace(currency.Text))
            throw new ArgumentException("Declare the source currency; portfolio base currency is not a source-currency declaration.");
        if (selectedKind == DataKind.Bar && barStamp.SelectedItem is not BarStamp)
            throw new ArgumentException("Select the source bar timestamp convention: open, close, or explicit open/close.");
        // Bars need an interval in seconds unless each row carries explicit open and close times.
        if (selectedKind == DataKind.Bar && (barStamp.SelectedItem is not BarStamp selectedStamp ||
            selectedStamp != BarStamp.ExplicitOpenClose)) {
            if (string.IsNullOrWhiteSpace(interval.Text))
                throw new ArgumentException("Declare the actual source bar interval in seconds; a daily bar must not be labeled as a minute bar.");
        }
        // Only mappings with a chosen column are included. Unmapped optional fields are left out
        // entirely.
        var columns = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var choice in map) {
            var value = choice.Value.SelectedItem as string;
            if (!string.IsNullOrEmpty(value)) columns[choice.Key] = value;
            else if (headerProbe && Required(selectedKind).Contains(choice.Key)) columns[choice.Key] = choice.Key;
        }
        var timestampMode = (TimestampMode)timeMode.SelectedItem;
        // The zone is used only in TimeZone mode and is normalized. The offset is used only in
        // FixedOffset mode and parsed invariantly. Date-only is true only when the checkbox
        // applies and is checked; otherwise it is null rather than false.
        var timestampRule = new TimestampRule(timestampMode,
            timestampMode == TimestampMode.TimeZone ? SourceTimeZones.Normalize(zone.Text) : null,
            timestampMode == TimestampMode.FixedOffset ? int.Parse(offset.Text, System.Globalization.CultureInfo.InvariantCulture) : null) {
            TextFormat = (TimestampTextFormat)textFormat.SelectedItem,
            AllowDateOnly = IsFieldApplicable(dateOnly) && dateOnly.IsChecked == true ? true : null
        };
        var stamp = selectedKind != DataKind.Bar ? null : (BarStamp?)barStamp.SelectedItem;
        if (headerProbe && stamp == BarStamp.ExplicitOpenClose) columns["closeTimestamp"] = "closeTimestamp";
        // Seconds are converted to 100 ns ticks by multiplying by 10,000,000. For example, "60"
        // becomes 600,000,000 and "0.5" becomes 5,000,000. Non-bars and explicit open/close bars
        // get no interval.
        var layout = new CsvLayout(columns, delimiter.SelectedIndex == 1 ? '\t' : ',', timestampRule, stamp,
            selectedKind != DataKind.Bar || stamp == BarStamp.ExplicitOpenClose ? null : (long)(DataProtocol.ExactDecimal(interval.Text) * 10_000_000m)) { SkipInvalidRows = true };
        var selectedPriceBasis = (PriceBasis)priceBasis.SelectedItem!;
        var accountingMethod = (InstrumentAccounting)accounting.SelectedItem!;
        // Bars replay at their open. Trade and Quote map to the matching feed mode.
        var feed = selectedKind switch { DataKind.Trade => ExecutionFeedMode.Trade, DataKind.Quote => ExecutionFeedMode.Quote, DataKind.Bar => ExecutionFeedMode.BarOpen, _ => ExecutionFeedMode.Trade };
        var instrument = new InstrumentConfig(symbol.Text.Trim(), currency.Text.Trim(), feed, Optional(tick), Optional(quantity), DataProtocol.ExactDecimal(multiplier.Text), accountingMethod);
        // The dataset ID is "import_" plus 16 hex characters plus "_" plus the kind, for example
        // "import_<16 hex>_Bar". The hex comes from the snapshot's source hash or, without a
        // snapshot, from the SHA-256 of the trimmed symbol in UTF-8.
        var dataset = new DatasetMetadata(name.Text.Trim(), "import_" + (prepared?.SourceSha256[..16] ?? Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(symbol.Text.Trim())))[..16]) + "_" + selectedKind, vendor.Text.Trim(), selectedKind, instrument,
            selectedPriceBasis, selectedKind == DataKind.FxRate ? fxBase.Text.Trim() : null) { SourceSchema = format == DataFormat.DbnZstd ? dbnSchema : null };
        // Source identifiers are read from the snapshot payload using the chosen column, or with
        // null when none is chosen. They are attached only when at least one is found.
        if (prepared is not null) {
            var selectedIdentifier = identifierColumn.SelectedItem as string;
            var identifiers = CsvEventReader.ReadSourceIdentifiers(prepared.PayloadPath, string.IsNullOrEmpty(selectedIdentifier) ? null : selectedIdentifier, layout.Delimiter);
            if (identifiers.Count > 0) layout = layout with { SourceIdentifiers = identifiers };
        }
        return DataProtocol.Snapshot(new(source.Text, format, dataset, layout, format == DataFormat.ZipCsv ? archive.SelectedItem as string : null) { Binary = binary });
    }

    /// <summary>
    /// Recreates one column selector per field for the selected kind, keeping previous selections,
    /// manual choices and error messages across the rebuild.
    /// </summary>
    private void BuildMappings() {
        if (kind.SelectedItem is not DataKind selected) return;
        // Errors are saved by automation ID because the combo boxes holding them are about to be
        // replaced.
        var oldRequired = map.Where(pair => validationMessages.ContainsKey(pair.Value)).ToDictionary(choice => AutomationProperties.GetAutomationId(choice.Value), choice => validationMessages[choice.Value], StringComparer.Ordinal);
        foreach (var choice in map.Values) RemoveFieldRegistration(choice);
        // Previous selections are saved by field name, so a field present in the old and new set
        // keeps its column.
        var old = map.ToDictionary(p => p.Key, p => p.Value.SelectedItem as string);
        map.Clear(); mappings.Children.Clear(); var mapped = new WrapPanel();
        // The field list is the required fields, then timeOfDay, then kind-specific optional
        // fields. For example, a Bar with explicit open/close gives timestamp, open, high, low,
        // close, volume, timeOfDay, closeTimestamp and closeTimeOfDay.
        var fields = Required(selected).Concat(["timeOfDay"]).Concat(selected switch {
            DataKind.Trade => ["volume"],
            DataKind.Quote => ["bidSize", "askSize"],
            DataKind.Information => ["sourceUrl", "metricsJson"],
            DataKind.Bar when barStamp.SelectedItem is BarStamp selectedStamp && selectedStamp == BarStamp.ExplicitOpenClose => ["closeTimestamp", "closeTimeOfDay"],
            _ => Array.Empty<string>()
        });
        foreach (var field in fields) {
            string? explicitValue;
            // Choices come from the snapshot when there is one, otherwise from inferred columns,
            // and start with a blank entry meaning unmapped.
            var choice = new ComboBox { ItemsSource = new[] { "" }.Concat(prepared?.Columns ?? inferredColumns).ToArray() };
            AutomationProperties.SetAutomationId(choice, "ImportColumn_" + field);
            var choices = prepared?.Columns ?? inferredColumns;
            var automationId = "ImportColumn_" + field;
            // Selection priority is the manual choice (blank if that column is gone), then the
            // previous selection, then a column named like the field ignoring case, then blank.
            choice.SelectedItem = manualMappings.TryGetValue(automationId, out explicitValue)
                ? choices.FirstOrDefault(item => item == explicitValue) ?? ""
                : choices.FirstOrDefault(item => item == old.GetValueOrDefault(field)) ?? choices.FirstOrDefault(item => item.Equals(field, StringComparison.OrdinalIgnoreCase)) ?? "";
            map.Add(field, choice);
            // Required fields and closeTimestamp are labelled " *"; the others " · optional".
            mapped.Children.Add(Field((field == "metricsJson" ? "Metrics column" : field) + (Required(selected).Contains(field) || field == "closeTimestamp" ? " *" : " · optional"), choice, 185));
            // Registered after the initial selection is set, so that selection is not recorded as
            // a manual edit.
            RegisterInput(choice, automationId);
            if (oldRequired.TryGetValue(automationId, out var message)) SetFieldError(choice, message);
        }
        mappings.Children.Add(mapped);
        // Skipped while validating, so a rebuild triggered from validation does not recurse.
        if (validationMessages.Count > 0 && !validating) RefreshValidation();
    }

    /// <summary>
    /// Required mapping fields for each kind. Any kind not listed throws.
    /// </summary>
    private static string[] Required(DataKind selected) => selected switch {
        DataKind.Trade => ["timestamp", "price"],
        DataKind.Quote => ["timestamp", "bid", "ask"],
        DataKind.Bar => ["timestamp", "open", "high", "low", "close", "volume"],
        DataKind.FxRate => ["timestamp", "rate"],
        DataKind.FuturesSettlement => ["timestamp", "price"],
        DataKind.Information => ["timestamp", "provider", "eventId", "category", "headline", "publishedUtc", "snapshotFetchedUtc", "timingBasis"],
        DataKind.StockSplit => ["timestamp", "actionId", "ratio"],
        DataKind.DividendPayment => ["timestamp", "actionId", "amountPerUnit", "payableAtUtc"],
        DataKind.DividendEntitlement => ["timestamp", "actionId"],
        _ => throw new ArgumentOutOfRangeException(nameof(selected))
    };

    /// <summary>
    /// Clearing approval forces a new preview before publishing, and UpdateOperationActions
    /// re-evaluates the buttons.
    /// </summary>
    private void InvalidateApproval() { approvedRequest = null; approvedJson = null; UpdateOperationActions(); }

    private void Configure(Button button, string label, string id, Func<Task> action) {
        button.Content = label; button.ToolTip = label; button.Margin = new Thickness(0, 0, 8, 0); AutomationProperties.SetAutomationId(button, id);
        // Clicks are ignored while busy. Exceptions are caught so the async click handler cannot
        // bring down the dispatcher; failures inside owned operations are written to the status
        // area by RunOwnedOperationCoreAsync.
        button.Click += async (_, _) => { if (busy) return; try { await action(); } catch (Exception) { } };
    }
    private void ApplyTheme(StudioThemeMode mode) => StudioTheme.Apply(this, mode);
    private static TextBlock Text(string text, double size) => new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 7) };
    /// <summary>
    /// Wraps an editor with a caption. For controls, it adds a hidden message line that
    /// SetFieldError fills. The panel is registered so the whole field can be collapsed.
    /// </summary>
    private FrameworkElement Field(string caption, FrameworkElement editor, double width) {
        var panel = new StackPanel { Width = width, Margin = new Thickness(0, 0, 12, 9) };
        panel.Children.Add(Text(caption, 11)); panel.Children.Add(editor);
        if (editor is Control control) {
            var message = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            StudioTheme.Bind(message, TextBlock.ForegroundProperty, "Studio.Text");
            fieldMessages[control] = message;
            panel.Children.Add(message);
        }
        fieldPanels[editor] = panel;
        return panel;
    }
    /// <summary>
    /// Looks under the local application data Python folder for "pythoncore-*" directories in
    /// descending ordinal name order, and returns the first python.exe found. Returns an empty
    /// string when there is none.
    /// </summary>
    internal static string DiscoverPython() {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Python");
        if (!Directory.Exists(root)) return "";
        return Directory.EnumerateDirectories(root, "pythoncore-*").OrderByDescending(x => x, StringComparer.Ordinal)
            .Select(path => Path.Combine(path, "python.exe")).FirstOrDefault(File.Exists) ?? "";
    }
    /// <summary>
    /// Walks up from the application base directory to the root, checking each directory and its
    /// tools subfolder for the reader script. Returns an empty string if none is found.
    /// </summary>
    internal static string FindBridge() {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent) {
            var candidate = Path.Combine(directory.FullName, "import_binary_bridge.py");
            if (File.Exists(candidate)) return candidate;
            var repository = Path.Combine(directory.FullName, "tools", "import_binary_bridge.py");
            if (File.Exists(repository)) return repository;
        }
        return "";
    }
    /// <summary>
    /// Fills the form from a DBN header. Every value goes through SetAutomatic, so fields the user
    /// edited keep their values.
    /// </summary>
    private void ApplyDbnHeader(DbnInspection info) {
        // A single-symbol import needs exactly one symbol entry in the header.
        if (info.Symbols.Length != 1) throw new InvalidOperationException("This DBN file contains several symbols. Use Import data from the Data page to import them together automatically.");
        var entry = info.Symbols[0];
        dbnSchema = info.Schema;
        // "trades" maps to Trade, any "ohlcv-" schema to Bar, and every other schema to Quote.
        var dataKind = info.Schema == "trades" ? DataKind.Trade :
            info.Schema.StartsWith("ohlcv-", StringComparison.Ordinal) ? DataKind.Bar : DataKind.Quote;
        // Non-bar records replay on receive time; bars keep their opening times.
        dbnTimestampSource = dataKind == DataKind.Bar ? null : "ts_recv";
        var expected = dataKind == DataKind.Trade ? new[] { "timestamp", "price", "volume" }
            : dataKind == DataKind.Bar ? new[] { "timestamp", "open", "high", "low", "close", "volume" }
            : new[] { "timestamp", "bid", "ask", "bidSize", "askSize" };
        SetAutomatic(kind, () => kind.SelectedItem = dataKind); SetAutomatic(symbol, () => symbol.Text = entry.Symbol); SetAutomatic(dbnId, () => dbnId.Text = entry.InstrumentId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SetAutomatic(vendor, () => vendor.Text = "Databento"); SetAutomatic(priceBasis, () => priceBasis.SelectedItem = PriceBasis.ProviderAdjusted);
        SetAutomatic(timeMode, () => timeMode.SelectedItem = TimestampMode.ExplicitOffset); SetAutomatic(normalize, () => normalize.IsChecked = true);
        // Known bar schemas set the interval, for example "ohlcv-1h" gives 3600 and "ohlcv-1d" or
        // "ohlcv-eod" gives 86400. Any other schema gives 0, which leaves bar stamp and interval
        // untouched.
        var seconds = info.Schema switch { "ohlcv-1s" => 1, "ohlcv-1m" => 60, "ohlcv-1h" => 3600, "ohlcv-1d" or "ohlcv-eod" => 86400, _ => 0 };
        if (seconds > 0) {
            SetAutomatic(barStamp, () => barStamp.SelectedItem = BarStamp.Open);
            SetAutomatic(interval, () => interval.Text = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        string instrumentNote;
        try {
            // A known product profile supplies currency, tick, step, multiplier and accounting. If
            // the lookup throws, currency is cleared and More settings is opened so the user
            // enters them.
            var instrument = DatabentoImport.Profile(info.Dataset, entry.Symbol, dataKind == DataKind.Trade ? ExecutionFeedMode.Trade : dataKind == DataKind.Bar ? ExecutionFeedMode.BarOpen : ExecutionFeedMode.Quote);
            SetAutomatic(currency, () => currency.Text = instrument.Currency);
            SetAutomatic(tick, () => tick.Text = instrument.PriceTickSize?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
            SetAutomatic(quantity, () => quantity.Text = instrument.QuantityStep?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
            SetAutomatic(multiplier, () => multiplier.Text = instrument.ContractMultiplier.ToString(System.Globalization.CultureInfo.InvariantCulture));
            SetAutomatic(accounting, () => accounting.SelectedItem = instrument.Accounting);
            instrumentNote = "Currency and contract settings use the known product profile; review More settings if needed.";
        } catch (InvalidOperationException) {
            SetAutomatic(currency, currency.Clear);
            instrumentNote = "DBN market records do not specify currency or contract settings. Enter them before importing.";
            instrumentSettings.IsExpanded = true;
        }
        // Mapping choices are the expected field names plus the reader's instrument, raw
        // nanosecond timestamp and sequence columns.
        inferredColumns = expected.Concat(new[] { "instrument_id", "_source_timestamp_ns", "_source_sequence" }).ToArray();
        BuildMappings();
        // Mappings are applied after the rebuild, because BuildMappings creates the combo boxes
        // for the newly selected kind.
        foreach (var key in expected) if (map.TryGetValue(key, out var choice)) SetAutomatic(choice, () => choice.SelectedItem = key);
        inferenceNote.Text = "DBN header · " + info.Dataset + " · " + info.Schema + " · " + entry.Symbol + " · instrument " + entry.InstrumentId + ". UTC timestamps; original nanoseconds are retained. " + (dbnTimestampSource is null ? "Bar opening times. " : "Replay uses receive time; exchange event time is also retained. ") + instrumentNote;
        binarySettings.IsExpanded = false;
        UpdateApplicableFields();
    }
    /// <summary>
    /// Lets tests and callers wait until background source inspection has settled.
    /// </summary>
    public Task WaitForInferenceAsync() => WaitForSuggestionsAsync();

    /// <summary>
    /// Assigns automation IDs and change tracking to every fixed input. The archive handler reruns
    /// inspection when the ZIP member changes.
    /// </summary>
    private void RegisterInputs() {
        foreach (var input in new (Control Control, string Id)[] {
            (source, "ImportSource"), (name, "ImportName"), (symbol, "ImportSymbol"), (currency, "ImportCurrency"), (vendor, "ImportVendor"),
            (kind, "ImportKind"), (priceBasis, "ImportPriceBasis"), (timeMode, "ImportTimeMode"), (textFormat, "ImportTextFormat"), (zone, "ImportTimeZone"), (offset, "ImportOffset"),
            (interval, "ImportInterval"), (barStamp, "ImportBarStamp"), (dateOnly, "ImportDateOnly"), (accounting, "ImportAccounting"), (tick, "ImportPriceTick"), (quantity, "ImportQuantityStep"),
            (multiplier, "ImportMultiplier"), (fxBase, "ImportFxBase"), (delimiter, "ImportDelimiter"), (archive, "ImportArchive"), (identifierColumn, "ImportIdentifier"),
            (python, "ImportPython"), (bridge, "ImportBridge"), (dbnId, "ImportDbnId"), (normalize, "ImportNormalize")
        }) RegisterInput(input.Control, input.Id);
        archive.SelectionChanged += (_, _) => {
            // Reacts only to user changes of the ZIP member on a ZIP source while idle and not
            // showing a saved request.
            if (applyingSuggestions || configuringSource || busy || mappedRequest is not null || format != DataFormat.ZipCsv) return;
            // Cancels running inference, invalidates its revision and drops the snapshot, because
            // the chosen member determines the extracted payload.
            inferenceCancellation?.Cancel(); sourceRevision++; prepared?.Dispose(); prepared = null; preparedRequest = null;
            inferenceTask = AnalyzeSourceAsync(sourceRevision);
        };
    }

    /// <summary>
    /// Attaches change tracking that marks a control as manual, records column choices, clears
    /// affected parser errors, clears approval and refreshes any visible validation.
    /// </summary>
    private void RegisterInput(Control control, string id) {
        void ManualEdit(string changedId) {
            // Programmatic changes made inside SetAutomatic are not user edits.
            if (applyingSuggestions) return;
            manualFields.Add(changedId);
            // Column choices are remembered separately, so BuildMappings can restore them on
            // freshly created combo boxes.
            if (changedId.StartsWith("ImportColumn_", StringComparison.Ordinal) && control is ComboBox column)
                manualMappings[changedId] = column.SelectedItem as string;
            ClearChangedParserErrors(changedId);
            InvalidateApproval();
            if (validationMessages.Count > 0 && !validating) RefreshValidation();
        }
        // The automation ID is set even for a control that is already registered. Handlers are
        // attached only the first time.
        AutomationProperties.SetAutomationId(control, id);
        if (!registeredInputs.Add(control)) return;
        if (control is TextBox text) text.TextChanged += (_, _) => ManualEdit(id);
        else if (control is ComboBox choice) {
            choice.SelectionChanged += (_, _) => ManualEdit(id);
            // Typing into an editable combo box changes its text without necessarily changing the
            // selection, so text changes are tracked too.
            if (choice.IsEditable) choice.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => ManualEdit(id)));
        } else if (control is System.Windows.Controls.Primitives.ToggleButton toggle) { toggle.Checked += (_, _) => ManualEdit(id); toggle.Unchecked += (_, _) => ManualEdit(id); }
    }
    /// <summary>
    /// Called for mapping combo boxes before they are discarded, so no dictionary keeps a reference
    /// to them.
    /// </summary>
    private void RemoveFieldRegistration(Control control) {
        registeredInputs.Remove(control);
        fieldPanels.Remove(control);
        fieldMessages.Remove(control);
        validationMessages.Remove(control);
    }
    /// <summary>
    /// Runs the update only if the user has not edited the control. The previous flag value is
    /// restored, so nested calls keep suppression in place.
    /// </summary>
    private void SetAutomatic(Control control, Action update) {
        if (manualFields.Contains(AutomationProperties.GetAutomationId(control))) return;
        var previous = applyingSuggestions;
        applyingSuggestions = true;
        try { update(); } finally { applyingSuggestions = previous; }
    }

    /// <summary>
    /// Returns non-manual fields to their defaults before new suggestions are applied. The
    /// inference note is always cleared.
    /// </summary>
    private void ResetAutomaticFields() {
        SetAutomatic(symbol, () => symbol.Clear()); SetAutomatic(currency, () => currency.Clear()); SetAutomatic(interval, () => interval.Clear());
        SetAutomatic(vendor, () => vendor.Text = "Unknown"); SetAutomatic(kind, () => kind.SelectedIndex = -1);
        SetAutomatic(zone, () => zone.Text = ""); SetAutomatic(barStamp, () => barStamp.SelectedIndex = -1);
        SetAutomatic(timeMode, () => timeMode.SelectedIndex = -1); SetAutomatic(textFormat, () => textFormat.SelectedItem = TimestampTextFormat.Auto);
        SetAutomatic(dateOnly, () => dateOnly.IsChecked = false); inferenceNote.Text = "";
    }

    /// <summary>
    /// Inspects the current source and applies the suggestions if the source and revision are still
    /// current when it finishes.
    /// </summary>
    private async Task AnalyzeSourceAsync(int revision) {
        // The previous source has already been cancelled by whoever restarted analysis. Here it is
        // only released.
        inferenceCancellation?.Dispose();
        var owned = inferenceCancellation = new CancellationTokenSource();
        // Path, format and archive member are captured before awaiting, so the inspection matches
        // the source at the time it started.
        var path = source.Text;
        var sourceFormat = format;
        var selectedArchive = archive.SelectedItem as string;
        try {
            if (sourceFormat == DataFormat.DbnZstd) {
                var options = new BinaryImportOptions(python.Text, bridge.Text, BinaryImport.FileHash(bridge.Text), null, false);
                var info = await DatabentoImport.InspectAsync(path, options, owned.Token);
                // Also compares the path, so a result arriving after the user chose another file
                // is dropped.
                if (closed || revision != sourceRevision || owned.IsCancellationRequested || source.Text != path) return;
                ApplyDbnHeader(info);
                status.Text = "DBN settings detected. Import validates the complete file.";
                UpdateOperationActions();
                return;
            }
            // Clears DBN-only state so a previous DBN file's schema or timestamp source cannot
            // leak into a CSV or Parquet request.
            dbnSchema = null; dbnTimestampSource = null;
            var result = await ImportInference.InspectAsync(path, sourceFormat, selectedArchive, owned.Token);
            if (closed || revision != sourceRevision || owned.IsCancellationRequested || source.Text != path) return;
            ApplySuggestions(result); status.Text = "Ready to import. Detected settings and labelled defaults are editable above."; UpdateOperationActions();
        } catch (OperationCanceledException) when (owned.IsCancellationRequested) {
        } catch (Exception error) when (error is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException) {
            if (closed || revision != sourceRevision) return;
            ErrorPresentation.Show(inferenceNote, error, ErrorContext.Import, "Inspect source suggestions"); status.Text = "Choose the source settings manually, then Read columns or Preview mapped events.";
        }
    }

    /// <summary>
    /// Loops because inferenceTask can be replaced while it is being awaited. It returns once the
    /// awaited task is still the current one.
    /// </summary>
    private async Task WaitForSuggestionsAsync() {
        Task pending;
        do { pending = inferenceTask; await pending; } while (pending != inferenceTask);
    }

    /// <summary>
    /// Applies an inference result to every non-manual field, fills defaults the result marks as
    /// suggested, rebuilds the mappings and writes the evidence summary.
    /// </summary>
    private void ApplySuggestions(ImportInferenceResult result) {
        ClearParserErrors();
        // Old automatic mappings are blanked first, so a column suggested for an earlier source
        // cannot linger.
        ResetAutomaticFields(); foreach (var choice in map.Values) SetAutomatic(choice, () => choice.SelectedItem = "");
        inferredColumns = result.Columns;
        var inferredSymbol = result.Symbol; if (inferredSymbol is not null) SetAutomatic(symbol, () => symbol.Text = inferredSymbol);
        var inferredCurrency = result.Currency; if (inferredCurrency is not null) SetAutomatic(currency, () => currency.Text = inferredCurrency);
        var inferredVendor = result.Vendor; if (inferredVendor is not null) SetAutomatic(vendor, () => vendor.Text = inferredVendor);
        var inferredKind = result.Kind; if (inferredKind is not null) SetAutomatic(kind, () => kind.SelectedItem = inferredKind);
        if (result.Delimiter is ',' or '\t') SetAutomatic(delimiter, () => delimiter.SelectedIndex = result.Delimiter == '\t' ? 1 : 0);
        // Ticks are converted back to seconds, for example 864,000,000,000 becomes 86400.
        if (result.BarIntervalTicks is { } ticks) SetAutomatic(interval, () => interval.Text = (ticks / 10_000_000m).ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (result.BarStamp is { } stamp) SetAutomatic(barStamp, () => barStamp.SelectedItem = stamp);
        if (result.TimestampFormat?.Format is { } syntax) SetAutomatic(textFormat, () => textFormat.SelectedItem = syntax);
        var rule = result.Time;
        if (rule is not null) {
            SetAutomatic(timeMode, () => timeMode.SelectedItem = rule.Mode);
            if (rule.ZoneId is { } zoneId) SetAutomatic(zone, () => zone.Text = zoneId);
            if (rule.OffsetMinutes is { } minutes) SetAutomatic(offset, () => offset.Text = minutes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // A text format carried by the time rule overrides the one from the timestamp format
            // result.
            if (rule.TextFormat is { } timeSyntax) SetAutomatic(textFormat, () => textFormat.SelectedItem = timeSyntax);
            if (rule.AllowDateOnly is { } allow) SetAutomatic(dateOnly, () => dateOnly.IsChecked = allow);
        }
        var assumptions = new List<string>();
        // A field counts as assumed when the result lists it with Suggested confidence.
        bool Assumed(string field) => result.Fields.FirstOrDefault(f => f.Field == field) is { Confidence: ImportInferenceConfidence.Suggested };
        // Without a detected rule, timestamps default to this computer's time zone, and the note
        // says so.
        if (result.Time is null && Assumed("Time")) {
            var localZone = SourceTimeZones.Normalize(TimeZoneInfo.Local.Id);
            SetAutomatic(timeMode, () => timeMode.SelectedItem = TimestampMode.TimeZone);
            SetAutomatic(zone, () => zone.Text = localZone);
            assumptions.Add("Time zone not present in source: default " + localZone + " (this computer); change it if needed.");
        }
        if (result.Currency is null && Assumed("Currency")) {
            string defaultCurrency;
            // The currency comes from the current culture's region. If the culture name cannot
            // form a region, the default is USD.
            try { defaultCurrency = new System.Globalization.RegionInfo(System.Globalization.CultureInfo.CurrentCulture.Name).ISOCurrencySymbol; }
            catch (ArgumentException) { defaultCurrency = "USD"; }
            SetAutomatic(currency, () => currency.Text = defaultCurrency);
            assumptions.Add("Currency not present in source: default " + defaultCurrency + "; change it if needed.");
        }
        if (result.Kind == DataKind.Bar && result.BarStamp is null && Assumed("BarStamp")) {
            SetAutomatic(barStamp, () => barStamp.SelectedItem = BarStamp.Open);
            assumptions.Add("Bar timestamps default to opening time; change to Close if required by your source.");
        }
        if (result.TimestampFormat?.DateOnly == true && result.Kind == DataKind.Bar)
            SetAutomatic(dateOnly, () => dateOnly.IsChecked = true);
        // Mapping combo boxes are rebuilt after kind and bar stamp are set. Suggested columns are
        // then applied only if they exist in the inferred column list.
        BuildMappings();
        foreach (var pair in result.Mapping) if (map.TryGetValue(pair.Key, out var choice) && inferredColumns.Contains(pair.Value, StringComparer.Ordinal))
            SetAutomatic(choice, () => choice.SelectedItem = pair.Value);
        // Only Certain and Suggested fields are listed as evidence: seven for bars, six otherwise,
        // plus up to five issues.
        var activeFields = result.Fields.Where(field => field.Confidence.ToString() is "Certain" or "Suggested").Select(field => field.Field + ": " + field.Evidence);
        var details = activeFields.Take(result.Kind == DataKind.Bar ? 7 : 6);
        inferenceNote.Text = string.Join("\n", assumptions) + (assumptions.Count > 0 ? "\n" : "") + "Detected · " + string.Join(" · ", details) + (result.Issues.Length != 0 ? "\nReview: " + string.Join(" ", result.Issues.Take(5)) : "") + "\nSuggestions use a bounded sample. Your edits are retained; Import validates the complete file.";
        UpdateApplicableFields();
        // Refreshes any visible errors against the new values.
        if (validationMessages.Count > 0) RefreshValidation();
    }

    /// <summary>Automation/test hook for the Close button.</summary>
    public Button CloseButton { get; } = new() { Content = "Close", Margin = new Thickness(0, 0, 8, 0) };
    /// <summary>
    /// Hidden until an operation is running; see UpdateOperationActions.
    /// </summary>
    public Button CancelOperationButton { get; } = new() { Content = "Cancel operation", Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed };
    public bool IsOperationActive => busy;
    /// <summary>The operation currently running, including dialog-owned validation and publish.</summary>
    public Task? OperationTask { get; private set; }

    /// <summary>
    /// The close button works only when idle. Closing is cancelled while busy. Button states are
    /// set once the window handle exists.
    /// </summary>
    private void InitializeOperationLifecycle() {
        AutomationProperties.SetAutomationId(CloseButton, "ImportClose");
        AutomationProperties.SetAutomationId(CancelOperationButton, "ImportCancel");
        CloseButton.Click += (_, _) => { if (!busy) Close(); };
        CancelOperationButton.Click += async (_, _) => await CancelOperationAsync();
        Closing += OnOperationClosing;
        SourceInitialized += (_, _) => UpdateOperationActions();
    }

    /// <summary>
    /// Blocks closing during an operation, so cleanup can finish, and explains why in the status
    /// area.
    /// </summary>
    private void OnOperationClosing(object? sender, CancelEventArgs args) {
        if (!busy) return;
        args.Cancel = true;
        status.Text = cancellation?.IsCancellationRequested == true
            ? "Cancellation is in progress. Wait for cleanup before closing this window."
            : "An import operation is active. Use Cancel operation and wait for cleanup before closing this window.";
    }

    /// <summary>
    /// Must run on the dispatcher thread. It cancels the operation and any inference, then waits
    /// for the operation, ignoring its exception because the operation already reported it.
    /// </summary>
    public async Task CancelOperationAsync() {
        Dispatcher.VerifyAccess();
        if (cancellation is null) return;
        CancelOperationButton.IsEnabled = false;
        status.Text = "Cancelling the import operation and cleaning temporary files…";
        cancellation.Cancel(); inferenceCancellation?.Cancel();
        var pending = OperationTask;
        if (pending is not null) {
            try { await pending; }
            catch (Exception) { }
        }
    }

    /// <summary>Single owner for dialog cancellation/busy state; success-only actions cannot run after failure or cancellation.</summary>
    private Task RunOwnedOperationAsync(Func<Task> action, bool closeAfterSuccess) {
        Dispatcher.VerifyAccess();
        if (closed) throw new InvalidOperationException("The import window is closed.");
        if (busy) throw new InvalidOperationException("Wait for the active import operation or cancel it first.");
        return OperationTask = RunOwnedOperationCoreAsync(action, closeAfterSuccess);
    }

    /// <summary>
    /// Each operation gets its own cancellation source. Closing happens only after the busy state
    /// is cleared, because the closing handler refuses to close while busy.
    /// </summary>
    private async Task RunOwnedOperationCoreAsync(Func<Task> action, bool closeAfterSuccess) {
        var ownedCancellation = new CancellationTokenSource();
        try {
            cancellation = ownedCancellation;
            busy = true; UpdateOperationActions();
            var shouldClose = false;
            // shouldClose is set only after the action completes, so a failure or cancellation
            // never closes the window.
            try { await action(); shouldClose = closeAfterSuccess; }
            catch (OperationCanceledException) when (ownedCancellation.IsCancellationRequested) {
                InvalidateApproval();
                status.Text = closeAfterSuccess && ImportedDataset is not null
                    ? "The dataset was saved. Catalog refresh was cancelled; use Refresh catalog to view it."
                    : "Import operation cancelled. Cleanup is complete; no dataset was published. You can retry or close this window.";
                throw;
            }
            catch (Exception error) {
                InvalidateApproval(); ExplainParserError(error);
                // If a publish saved the dataset but the refresh then failed, the message warns
                // against importing the same data again.
                if (closeAfterSuccess && ImportedDataset is not null)
                    ErrorPresentation.ShowMessage(status, "The dataset was saved, but catalog refresh failed.", "Use Refresh catalog to view the saved dataset. Do not import it again.", ErrorContext.Import, "Refresh imported dataset");
                else ErrorPresentation.Show(status, error, ErrorContext.Import, "Import data");
                throw;
            }
            finally {
                // Clears busy state and focuses the first invalid field, unless the window has
                // already closed.
                cancellation = null; busy = false; if (!closed) { UpdateOperationActions(); if (validationMessages.Count > 0) FocusInvalid(validationMessages.Keys.First()); }
            }
            if (shouldClose && !closed) Close();
        }
        finally { ownedCancellation?.Dispose(); }
    }

    /// <summary>
    /// Import is enabled only when idle, before any dataset has been saved, and when the source
    /// path exists as a file.
    /// </summary>
    private void UpdateOperationActions() {
        inspect.IsEnabled = previewButton.IsEnabled = !busy; importButton.IsEnabled = !busy && ImportedDataset is null && File.Exists(source.Text);
        CloseButton.IsEnabled = !busy; OwnedWindowCloseButton.Enable(this, !busy);
        CancelOperationButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Disabled again once cancellation has been requested, so a second cancel cannot be
        // issued.
        CancelOperationButton.IsEnabled = busy && cancellation?.IsCancellationRequested != true;
        nativeFields.IsEnabled = !busy;
        if (sourceBrowse is not null) sourceBrowse.IsEnabled = !busy;
    }

    /// <summary>
    /// Only edits to timestamp-related fields can resolve a parser diagnostic, so only those clear
    /// it.
    /// </summary>
    private void ClearChangedParserErrors(string id) {
        if (TimestampDependencies.Contains(id)) ClearParserErrors();
    }

    /// <summary>
    /// Removes errors only from fields whose automation ID carries a parser diagnostic, then
    /// forgets all parser diagnostics.
    /// </summary>
    private void ClearParserErrors() {
        foreach (var field in validationMessages.Keys.Where(field => parserErrors.ContainsKey(AutomationProperties.GetAutomationId(field))).ToArray()) ClearFieldError(field);
        parserErrors.Clear();
    }
    private bool IsFieldApplicable(Control field) => !applicableFields.TryGetValue(field, out var applicable) || applicable;

    /// <summary>
    /// Shows or hides fields for the chosen time mode, data kind, bar stamp and format. Hidden
    /// fields lose their errors.
    /// </summary>
    private void UpdateApplicableFields() {
        void Show(Control control, bool applicable) {
            applicableFields[control] = applicable;
            control.IsEnabled = applicable; if (fieldPanels.TryGetValue(control, out var panel)) panel.Visibility = applicable ? Visibility.Visible : Visibility.Collapsed;
            if (!applicable) ClearFieldError(control);
        }
        var barSelected = kind.SelectedItem is DataKind s && s == DataKind.Bar;
        Show(zone, timeMode.SelectedItem is TimestampMode mode && mode == TimestampMode.TimeZone);
        Show(offset, timeMode.SelectedItem is TimestampMode mode2 && mode2 == TimestampMode.FixedOffset);
        Show(barStamp, barSelected);
        Show(interval, barSelected && !(barStamp.SelectedItem is BarStamp stamp && stamp == BarStamp.ExplicitOpenClose));
        Show(fxBase, kind.SelectedItem is DataKind fx && fx == DataKind.FxRate);
        Show(archive, format == DataFormat.ZipCsv); Show(dbnId, format == DataFormat.DbnZstd);
        // Date-only applies to bars without explicit open/close whose interval parses to between
        // 86400 and 604800 seconds (one to seven days). For example, "86400" qualifies and "3600"
        // does not. The allowed number style has no sign or whitespace.
        var dateOnlyApplicable = barSelected && !(barStamp.SelectedItem is BarStamp exact && exact == BarStamp.ExplicitOpenClose) &&
            decimal.TryParse(interval.Text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var seconds) &&
            seconds is >= 86400 and <= 604800;
        // The checkbox stays visible for every bar kind but is enabled only when date-only
        // applies.
        applicableFields[dateOnly] = dateOnlyApplicable; dateOnly.IsEnabled = dateOnlyApplicable; dateOnly.Visibility = barSelected ? Visibility.Visible : Visibility.Collapsed;
        if (!dateOnlyApplicable) ClearFieldError(dateOnly);
    }

    /// <summary>
    /// Replaces all highlighted errors with those from FindErrors. If any exist, it focuses the
    /// first and throws. For example, two errors while reading gives "Review 2 highlighted fields
    /// before reading the source."
    /// </summary>
    private void ValidateApplicableFields(bool headerProbe) {
        if (mappedRequest is not null) return;
        var errors = FindErrors(headerProbe);
        ClearValidation();
        foreach (var error in errors) SetFieldError(error.Key, error.Value);
        if (errors.Count == 0) return;
        var first = errors.First(); FocusInvalid(first.Key);
        throw new InvalidOperationException($"Review {errors.Count} highlighted field{(errors.Count == 1 ? "" : "s")} before {(headerProbe ? "reading the source" : "previewing or importing")}.");
    }

    /// <summary>
    /// Re-evaluates only fields that are already highlighted, updating or clearing their messages.
    /// It does not add errors to fields that were not flagged.
    /// </summary>
    private void RefreshValidation() {
        validating = true;
        try {
            var errors = FindErrors(false);
            foreach (var field in validationMessages.Keys.ToArray())
                if (errors.TryGetValue(field, out var message)) SetFieldError(field, message);
                else ClearFieldError(field);
        } finally { validating = false; }
    }

    /// <summary>
    /// Records the message and binds the invalid theme brushes, message line and tooltip, so the
    /// error follows theme changes.
    /// </summary>
    private void SetFieldError(Control control, string message) {
        validationMessages[control] = message;
        StudioTheme.SetIsInvalid(control, true);
        StudioTheme.Bind(control, Control.BackgroundProperty, "Studio.InvalidBackground");
        StudioTheme.Bind(control, Control.ForegroundProperty, "Studio.InvalidText");
        StudioTheme.Bind(control, Control.BorderBrushProperty, "Studio.InvalidBorder");
        if (control is TextBox) StudioTheme.Bind(control, TextBoxBase.CaretBrushProperty, "Studio.InvalidText");
        if (fieldMessages.TryGetValue(control, out var messageText)) { messageText.Text = message; messageText.Visibility = Visibility.Visible; }
        control.ToolTip = message;
    }

    /// <summary>
    /// Does nothing for a field without an error. Otherwise it clears local values, so theme
    /// defaults return.
    /// </summary>
    private void ClearFieldError(Control control) {
        if (!validationMessages.Remove(control)) return;
        StudioTheme.SetIsInvalid(control, false);
        control.ClearValue(Control.BackgroundProperty); control.ClearValue(Control.ForegroundProperty);
        control.ClearValue(Control.BorderBrushProperty); control.ClearValue(FrameworkElement.ToolTipProperty);
        if (control is TextBox) control.ClearValue(TextBoxBase.CaretBrushProperty);
        if (fieldMessages.TryGetValue(control, out var messageText)) { messageText.Text = ""; messageText.Visibility = Visibility.Collapsed; }
    }

    private void ClearValidation() {
        foreach (var field in validationMessages.Keys.ToArray()) ClearFieldError(field);
    }

    /// <summary>
    /// Opens whichever expander contains the control before focusing it, so hidden fields can be
    /// seen.
    /// </summary>
    private void FocusInvalid(Control control) {
        if (map.Values.Any(choice => ReferenceEquals(choice, control))) mappingSettings.IsExpanded = true;
        if (ReferenceEquals(control, accounting) || ReferenceEquals(control, tick) || ReferenceEquals(control, quantity) || ReferenceEquals(control, multiplier) || ReferenceEquals(control, fxBase) || ReferenceEquals(control, textFormat) || ReferenceEquals(control, dateOnly) || ReferenceEquals(control, delimiter) || ReferenceEquals(control, priceBasis) || ReferenceEquals(control, vendor))
            instrumentSettings.IsExpanded = true;
        if (ReferenceEquals(control, python) || ReferenceEquals(control, bridge) || ReferenceEquals(control, dbnId)) binarySettings.IsExpanded = true;
        control.BringIntoView(); control.Focus();
    }

    /// <summary>
    /// Walks the inner-exception chain to the first timestamp input error, and attaches an
    /// explanation to the field that best matches it. Other errors, and saved requests, are left
    /// alone.
    /// </summary>
    private void ExplainParserError(Exception error) {
        if (mappedRequest is not null) return;
        for (var candidate = error; candidate is not null; candidate = candidate.InnerException) {
            if (candidate is TimestampInputException timestamp) {
                // Falls back when the natural field is hidden. For example, a time zone problem
                // with the zone box hidden is attached to the timestamp mode selector.
                var field = timestamp.Problem switch {
                    TimestampInputProblem.Offset => (Control)timeMode,
                    TimestampInputProblem.TimeZone => IsFieldApplicable(zone) ? zone : timeMode,
                    TimestampInputProblem.DateOnly => IsFieldApplicable(dateOnly) ? dateOnly : IsFieldApplicable(interval) ? interval : textFormat,
                    _ => textFormat
                };
                var message = timestamp.Problem switch {
                    TimestampInputProblem.DateOrder => "Choose DayMonthYear or MonthDayYear explicitly; an ambiguous date is never guessed.",
                    TimestampInputProblem.DateOnly => kind.SelectedItem is DataKind barKind && barKind == DataKind.Bar ? "For daily or weekly bars, declare the interval and bar stamp, then enable date-only timestamps. Intraday events require a time." : "Trade, quote and other intraday events require a time of day. Map separate Date and Time columns, or provide a complete timestamp in the source.",
                    TimestampInputProblem.EpochUnit => "Select the exact Unix seconds, milliseconds, microseconds or nanoseconds unit supplied by the vendor.",
                    TimestampInputProblem.Offset => "Match the source: ExplicitOffset requires Z or ±HH:mm; UTC, named-zone and fixed-offset modes require wall times without an offset.",
                    TimestampInputProblem.TimeZone => "Check the source zone and DST ambiguity. For ambiguous local times provide a timestamp with an explicit offset.",
                    TimestampInputProblem.Precision => "Source timestamps must be exactly representable at 100-nanosecond precision. Correct the source or use the supported binary precision-normalization option.",
                    _ => "Choose the actual source date syntax. Supported calendar forms include yyyy/MM/dd H:mm:ss, separated dates, and compact date/time columns."
                };
                // Recorded by automation ID so a later edit to a timestamp-related field can clear
                // it.
                parserErrors[AutomationProperties.GetAutomationId(field)] = message; SetFieldError(field, message); FocusInvalid(field);
                return;
            }
        }
    }

    /// <summary>
    /// Automation IDs whose edits can change how timestamps parse. Editing any of them clears stale
    /// parser diagnostics.
    /// </summary>
    private static readonly HashSet<string> TimestampDependencies = new(StringComparer.Ordinal)
        { "ImportKind", "ImportTimeMode", "ImportTextFormat", "ImportTimeZone", "ImportOffset", "ImportInterval", "ImportBarStamp", "ImportDateOnly",
          "ImportColumn_timestamp", "ImportColumn_timeOfDay", "ImportColumn_closeTimestamp", "ImportColumn_closeTimeOfDay" };
}
