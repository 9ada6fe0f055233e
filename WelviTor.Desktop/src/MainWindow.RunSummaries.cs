/*
 * Part of the main window. It builds the plain-text run summary for each workflow operation, marks
 * and restores invalid form fields, blocks closing while an owned data dialog is busy, and
 * provides helpers for grid columns, metrics and parsing. DescribeWorkflowRun reads the editor
 * artifact, the catalog index and the per-operation form controls into a WorkflowRunSummary. When
 * reading fails, it records the exception in _workflowSummaryErrors instead of throwing.
 * RefreshWorkflowRunSummaries calls it for each operation, stores the result and copies each
 * section into that operation's text fields. MarkWorkflowField and ClearWorkflowValidation share
 * _invalidWorkflowFields, which keeps each field's pre-error tooltip so clearing can put it back.
 */
using System.Data.Common;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using WelviTor.Activation;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Distribution;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using WelviTor.Strategies;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    static readonly Brush Navy = new SolidColorBrush(Color.FromRgb(25, 42, 64));
    static readonly Brush Teal = new SolidColorBrush(Color.FromRgb(0, 111, 119));
    static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(90, 105, 120));
    static readonly Brush Line = new SolidColorBrush(Color.FromRgb(212, 222, 230));
    static readonly Brush Surface = new SolidColorBrush(Color.FromRgb(244, 247, 249));
    /// <summary>
    /// Copies the protocol serializer settings and adds indented output, so writes through this
    /// instance are human-readable without changing the shared options.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(Protocol.JsonOptions) { WriteIndented = true };

    void OnEditorTextChanged(object? sender, TextChangedEventArgs e) => UpdateSource();

    /// <summary>
    /// A filter change goes through the same source rebuild as an editor edit.
    /// </summary>
    void OnExplorerFilterChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateSource();
    }

    /// <summary>
    /// The stored startup task restores the editor draft before anything else. It then loads the
    /// catalog and the runs list concurrently. Bundled strategies are prepared only when the flag
    /// is set and the window has not started closing by that point.
    /// </summary>
    void OnLoaded(object? sender, RoutedEventArgs e)
    {
        StartupTask = UiAsync(async () =>
        {
            await RestoreEditorDraftAsync();
            await Task.WhenAll(LoadStartupCatalogAsync(), RefreshRunsAsync());
            if (_prepareBundledStrategiesAtStartup && !_closing)
                await PrepareBundledStrategiesAsync();
        });
    }

    /// <summary>
    /// Unsubscribing here stops later session changes from calling back into a closed window.
    /// </summary>
    void OnClosed(object? sender, EventArgs e)
    {
        _ownerWindowClosed = true;
        _session.Changed -= OnSessionChanged;
    }

    /// <summary>
    /// Only text columns bound to FirstUtc or LastUtc are rewritten, with a header such as "First ·
    /// " plus the zone id. The binding is replaced with one that uses the time converter, and the
    /// refresh makes rows already shown re-render in the new zone.
    /// </summary>
    void ApplyDisplayTimeZone()
    {
        foreach (var column in DataGrid.Columns.OfType<DataGridTextColumn>())
        {
            if (column.Binding is not Binding { Path.Path: "FirstUtc" or "LastUtc" } binding) continue;
            column.Header = (binding.Path.Path == "FirstUtc" ? "First · " : "Last · ") + Preferences.DisplayTimeZoneId;
            column.Binding = new Binding(binding.Path.Path)
            {
                Converter = new DataDisplayTimeConverter(this)
            };
        }
        DataGrid.Items.Refresh();
    }

    /// <summary>
    /// The previous error for this operation is removed first, so a successful pass leaves no stale
    /// error. The strategy line is built outside the try so the failure summary can still show it.
    /// It shows the first 12 hex characters of the source hash, or a validation notice when no
    /// artifact matches the current source.
    /// </summary>
    WorkflowRunSummary DescribeWorkflowRun(WorkflowOperation operation)
    {
        _workflowSummaryErrors.Remove(operation);
        var state = _workflowForms[operation];
        var artifact = CurrentEditorArtifact();
        var strategy = _logicalName + "\n" + StrategyTypeEditor.Text + (artifact is null ? "\nValidation required for this exact source." : "\nValidated current source · " + artifact.SourceSha256[..12]);
        var selectionAuthority = "Form values are authoritative. Run validates and snapshots these inputs.";
        try
        {
            // Any selected id missing from the catalog throws here, and the outer catch replaces
            // the whole summary.
            var datasetIds = FormDatasetIds(operation);
            var datasets = datasetIds
                .Select(id => _catalogIndex.ById.GetValueOrDefault(id) ?? throw new InvalidOperationException("Dataset is no longer available: " + id))
                .ToArray();
            var data = datasets.Length == 0
                ? "None selected"
                : string.Join("\n", datasets.Select(row => $"{row.Metadata.DisplayName} · {row.Metadata.Instrument.Symbol} · {row.Metadata.Kind}"));
            // Candidate entries with no values are dropped, so such a parameter is not varied and
            // keeps its fixed value.
            var domains = state.Candidates
                .Select(pair => new ParameterDomain(pair.Key, ReadCandidateValues(state, pair.Key)))
                .Where(domain => domain.Values.Length != 0)
                .ToArray();
            // Fixed parameters exclude every varied name. For example, candidates for Fast with
            // fields Fast and Slow leave only Slow as a fixed parameter.
            var variedNames = domains.Select(domain => domain.Name).ToHashSet(StringComparer.Ordinal);
            var parameters = state.Parameters
                .Where(pair => !variedNames.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value.Text, StringComparer.Ordinal);
            var preparedContract = artifact is null
                ? null
                : WorkflowPreparation.Requirements(_session.StrategyType, artifact.SourceSha256);
            // Without a validated artifact the list holds one fixed warning, and contract checks
            // are skipped. The preparation note is then inserted at index 0 so it always leads.
            var warnings = preparedContract is null
                ? ["Validate the exact current strategy source before running."]
                : WorkflowPreparation.Warnings(preparedContract, datasets, parameters).ToList();
            warnings.Insert(0, WorkflowPreparationNote(operation));

            // A null range means all selected history. The text states the start as inclusive and
            // the end as exclusive.
            var range = ReadWorkflowDateRange(operation);
            var effective = range is null
                ? "All selected history"
                : $"From {FormatDisplayTime(range.Start, "yyyy-MM-dd HH:mm:ss zzz")} (inclusive)\nTo {FormatDisplayTime(range.End, "yyyy-MM-dd HH:mm:ss zzz")} (exclusive)";
            effective += "\nDate To includes the whole selected day. Date/time bounds are exact. Display zone: " + Preferences.DisplayTimeZoneId;
            if (datasets.Length != 0)
            {
                // Coverage runs from the earliest first event to the latest last event across all
                // selected datasets, not per dataset.
                effective += "\nData coverage: " + FormatDisplayTime(datasets.Min(row => row.Events.FirstUtc), "yyyy-MM-dd HH:mm:ss zzz") +
                    " → " + FormatDisplayTime(datasets.Max(row => row.Events.LastUtc), "yyyy-MM-dd HH:mm:ss zzz");
            }

            var currency = _currency.Text;
            var account = $"Initial cash: {_initialCash.Text} {currency}\nCommission per fill: {_commission.Text} {currency}\nMargin: {_marketMarginSelectors[operation].SelectedItem?.ToString() ?? "Not selected"}";
            var modes = FormExecutionModes(operation);
            string execution;
            InstrumentConfig[] instruments;
            // Instrument resolution and the per-symbol increment and time-zone parsing are caught
            // locally for these two exception types. A failure then degrades only the execution
            // section and adds its message to the warnings. Other exception types reach the outer
            // catch.
            try
            {
                instruments = WorkflowDatasetSelection.ResolveInstruments(datasets, modes);
                execution = string.Join("\n", instruments.Select(item =>
                    $"{item.Symbol}: {item.ExecutionFeedMode} · tick {WorkflowForms.ParseInstrumentIncrement(WorkflowPriceTickEditor(operation, item.Symbol).Text, "Price tick size")?.ToString(CultureInfo.InvariantCulture) ?? "not set"} · quantity step {WorkflowForms.ParseInstrumentIncrement(WorkflowQuantityStepEditor(operation, item.Symbol).Text, "Quantity step")?.ToString(CultureInfo.InvariantCulture) ?? "not set"}" +
                    (item.PipSize is { } pip ? " · pip size " + pip.ToString(CultureInfo.InvariantCulture) : "") +
                    " · exchange zone " + (WorkflowForms.ParseExchangeTimeZone(WorkflowExchangeTimeZoneEditor(operation, item.Symbol).Text) ?? "unspecified")));
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                execution = "Execution feed needs selection";
                warnings.Add(ex.Message);
            }
            // Liquidity, fill, FX-age, policy and equity lines are appended in both branches. A
            // blank FX age field reads as having no explicit maximum.
            execution += $"\nLiquidity: {_liquidity.SelectedItem?.ToString() ?? "Not selected"}\n" +
                (_currentQuoteChoices[operation].IsChecked == true ? "Market orders: current Quote Ask for Buy / Bid for Sell. Other orders and feeds use later observations." : "Fills use subsequent eligible observations.") +
                "\nFX age: " + (state.Fields["FxMaximumAgeSeconds"].Text.Length == 0 ? "No explicit maximum age" : state.Fields["FxMaximumAgeSeconds"].Text + " seconds") +
                "\nCalendar/accounting policy: " + (_marketRulesForms[operation].EnabledChoice.IsChecked == true ? "Explicit supplied policy" : "No explicit calendar/funding policy") +
                "\nEquity capture: " + (_equityCaptureChoices[operation].IsChecked == true ? "On" : "Off");

            // Ordinal sorting keeps the parameter listing stable between refreshes.
            var parameterText = parameters.Count == 0
                ? "No fixed parameters"
                : string.Join("\n", parameters.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + " = " + pair.Value));
            // Each candidate domain shows its values and its count, for example "Fast = [5, 10]
            // (2)".
            if (domains.Length != 0)
                parameterText += "\nCandidates: " + string.Join(" · ", domains.Select(domain => domain.Name + " = [" + string.Join(", ", domain.Values) + "] (" + domain.Values.Length + ")"));
            // Search settings appear only for Optimize.
            if (operation == WorkflowOperation.Optimize)
                parameterText += "\nSearch: " + _searchMethods[operation].SelectedItem?.ToString() + "; maximum evaluations " + state.Fields["MaximumEvaluations"].Text;

            // Only market datasets are compared with the account currency.
            if (datasets.Where(WorkflowPreparation.IsMarket).Any(row => row.Metadata.Instrument.Currency != currency))
                warnings.Add("Selected instrument currency differs from account currency. Provide the required FX inputs; no conversion rate is inferred.");
            if (_commission.Text is "0")
                warnings.Add("Commission is zero. It is the current research assumption, not an inferred broker tariff.");
            if (_liquidity.SelectedItem?.ToString() == "Unbounded")
                warnings.Add("Unbounded liquidity does not constrain fills to observed size.");
            // Duplicate warnings are removed with ordinal comparison and joined with blank lines
            // between them.
            return new WorkflowRunSummary(selectionAuthority, strategy, data, effective, account, execution, parameterText, string.Join("\n\n", warnings.Distinct(StringComparer.Ordinal)));
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or InvalidOperationException or ArgumentException or FormatException or OverflowException)
        {
            // The exception is kept for RefreshWorkflowRunSummaries to present. The dependent
            // sections show a dash and the warning section shows the exception message.
            _workflowSummaryErrors[operation] = exception;
            return new WorkflowRunSummary(
                selectionAuthority,
                strategy,
                "Unavailable until the authoritative inputs are valid",
                "—", "—", "—", "—", exception.Message);
        }
    }

    /// <summary>
    /// For every operation that has summary fields, this recomputes the summary and rewrites all
    /// eight sections.
    /// </summary>
    void RefreshWorkflowRunSummaries()
    {
        foreach (var (operation, fields) in _workflowSummaryFields)
        {
            var summary = DescribeWorkflowRun(operation);
            _workflowSummaries[operation] = summary;
            // The readiness text only reflects the run button's current enabled state; nothing
            // here enables or disables it.
            _workflowSummaryReadiness[operation].Text = _workflowRunButtons[operation].IsEnabled
                ? "Review inputs · nothing runs until you choose Run"
                : "Needs data selection or current strategy validation";
            foreach (var (name, value) in new[]
                     {
                         ("Authority", summary.Authority), ("Strategy", summary.Strategy), ("Data", summary.Data),
                         ("Window", summary.Window), ("Account", summary.Account), ("Execution", summary.Execution),
                         ("Parameters", summary.Parameters), ("Warnings", summary.Warnings)
                     })
            {
                var text = fields[name];
                text.Text = value;
                // Clearing the tooltip stops an earlier error presentation from lingering after
                // the input becomes valid.
                text.ToolTip = null;
            }
            // The error presentation is applied after the plain text, so it takes over the
            // warnings field. Optimize uses the optimization-input context and other operations
            // use the validation-input context.
            if (_workflowSummaryErrors.TryGetValue(operation, out var error))
                ErrorPresentation.Show(fields["Warnings"], error, operation == WorkflowOperation.Optimize ? ErrorContext.OptimizationInput : ErrorContext.ValidationInput, "Review the authoritative workflow inputs");
        }
    }

    /// <summary>
    /// Clearing the local values lets each field fall back to its style. The saved tooltip is then
    /// restored and the map emptied, so a second call does nothing.
    /// </summary>
    void ClearWorkflowValidation()
    {
        foreach (var (field, original) in _invalidWorkflowFields)
        {
            StudioTheme.SetIsInvalid(field, false);
            field.ClearValue(Control.BackgroundProperty);
            field.ClearValue(Control.ForegroundProperty);
            field.ClearValue(Control.BorderBrushProperty);
            field.ToolTip = original;
        }
        _invalidWorkflowFields.Clear();
    }

    /// <summary>
    /// Only the first mark records the original tooltip. Without this check, marking a field twice
    /// would save the first error message as its original tooltip.
    /// </summary>
    void MarkWorkflowField(Control field, string message)
    {
        if (!_invalidWorkflowFields.ContainsKey(field))
            _invalidWorkflowFields[field] = field.ToolTip;
        StudioTheme.SetIsInvalid(field, true);
        StudioTheme.Bind(field, Control.BackgroundProperty, "Studio.InvalidBackground");
        StudioTheme.Bind(field, Control.ForegroundProperty, "Studio.InvalidText");
        StudioTheme.Bind(field, Control.BorderBrushProperty, "Studio.InvalidBorder");
        field.ToolTip = message;
    }

    /// <summary>
    /// Returns true and cancels the close when any owned window that implements the dialog
    /// interface reports an active operation. Otherwise it returns false and leaves the close
    /// untouched.
    /// </summary>
    bool BlockForOwnedDataOperationClose(System.ComponentModel.CancelEventArgs args)
    {
        var busyWindow = OwnedWindows.Cast<Window>().OfType<IOwnedDataOperationDialog>().Any(window => window.IsOperationActive);
        if (!busyWindow)
            return false;

        args.Cancel = true;
        _status.Text = "A data operation is active. Use Cancel in its window and wait for cleanup before closing Studio.";
        return true;
    }

    /// <summary>
    /// The status set by the shared download path is overwritten with an import-specific message.
    /// </summary>
    internal async Task ShowImportedDatasetAsync(DatasetManifest dataset)
    {
        await ShowDownloadedDatasetAsync(dataset);
        _status.Text = "Imported " + dataset.Metadata.DisplayName + ". Catalog filters cleared to show the new dataset.";
    }

    /// <summary>
    /// A scope must be 1 to 64 characters of lowercase ASCII letters, digits or hyphens.
    /// "my-scope-1" passes, while "My" and the empty string fail.
    /// </summary>
    internal static bool IsValidScope(string scope) =>
        scope.Length is >= 1 and <= 64 && scope.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

    /// <summary>
    /// The checks run in order: declared metadata wins, then a box tagged as an observed estimate,
    /// then any non-blank text (reported as "your value" when edited and "saved value" otherwise),
    /// else "not determined".
    /// </summary>
    internal static string DescribeValueSource(string name, TextBox box, bool declared, bool edited) =>
        name + ": " + (declared
            ? "dataset metadata"
            : object.Equals(box.Tag, "observed-estimate")
                ? "estimated from observed data"
                : !string.IsNullOrWhiteSpace(box.Text)
                    ? edited ? "your value" : "saved value"
                    : "not determined");

    void OnImportJpxTickReferencesClick(object? sender, RoutedEventArgs e) => ImportJpxTickReferences();

    void OnWorkflowInputTextChanged(object? sender, TextChangedEventArgs e) => RefreshWorkflowPresentation();

    void OnWorkflowRangeTextChanged(object? sender, TextChangedEventArgs e) => RefreshWorkflowPresentation();

    /// <summary>
    /// Parses with the invariant culture, where NumberStyles.Number accepts group separators and a
    /// sign. "1,000.5" gives 1000.5, while "0", "-2" and unparsable text give null.
    /// </summary>
    internal static decimal? ParsePositiveDecimal(string text) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;

    /// <summary>
    /// The column starts as star-sized by weight, with a minimum width chosen by heading. A help
    /// path binds the cell tooltip to that row property, and null values display as an em dash.
    /// </summary>
    void AddOutcomeColumn(string heading, string display, string sort, double weight, string? format = null, string? help = null)
    {
        var style = new Style(typeof(TextBlock), DataGridTextColumn.DefaultElementStyle);
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0)));
        if (help is not null)
            style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding(help)));
        var column = new DataGridTextColumn
        {
            Header = heading,
            Binding = new Binding(display) { StringFormat = format, TargetNullValue = "—" },
            SortMemberPath = sort,
            CanUserSort = true,
            Width = new DataGridLength(weight, DataGridLengthUnitType.Star),
            MinWidth = heading switch
            {
                "Date" => 168,
                "Strategy name" => 108,
                "Time elapsed" => 102,
                "# of Trades" => 88,
                "Sharpe ratio" => 90,
                "DD %" or "Profit %" => 62,
                _ => 70
            },
            ElementStyle = style
        };
        // SortDirection only sets the column's sort indicator; it does not reorder the items.
        if (sort == "CompletedUtc")
            column.SortDirection = System.ComponentModel.ListSortDirection.Descending;
        // Date and Strategy name switch to auto width. For Date, this also replaces the 168
        // minimum from the switch with 150.
        if (heading == "Date")
        {
            column.Width = DataGridLength.Auto;
            column.MinWidth = 150;
        }
        if (heading == "Strategy name")
        {
            column.Width = DataGridLength.Auto;
            column.MaxWidth = 280;
        }
        OutcomesGrid.Columns.Add(column);
    }

    /// <summary>
    /// Formats with two decimals and invariant grouping, so 1234.5 with "USD" shows "1,234.50 USD".
    /// A null amount shows a dash.
    /// </summary>
    void AddMoneyMetric(string heading, decimal? amount, string? currency)
    {
        var text = amount is { } value
            ? value.ToString("N2", CultureInfo.InvariantCulture) + " " + currency
            : "—";
        Metric(heading, text, null);
    }

    /// <summary>
    /// An unknown key is ignored. Values convert with the invariant culture, so 0.5m becomes "0.5".
    /// </summary>
    static void SetFormField(WorkflowFormControls state, string key, object value)
    {
        if (state.Fields.TryGetValue(key, out var box))
            box.Text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// The "O" format keeps full precision and the offset, so the text parses back to the same
    /// value.
    /// </summary>
    internal static string FormatRoundTrip(DateTimeOffset value) => value.ToString("O", CultureInfo.InvariantCulture);
}
