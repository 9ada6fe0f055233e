/*
 * Shows licence activation status, switches the studio theme and styles the navigation buttons. It
 * also fills in the workflow account currency from the selected market data and runs Databento
 * batch imports through a single owned window. It builds the bundled strategy catalog, starts
 * preparing it, and publishes a prepared parameter schema to the editor. Catalog entries are
 * matched to the editor by exact source text, logical name and strategy type. Preparation is a
 * single shared task, and its outcome is read back from the session's BundledStrategies state to
 * update the status text and button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Shapes;
using System.Data;
using Microsoft.Win32;
using WelviTor.Activation;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Execution;
using WelviTor.Studio;
using WelviTor.Workspace;
using WelviTor.Research;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Copies the status into the activation labels and returns the same object, so it can serve as
    /// the Func&lt;ActivationStatus&gt; passed to RunActivationAction. The publisher line comes
    /// from the issuers reported by _activation; an empty list produces the preview wording
    /// instead.
    /// </summary>
    private ActivationStatus ShowActivation(ActivationStatus status)
    {
        CurrentActivationStatus = status;
        _activationState.Text = status.IsLicensed ? "Signed licence verified" : status.State.ToString();
        _activationDetail.Text = status.Message;
        // The format appends the literal text UTC and does no time zone conversion of the stored
        // values.
        _activationIdentity.Text = status.IsLicensed
            ? $"Licensed to {status.LicensedTo}\nLicence {status.LicenseId}\nValid from {status.NotBeforeUtc:yyyy-MM-dd HH:mm 'UTC'} through {status.ExpiresUtc:yyyy-MM-dd HH:mm 'UTC'}"
            : "This installation remains an independent preview.";
        _activationFeatures.Text = status.Features.Length == 0
            ? "No licensed features are asserted."
            : "Licensed features: " + string.Join(", ", status.Features);
        var issuers = _activation.GetTrustedIssuers();
        _activationPublisher.Text = issuers.Count == 0
            ? "Publisher trust: no production issuer is embedded in this preview. Importing a licence cannot add a trusted issuer."
            : "Publisher trust: " + string.Join(", ", issuers.Select(i => i.KeyId + (i.Revoked ? " (revoked)" : "")));
        // Issuer details are appended only for a licensed status with a known key id;
        // IssuerPolicyBounded chooses which of the two closing sentences is shown.
        if (status.IsLicensed && status.IssuerKeyId is not null)
            _activationPublisher.Text += $"\nVerified issuer: {status.IssuerKeyId}\nPublic-key SHA-256: {status.IssuerPublicKeySha256}" +
                (status.IssuerPolicyBounded ? "\nIssuer validity and feature policy verified." : "\nDevelopment trust supplied by the host.");
        // The null check allows this to run before the button exists; SetCurrentValue changes the
        // value without replacing a binding on the property. Removal is enabled for every state
        // except Preview.
        RemoveActivationButton?.SetCurrentValue(IsEnabledProperty, status.State != ActivationState.Preview);
        return status;
    }

    /// <summary>
    /// The returned status is discarded, since the action is expected to update the display itself.
    /// Only the four listed exception types are caught; any other exception propagates to the
    /// caller.
    /// </summary>
    private void RunActivationAction(Func<ActivationStatus> action)
    {
        try { action(); }
        catch (Exception error) when (error is ActivationException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            // The sanitized message is kept for later reading, while the raw exception is passed
            // to the on-screen presentation.
            LastActivationError = ErrorRecovery.Sanitize(error.Message);
            ErrorPresentation.Show(_activationDetail, error, ErrorContext.Activation, "Licence not changed");
        }
    }
    public StudioThemeMode CurrentTheme { get; private set; }
    public ThemeSwitch ThemeSelector { get; }
    public event Action<StudioThemeMode>? ThemeChanged;
    /// <summary>
    /// Reads the saved theme from the workspace root before installing resources, so the first
    /// render already uses it. The selector is synced before its ModeRequested event is routed to
    /// ApplyTheme.
    /// </summary>
    private void InitializeAppearance()
    {
        CurrentTheme = StudioTheme.ReadPreference(_session.Options.WorkspaceRoot);
        StudioTheme.Install(this, CurrentTheme);
        ExecutionChartRendering.Install(this);
        ThemeSelector.Mode = CurrentTheme;
        ThemeSelector.ModeRequested += ApplyTheme;
    }
    /// <summary>
    /// Must run on the UI thread, because VerifyAccess throws otherwise. An out-of-range integer
    /// cast to the enum is rejected before any state changes.
    /// </summary>
    public void ApplyTheme(StudioThemeMode mode)
    {
        Dispatcher.VerifyAccess();
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        // Resources are applied first, then the selector and navigation are restyled, and
        // subscribers are notified last. Persisting comes after all of this, so a failed save
        // still leaves the new theme active for the session.
        CurrentTheme = mode; StudioTheme.Apply(this, mode); ThemeSelector.Mode = mode;
        ThemeSelector.InvalidateVisual();
        UpdateNavigationAppearance(); ThemeChanged?.Invoke(mode);
        if (!StudioTheme.WritePreference(_session.Options.WorkspaceRoot, mode))
            _status.Text = "Appearance changed for this session. The workspace preference could not be saved.";
    }
    /// <summary>
    /// The selected page gets accent-soft background, accent foreground and border, and semibold
    /// text. Other pages get a muted foreground and fixed transparent background and border.
    /// </summary>
    private void UpdateNavigationAppearance()
    {
        foreach (var (page, button) in _navigation)
        {
            bool selected = CurrentPage == page;
            if (selected) StudioTheme.Bind(button, Control.BackgroundProperty, "Studio.AccentSoft");
            else button.Background = Brushes.Transparent;
            StudioTheme.Bind(button, Control.ForegroundProperty, selected ? "Studio.Accent" : "Studio.Muted");
            if (selected) StudioTheme.Bind(button, Control.BorderBrushProperty, "Studio.Accent");
            else button.BorderBrush = Brushes.Transparent;
            button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }
    /// <summary>
    /// Matches the shared static brushes by reference, not by colour. Any other brush, including a
    /// separate instance with the same colour, maps to "Studio.Text".
    /// </summary>
    private static string BrushRole(Brush brush) => ReferenceEquals(brush, Muted) ? "Studio.Muted" : ReferenceEquals(brush, Teal) ? "Studio.Success" : ReferenceEquals(brush, Line) ? "Studio.Border" : ReferenceEquals(brush, Surface) ? "Studio.Background" : "Studio.Text";
    /// <summary>
    /// Builds a navigation row of a line icon and the page name. Icon paths are drawn in roughly an
    /// 18-unit box and scaled uniformly into 17×17; a page with no case of its own gets the final
    /// default shape.
    /// </summary>
    private static FrameworkElement NavigationContent(StudioPage page, Button button)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        string data = page switch
        {
            StudioPage.Dashboard => "M1,1 L7,1 7,7 1,7 Z M11,1 L17,1 17,7 11,7 Z M1,11 L7,11 7,17 1,17 Z M11,11 L17,11 17,17 11,17 Z",
            StudioPage.Data => "M2,2 L16,2 16,16 2,16 Z M2,7 L16,7 M7,2 L7,16 M2,12 L16,12",
            StudioPage.Strategies => "M6,3 L1,9 6,15 M12,3 L17,9 12,15 M11,1 L7,17",
            StudioPage.Backtest => "M4,2 L16,9 4,16 Z",
            StudioPage.Optimize => "M1,5 L17,5 M1,13 L17,13 M6,2 L6,8 M12,10 L12,16",
            StudioPage.Research => "M6,1 L12,1 M7,1 L7,7 2,15 Q1,17 4,17 L14,17 Q17,17 16,15 L11,7 11,1 M5,12 L13,12",
            StudioPage.Results => "M2,2 L2,16 17,16 M5,12 L8,8 11,10 16,4",
            StudioPage.Execution => "M2,5 L15,5 M12,2 L15,5 12,8 M16,13 L3,13 M6,10 L3,13 6,16",
            StudioPage.Activation => "M3,9 L7,14 16,3",
            _ => "M9,1 L11,3 14,3 15,6 17,9 15,12 14,15 11,15 9,17 7,15 4,15 3,12 1,9 3,6 4,3 7,3 Z M12,9 A3,3 0 1 1 6,9 A3,3 0 1 1 12,9"
        };
        var icon = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse(data),
            Width = 17,
            Height = 17,
            Stretch = System.Windows.Media.Stretch.Uniform,
            StrokeThickness = 1.25,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Binding the stroke to the button's Foreground makes the outline recolour whenever
        // UpdateNavigationAppearance changes the selection styling. No Fill is set, so only the
        // outline is drawn.
        icon.SetBinding(System.Windows.Shapes.Shape.StrokeProperty,
            new Binding(nameof(Foreground)) { Source = button });
        row.Children.Add(icon);
        row.Children.Add(new TextBlock { Text = page.ToString(), VerticalAlignment = VerticalAlignment.Center });
        return row;
    }
    /// <summary>
    /// Acts only on operations that have a workflow form and are currently in form mode.
    /// </summary>
    private void AutoAdjustDataCurrency(WorkflowOperation operation, IEnumerable<DatasetManifest> datasets)
    {
        if (!_workflowForms.ContainsKey(operation) || WorkflowMode(operation) != WorkflowInputMode.Form) return;
        var market = datasets.Where(WorkflowPreparation.IsMarket).ToArray();
        // The key is the market dataset ids in ordinal order joined by "|", so selecting "b" then
        // "a" gives "a|b", the same as "a" then "b". Re-selecting the same set returns early and
        // keeps any manual currency edit.
        var selectionKey = string.Join("|", market.Select(x => x.DatasetId).Order(StringComparer.Ordinal));
        if (_currencySelections.GetValueOrDefault(operation) == selectionKey) return;
        _currencySelections[operation] = selectionKey;
        var currencies = market.Select(x => x.Metadata.Instrument.Currency).Distinct(StringComparer.Ordinal).ToArray();
        // Only a single distinct currency is applied. _automaticWorkflowChange is raised around
        // the assignment and restored in finally, so change handlers can tell this edit from a
        // user edit. Zero or several currencies leave the text unchanged.
        if (currencies.Length == 1) { bool previous = _automaticWorkflowChange; _automaticWorkflowChange = true; try { _currencyUsesPreferenceDefault = false; _currency.Text = currencies[0]; } finally { _automaticWorkflowChange = previous; } }
        _currency.ToolTip = currencies.Length > 1 ? "Selected data uses several currencies. Choose an account currency and provide historical FX rates for the others." : "Follows the currency of newly selected data. Untouched initial cash follows the labelled JPY-equivalent default; custom cash and commission amounts are not converted. You can edit it for a research account using historical FX rates.";
    }

    /// <summary>
    /// Holds at most one open import window; it is cleared when that window closes.
    /// </summary>
    public DatabentoBatchWindow? BatchImportWindow { get; private set; }

    /// <summary>
    /// Refuses to start while the session is busy. If a window is already open, it is activated and
    /// returned, and the new paths are ignored.
    /// </summary>
    public DatabentoBatchWindow OpenDatabentoFiles(params string[] paths)
    {
        if (_session.IsBusy) throw new InvalidOperationException("Wait for the active operation before importing.");
        if (BatchImportWindow is not null)
        {
            BatchImportWindow.Activate();
            return BatchImportWindow;
        }
        var window = new DatabentoBatchWindow(this, paths) { Owner = this };
        BatchImportWindow = window;
        // The reference check stops the Closed event of a replaced window from clearing a newer
        // one.
        window.Closed += (_, _) => { if (ReferenceEquals(BatchImportWindow, window)) BatchImportWindow = null; };
        window.Show();
        return window;
    }

    public async Task<BatchImportResult> ImportDatabentoFilesAsync(
        string[] paths,
        IProgress<BatchImportItem>? progress = null,
        CancellationToken cancellationToken = default,
        bool refreshCatalog = true,
        CsvImportDefaults? csvDefaults = null)
    {
        csvDefaults ??= Preferences.MissingCsvImportDefaults();
        BinaryImportOptions? options = null;
        // Binary import options are resolved only when at least one path ends in .dbn.zst or
        // .parquet, compared without case; CSV-only batches pass null.
        if (paths.Any(x => x.EndsWith(".dbn.zst", StringComparison.OrdinalIgnoreCase) ||
                           x.EndsWith(".parquet", StringComparison.OrdinalIgnoreCase)))
        {
            options = BundledImportReader.TryResolve(null);
            if (options is null)
            {
                // Without a bundled reader, the bridge script and its file hash are used with a
                // Python path. The environment variable takes priority over discovery.
                var bridge = ImportDataWindow.FindBridge();
                options = new BinaryImportOptions(
                    Environment.GetEnvironmentVariable("WELVITOR_IMPORT_PYTHON") ?? ImportDataWindow.DiscoverPython(),
                    bridge, BinaryImport.FileHash(bridge), null, false);
            }
        }
        var result = await Track(_session.ImportFilesAsync(paths, options, progress, cancellationToken,
            csvDefaults: csvDefaults));
        // Callers that refresh the catalog themselves can pass false and call
        // RefreshAfterBatchImportAsync later.
        if (refreshCatalog) await RefreshAfterBatchImportAsync(result);
        return result;
    }

    public async Task RefreshAfterBatchImportAsync(BatchImportResult result)
    {
        await IncludeImportedDatasetsAsync(result.Items.SelectMany(x => x.Datasets));
        var imported = result.Items.SelectMany(x => x.Datasets).Select(x => x.DatasetId)
            .Distinct(StringComparer.Ordinal).ToArray();
        // Up to 256 distinct ids are all selected. With more, only the first is selected; for
        // example, 300 imported datasets select imported[0].
        if (imported.Length != 0) SelectDatasets(imported.Length <= 256 ? imported : [imported[0]]);
    }

    public Button PrepareBundledStrategiesButton { get; }
    public string BundledStrategyStatusText => _bundledStrategyStatus.Text;
    public Task StartupTask { get; private set; } = Task.CompletedTask;
    public Task<BundledStrategyPreparation> BundledStrategyPreparationTask => _bundledPreparationTask!;

    /// <summary>
    /// Builds a new list on each call: library samples, then starter templates, then the blank
    /// template last.
    /// </summary>
    public static IReadOnlyList<BundledStrategySource> BundledStrategyCatalog()
    {
        var sources = new List<BundledStrategySource>();
        sources.AddRange(StrategyLibraryStore.OriginalSamples().Concat(StrategyLibraryStore.StarterTemplates())
            .Select(x => new BundledStrategySource(
                x.Id, x.Name, x.SourceText, x.LogicalName, x.StrategyType)));
        sources.Add(
            new BundledStrategySource(
                "template-blank-strategy",
                "Blank new strategy",
                """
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

                """.Replace("\r\n", "\n"),
                NewStrategyFileName,
                NewStrategyType));
        // Returns an array copy, so callers cannot add to the catalog.
        return [.. sources];
    }

    private FrameworkElement BuildBundledStrategiesCard()
    {
        var panel = new StackPanel();
        panel.Children.Add(
            Label("Bundled strategies", 17, FontWeights.SemiBold));
        IntegrationControls.Identify(_bundledStrategyStatus, "BundledStrategyPreparationStatus");
        panel.Children.Add(ErrorPresentation.Wrap(_bundledStrategyStatus, "BundledStrategyPreparationStatus"));
        PrepareBundledStrategiesButton.HorizontalAlignment = HorizontalAlignment.Left; PrepareBundledStrategiesButton.Margin = new Thickness(0, 10, 0, 0); IntegrationControls.Identify(PrepareBundledStrategiesButton, "PrepareBundledStrategies");
        // The click is routed through UiAsync, and PrepareBundledStrategiesAsync returns the
        // running task instead of starting a second one.
        PrepareBundledStrategiesButton.Click += async (_, _) => await UiAsync(async () => await PrepareBundledStrategiesAsync());
        panel.Children.Add(PrepareBundledStrategiesButton);
        // Sets the initial text and button state from the session before the card is shown.
        UpdateBundledStrategyPresentation();
        var card = (FrameworkElement)Card(panel, 18); card.Margin = new Thickness(0,14,0,0); return card;
    }
    /// <summary>
    /// Single-flight: while a preparation is unfinished, every caller receives the same task. Once
    /// it has completed, failed or been cancelled, the next call starts a new run.
    /// </summary>
    public Task<BundledStrategyPreparation> PrepareBundledStrategiesAsync()
    {
        if (_bundledPreparationTask is { IsCompleted: false }) return _bundledPreparationTask;
        _bundledPreparationTask = PrepareBundledStrategiesCoreAsync();
        return _bundledPreparationTask;
    }

    private async Task<BundledStrategyPreparation> PrepareBundledStrategiesCoreAsync()
    {
        // Pending editor diagnostics are cancelled before preparation replaces the session's
        // validated state.
        _editorDiagnostics?.Cancel();
        try
        {
            return await Track(_session.PrepareBundledStrategiesAsync(BundledStrategyCatalog()));
        }
        finally
        {
            // Runs even if preparation throws or is cancelled, so the editor schema, card text and
            // session status always reflect what was saved. Passing null makes the publisher look
            // up the prepared source itself.
            PublishPreparedEditorSchema(null);
            UpdateBundledStrategyPresentation(); UpdateSessionStatus();
        }
    }

    private void UpdateBundledStrategyPresentation()
    {
        var data = _session.BundledStrategies;
        // "not_started" and any unlisted state fall to the default text, whose wording depends on
        // whether preparation is scheduled at startup.
        _bundledStrategyStatus.Text = data.State switch
        {
            "ready" => $"{data.Ready} bundled strategies validated and ready. Choose an example from the Strategy library, New strategy or an Execution strategy chooser.",
            "preparing" => $"Preparing bundled strategies: {data.Ready}/{data.Total} ready · {data.ParallelWorkers} parallel workers · {data.CurrentName}. You can cancel using Cancel task.",
            "cancelled" => $"Preparation stopped with {data.Ready}/{data.Total} strategies ready. Completed validations are saved; retry to prepare the remaining examples.",
            "incomplete" => $"{data.Ready}/{data.Total} bundled strategies are ready. Review the issue below, then retry preparation.",
            _ => _prepareBundledStrategiesAtStartup
                ? "The bundled examples will be validated automatically after startup checks. Your source and execution account settings are retained."
                : "Prepare the bundled examples once to make their verified versions available in this workspace."
        };
        // At most three issues and three retained names are appended, to keep the card short.
        if (data.Issues.Length != 0) _bundledStrategyStatus.Text += "\n" + string.Join("\n", data.Issues.Take(3));
        if (data.RetainedNames.Length != 0) _bundledStrategyStatus.Text += "\n" + string.Join("\n", data.RetainedNames.Take(3)) + " Opening the source under a different filename requires explicit validation.";
        PrepareBundledStrategiesButton.Content = data.State == "not_started" ? "Prepare bundled strategies" : "Retry sample preparation";
        // The button is hidden while ready or preparing. It is labelled "Prepare" only before the
        // first run, and "Retry" after cancelled or incomplete runs.
        PrepareBundledStrategiesButton.Visibility = data.State is "ready" or "preparing" ? Visibility.Collapsed : Visibility.Visible;
        PrepareBundledStrategiesButton.IsEnabled = !_session.IsBusy && !_closing;
    }

    /// <summary>
    /// Succeeds only when the editor exactly matches a catalog entry in source, logical name and
    /// strategy type, and the session has a prepared copy to adopt. A null result from the session
    /// means there is none, and false is returned.
    /// </summary>
    private bool AdoptPreparedBundledEditor()
    {
        bool bundled = BundledStrategyCatalog().Any(x => x.SourceText == SourceEditor.Text &&
            x.LogicalName == _logicalName && x.StrategyType == StrategyTypeEditor.Text);
        if (!bundled) return false;
        var prepared = _session.TryAdoptPreparedStrategy(SourceEditor.Text, _logicalName, StrategyTypeEditor.Text);
        if (prepared is null) return false;
        PublishPreparedEditorSchema(prepared);
        return true;
    }

    private void PublishPreparedEditorSchema(ExecutionStrategySource? source = null)
    {
        var artifact = _session.ValidatedArtifact;
        // Returns without change unless there is a validated artifact and the session's source,
        // name and type equal the editor's, with the editor also matching a bundled entry. This
        // keeps a prepared schema off edited or non-bundled code.
        if (artifact is null || _session.SourceText != SourceEditor.Text ||
            _session.LogicalName != _logicalName || _session.StrategyType != StrategyTypeEditor.Text ||
            !BundledStrategyCatalog().Any(x => x.SourceText == SourceEditor.Text &&
                x.LogicalName == _logicalName && x.StrategyType == StrategyTypeEditor.Text)) return;
        // When no source is supplied, it is found among the execution strategies by the same
        // artifact and exact text, name and type.
        source ??= _session.GetExecutionStrategies()
            .FirstOrDefault(x => x.Artifact == artifact && x.SourceText == SourceEditor.Text &&
                x.LogicalName == _logicalName && x.StrategyType == StrategyTypeEditor.Text);
        if (source is null) return;
        _editorDiagnostics?.Cancel();
        // Records the current editor revision as already diagnosed, so the cancelled live check is
        // not treated as still pending for this text.
        _explicitDiagnosticRevision = _editorRevision;
        // The declared and workflow schemas are both set from the one verified schema, so the
        // editor and the workflow form show the same parameters.
        SetDeclaredParameterSchema(source.ParameterSchema);
        SetWorkflowParameterSchema(source.ParameterSchema);
        _liveCompilerStatus.Text = "Validated · prepared source ready";
        _diagnosticFixHint.Text =
            "This exact source and its parameter schema were verified. Editing the code requires validation again.";
        UpdateSessionStatus();
    }
}
