/*
 * Shows offline trade, quote and bar datasets as a chart with optional indicators, letting the
 * user pick a dataset, timeframe, UTC range and week/month calendar. Catalog reads and chart loads
 * run on the thread pool, and their results return to the UI thread. There the version counters
 * _version and _catalogVersion drop any result that a newer request has replaced, so the latest
 * request wins. Every background task is tracked in _loads with its cancellation source in
 * _loadCancellations, so closing can cancel it and wait for it. Selection handlers are gated by
 * _updating, _initialized and _closing, so programmatic selection changes do not start extra
 * loads.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Studio;

namespace WelviTor.Desktop;

/// <summary>Independent read-only OHLCV inspection window.</summary>
public sealed class ChartWindow : Window
{
    private readonly StudioSession _session;
    private readonly ChartService _service;
    /// <summary>
    /// Dataset id to preselect on the first catalog read; if no row has a part with this id, the
    /// first choice is selected instead.
    /// </summary>
    private readonly string? _initialDatasetId;
    private readonly bool _combineDailyFiles;
    /// <summary>
    /// Used in place of reading the startup catalog, but only by the first initialization; later
    /// refreshes pass their own snapshot or null.
    /// </summary>
    private readonly DatasetManifest[]? _initialCatalog;
    /// <summary>
    /// Active indicators in plot order; each entry's position is mapped onto its block of series in
    /// the loaded document when colors are edited.
    /// </summary>
    private readonly List<IndicatorSpec> _indicators = [];
    /// <summary>
    /// Running catalog reads and chart loads; each task removes itself in its finally block, and
    /// closing waits on whatever remains.
    /// </summary>
    private readonly HashSet<Task> _loads = [];
    /// <summary>
    /// One source per running task; CancelAll cancels each, and the owning method removes and
    /// disposes its own source when the task ends.
    /// </summary>
    private readonly HashSet<CancellationTokenSource> _loadCancellations = [];
    private readonly WrapPanel _indicatorTags = new();
    private readonly TextBlock _status = Label("Loading the offline dataset catalog…", 12);
    private readonly TextBlock _source = Label("Offline historical data · verified before use", 11);
    private readonly TextBlock _readout = Label("Move over a candle to inspect values.", 11);
    private readonly ProgressBar _progress = new() { Height = 3, IsIndeterminate = true, Visibility = Visibility.Collapsed };
    private readonly Button _cancel;
    /// <summary>
    /// Source of the newest chart load, cancelled when another load starts; cleared only by the
    /// load that still owns it.
    /// </summary>
    private CancellationTokenSource? _latestCancellation;
    /// <summary>
    /// Cached so that initialization runs once, however many callers ask for it.
    /// </summary>
    private Task? _initialization;
    /// <summary>
    /// _updating suppresses selection handlers during programmatic changes, _initialized blocks
    /// loads until a catalog is shown, _closing and _closed stop UI writes, and _allowClose lets
    /// the deferred second Close pass through OnClosing.
    /// </summary>
    private bool _initialized, _updating, _closing, _closed, _allowClose;
    /// <summary>
    /// Each request claims the next number and drops its result if the field has moved on. For
    /// example, load A takes 3, a dataset change starts load B with 4, and when A finishes it sees
    /// 4, not 3, and is discarded.
    /// </summary>
    private long _version, _catalogVersion;
    private DatasetManifest[] _datasets = [];
    /// <summary>
    /// Owner whose theme and display-timezone events this window listens to; it is kept so those
    /// handlers can be removed on close or when the owner changes.
    /// </summary>
    private MainWindow? _themeOwner;
    /// <summary>
    /// Largest candle span seen per dataset id after a native bar load; it is passed to
    /// ChartCalendar.CanSelect so timeframe checks know the source bar size.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> _nativeBarSpans = [];

    public ComboBox DatasetSelector { get; }
    public ComboBox TimeframeSelector { get; }
    /// <summary>
    /// The selected zone id is sent with a request only for calendar (week/month) intervals;
    /// changing it reloads once the window is initialized.
    /// </summary>
    public ComboBox CalendarSelector { get; } = Combo("ChartCalendarTimezone");
    /// <summary>Updates the already-open chart after a single global display timezone change.</summary>
    public void SetDisplayTimeZone(TimeZoneInfo zone) => Surface.DisplayTimeZone = zone;

    /// <summary>
    /// Subscribed on the owner so a settings change updates the open chart without reloading it.
    /// </summary>
    private void DisplayPreferencesChanged(StudioPreferences preferences) =>
        SetDisplayTimeZone(preferences.DisplayTimeZone);
    public StudioThemeMode CurrentTheme => StudioTheme.GetMode(this);
    public TextBox FromUtcEditor { get; }
    public TextBox ThroughUtcEditor { get; }
    /// <summary>
    /// Assigned while Build runs in the constructor, because each picker wraps the matching text
    /// editor.
    /// </summary>
    public ChartUtcRangePicker? FromUtcPicker { get; private set; }
    public ChartUtcRangePicker? ThroughUtcPicker { get; private set; }
    /// <summary>Opens per-series color editing for one active indicator.</summary>
    public ChartColorEditorWindow CreateIndicatorColorEditor(int index)
    {
        // Indices refer to _indicators as it stands now, not to the loaded document.
        if (index < 0 || index >= _indicators.Count) throw new ArgumentOutOfRangeException(nameof(index));
        // Series positions are derived from the indicator list, so the document must have been
        // loaded with exactly that list; after an add or remove that has not finished loading, the
        // two lists differ and editing is refused.
        var loaded = Document;
        if (loaded is null || !(loaded.Request.Indicators ?? Array.Empty<IndicatorSpec>()).SequenceEqual(_indicators))
            throw new InvalidOperationException("Load this chart with its current indicators before editing colors.");
        // Bollinger and MACD each contribute three series and every other kind contributes one.
        static int Count(IndicatorSpec spec) => spec.Kind is IndicatorKind.Bollinger or IndicatorKind.Macd ? 3 : 1;
        // For example, with [SMA, Bollinger, MACD] and index 2, first = 1 + 3 = 4, and the three
        // MACD series are taken from position 4 onward.
        var first = _indicators.Take(index).Sum(Count);
        var targets = loaded.Series.Skip(first).Take(Count(_indicators[index])).SelectMany(series =>
            series.Id.EndsWith(":histogram", StringComparison.Ordinal)
                ? new[] { new ChartSeriesColorTarget(series.Id, series.Name + " · positive / zero", false), new ChartSeriesColorTarget(series.Id, series.Name + " · negative", true) }
                : new[] { new ChartSeriesColorTarget(series.Id, series.Name, false) }).ToArray();
        // The editor works on the live Surface, so color changes apply to the chart already drawn.
        return new ChartColorEditorWindow(Surface, targets, _indicators[index].Kind.ToString()) { Owner = this };
    }

    private Button IndicatorColorButton(int index, string label)
    {
        // The automation id carries the position, for example ChartIndicatorColors2, so each
        // indicator's button can be told apart.
        var button = Button("Colors", "ChartIndicatorColors" + index.ToString(System.Globalization.CultureInfo.InvariantCulture), () =>
        {
            // ShowDialog blocks until the editor closes; the stale-document refusal is reported in
            // the status line rather than escaping the click handler.
            try { CreateIndicatorColorEditor(index).ShowDialog(); }
            catch (InvalidOperationException exception) { ErrorPresentation.Show(_status, exception, ErrorContext.Chart); }
        });
        button.FontSize = 11; button.Padding = new(8, 4, 8, 4); button.Margin = new(0, 0, 12, 5);
        button.ToolTip = "Edit each plotted " + label + " series color";
        return button;
    }
    public ComboBox IndicatorSelector { get; }
    public TextBox IndicatorPeriodEditor { get; }
    public TextBox FastPeriodEditor { get; }
    public TextBox SlowPeriodEditor { get; }
    public TextBox SignalPeriodEditor { get; }
    public TextBox DeviationsEditor { get; }
    public ChartCanvas Surface { get; }
    public ChartResult? Document { get; private set; }
    public bool IsLoading { get; private set; }
    public string StatusText => _status.Text;
    public long LatestRequestVersion => _version;
    public IReadOnlyList<IndicatorSpec> ActiveIndicators => [.. _indicators];
    public IReadOnlyList<DatasetManifest> AvailableDatasets => _datasets;

    public ChartWindow(StudioSession session, string? datasetId = null, bool combineDailyFiles = true, DatasetManifest[]? knownSnapshot = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        // Chart data is read through the session's catalog.
        _service = new(session.Catalog);
        _initialDatasetId = datasetId;
        _combineDailyFiles = combineDailyFiles;
        _initialCatalog = knownSnapshot;
        ExecutionChartRendering.Install(this);
        DatasetSelector = Combo("ChartDataset");
        TimeframeSelector = Combo("ChartTimeframe");
        FromUtcEditor = Entry("ChartFromUtc");
        ThroughUtcEditor = Entry("ChartThroughUtc");
        IndicatorSelector = Combo("ChartIndicatorKind");
        IndicatorPeriodEditor = Entry("ChartIndicatorPeriod", "20");
        FastPeriodEditor = Entry("ChartMacdFast", "12");
        SlowPeriodEditor = Entry("ChartMacdSlow", "26");
        SignalPeriodEditor = Entry("ChartMacdSignal", "9");
        DeviationsEditor = Entry("ChartBollingerDeviations", "2");
        Surface = new();
        Title = "Historical chart — WelviTorer Studio independent preview";
        Width = 1360; Height = 900; MinWidth = 1040; MinHeight = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new("Segoe UI"); FontSize = 12;
        AutomationProperties.SetAutomationId(this, "ChartWindow");
        // Silver is only the starting theme; the owner's theme replaces it once the window has
        // loaded.
        StudioTheme.Install(this, StudioThemeMode.Silver);
        // Created before Build, which places this button in the command row.
        _cancel = Button("Cancel load", "ChartCancel", CancelLoad);
        _cancel.Visibility = Visibility.Collapsed;
        // Build needs the selectors and editors created above, and it assigns the pickers and the
        // timeframe template.
        Content = Build();
        Surface.ReadoutChanged += text => _readout.Text = text;
        // A new dataset clears the range and resets the timeframe to Native, since bounds or an
        // aggregate chosen for the previous source may not fit. _updating is raised so the
        // timeframe handler does not start its own load, and exactly one load follows.
        DatasetSelector.SelectionChanged += (_, _) =>
        {
            if (_updating || !_initialized || _closing)
                return;
            _updating = true;
            try
            {
                FromUtcEditor.Clear();
                ThroughUtcEditor.Clear();
                TimeframeSelector.SelectedItem = ChartInterval.Native;
                UpdateTimeframeAvailability();
            }
            finally
            {
                // Reset in finally so a failure while updating availability cannot leave every
                // selection handler muted.
                _updating = false;
            }
            LoadChartAsync();
        };
        TimeframeSelector.SelectionChanged += (_, _) => { if (!_updating && _initialized && !_closing) LoadChartAsync(); };
        // Availability is checked again when the list opens and when containers are generated,
        // because the virtualized ComboBox has no item containers to enable or disable before
        // then.
        TimeframeSelector.DropDownOpened += (_, _) => UpdateTimeframeAvailability();
        TimeframeSelector.ItemContainerGenerator.StatusChanged += (_, _) => UpdateTimeframeAvailability();
        CalendarSelector.SelectionChanged += (_, _) => { if (!_updating && _initialized && !_closing) LoadChartAsync(); };
        // The owner is attached before initialization so the catalog read can use the owner's
        // display timezone for its rows.
        Loaded += async (_, _) => { AttachOwnerTheme(); await InitializeAsync(); };
        Closing += OnClosing;
        // Unsubscribing releases this window from the owner, and raising the version makes any
        // load still running discard its result before everything is cancelled.
        Closed += (_, _) =>
        {
            if (_themeOwner is not null)
            {
                _themeOwner.ThemeChanged -= ApplyTheme;
                _themeOwner.DisplayPreferencesChanged -= DisplayPreferencesChanged;
            }
            _themeOwner = null;
            _closed = true; _version++; CancelAll();
        };
    }
    public void ApplyTheme(StudioThemeMode mode)
    {
        StudioTheme.Apply(this, mode);
        // Repaints the canvas so its drawing picks up the new theme.
        Surface.InvalidateVisual();
    }

    private void AttachOwnerTheme()
    {
        // Does nothing unless the owner is a MainWindow that is not already attached; otherwise it
        // moves the subscriptions from the old owner to the new one.
        if (Owner is not MainWindow owner || ReferenceEquals(_themeOwner, owner)) return;
        if (_themeOwner is not null)
        {
            _themeOwner.ThemeChanged -= ApplyTheme;
            _themeOwner.DisplayPreferencesChanged -= DisplayPreferencesChanged;
        }
        _themeOwner = owner;
        owner.ThemeChanged += ApplyTheme;
        owner.DisplayPreferencesChanged += DisplayPreferencesChanged;
        // Syncs the timezone and theme immediately instead of waiting for the next change event.
        SetDisplayTimeZone(owner.Preferences.DisplayTimeZone);
        ApplyTheme(owner.CurrentTheme);
    }

    private FrameworkElement Build()
    {
        // Eight rows: header, selectors, range, indicator bar, indicator tags, chart, readout and
        // footer; only the chart row is star-sized, so it takes the remaining height.
        var root = new Grid { Margin = new(24, 18, 24, 15) };
        foreach (var height in new GridLength[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            root.RowDefinitions.Add(new() { Height = height });

        var header = new DockPanel { Margin = new(0, 0, 0, 13) };
        var title = Label("Historical chart", 24, FontWeights.SemiBold); title.Margin = new(0);
        StudioTheme.Bind(title, TextBlock.ForegroundProperty, "Studio.Text");
        header.Children.Add(title);
        var badge = Label("OFFLINE RESEARCH", 10, FontWeights.SemiBold);
        StudioTheme.Bind(badge, TextBlock.ForegroundProperty, "Studio.Accent");
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        badge.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(badge);
        Add(root, header, 0);

        var selectors = new Grid { Margin = new(0, 0, 0, 9) };
        selectors.ColumnDefinitions.Add(new());
        selectors.ColumnDefinitions.Add(new() { Width = new(158) });
        selectors.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        DatasetSelector.DisplayMemberPath = nameof(DatasetChoice.Label);
        Add(selectors, Field("Dataset", DatasetSelector), 0);
        TimeframeSelector.ItemsSource = Enum.GetValues<ChartInterval>();
        TimeframeSelector.SelectedItem = ChartInterval.Native;
        // Each ChartInterval item is shown through the converter rather than by its enum name.
        var intervalTemplate = new FrameworkElementFactory(typeof(TextBlock));
        intervalTemplate.SetBinding(TextBlock.TextProperty, new Binding { Converter = new ChartIntervalLabelConverter() });
        TimeframeSelector.ItemTemplate = new() { VisualTree = intervalTemplate };
        Add(selectors, Field("Timeframe", TimeframeSelector), 0, 1);
        var zoom = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        // The two factors are reciprocal, so one zoom out followed by one zoom in returns to the
        // same scale.
        zoom.Children.Add(Button("−", "ChartZoomOut", () => Surface.Zoom(1 / 1.5)));
        zoom.Children.Add(Button("+", "ChartZoomIn", () => Surface.Zoom(1.5)));
        var auto = Button("Auto price", "ChartAutoPrice", Surface.ResetPriceScale);
        auto.ToolTip = "Restore automatic price range for visible candles without changing the time range. You can also double-click the right price scale.";
        zoom.Children.Add(auto);
        zoom.Children.Add(Button("Reset view", "ChartReset", Surface.ResetView));
        Add(selectors, zoom, 0, 2);
        Add(root, selectors, 1);

        var range = new Grid { Margin = new(0, 0, 0, 9) };
        range.ColumnDefinitions.Add(new());
        range.ColumnDefinitions.Add(new());
        range.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        FromUtcEditor.ToolTip = ThroughUtcEditor.ToolTip = "UTC ISO 8601, for example 2024-01-02T00:00:00Z. Blank means unbounded.";
        // Both pickers parse with the same Utc method that loading uses and report a syntax error
        // in the status line.
        Add(range, Field("From UTC · optional", FromUtcPicker = new(FromUtcEditor, "ChartFromUtcCalendarButton", false,
            Utc, syntax => ErrorPresentation.ShowMessage(_status, syntax, "Enter a valid UTC date/time or choose a date using the calendar, then load the range again.", ErrorContext.Chart))), 0);
        Add(range, Field("Through UTC · exclusive, optional", ThroughUtcPicker = new(ThroughUtcEditor, "ChartThroughUtcCalendarButton", true,
            Utc, syntax => ErrorPresentation.ShowMessage(_status, syntax, "Enter a valid UTC date/time or choose a date using the calendar, then load the range again.", ErrorContext.Chart))), 0, 1);
        var commands = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        commands.Children.Add(AsyncButton("Load range", "ChartLoad", () => LoadChartAsync(), true));
        // Clearing both bounds makes the request unbounded on both sides.
        commands.Children.Add(AsyncButton("All history", "ChartAllHistory", () =>
        {
            FromUtcEditor.Clear();
            ThroughUtcEditor.Clear();
            return LoadChartAsync();
        }));
        commands.Children.Add(_cancel);
        Add(range, commands, 0, 2);
        Add(root, range, 2);

        var indicatorBar = new WrapPanel { Margin = new(0, 0, 0, 5) };
        IndicatorSelector.ItemsSource = Enum.GetValues<IndicatorKind>();
        IndicatorSelector.SelectedItem = IndicatorKind.Sma;
        // The chosen string is sent as the request's calendar timezone id, but only when the
        // interval is a calendar interval.
        CalendarSelector.ItemsSource = new[] { "UTC", "Asia/Tokyo", "America/New_York", "Europe/London" };
        CalendarSelector.SelectedItem = "UTC";
        CalendarSelector.ToolTip = "Calendar for weekly and monthly boundaries (Monday weeks). Display timezone is set separately in Settings. Intraday and daily aggregation retain UTC boundaries.";
        indicatorBar.Children.Add(Field("Week / month calendar", CalendarSelector, 180));
        indicatorBar.Children.Add(Field("Indicator", IndicatorSelector, 120));
        var period = Field("Period", IndicatorPeriodEditor, 75);
        indicatorBar.Children.Add(period);
        var fast = Field("Fast", FastPeriodEditor, 70); var slow = Field("Slow", SlowPeriodEditor, 70); var signal = Field("Signal", SignalPeriodEditor, 70);
        indicatorBar.Children.Add(fast); indicatorBar.Children.Add(slow); indicatorBar.Children.Add(signal);
        var deviations = Field("Deviations", DeviationsEditor, 90);
        indicatorBar.Children.Add(deviations);
        var add = AsyncButton("Add indicator", "ChartAddIndicator", () => AddIndicatorAsync(ReadIndicator()));
        add.VerticalAlignment = VerticalAlignment.Bottom;
        indicatorBar.Children.Add(add);
        var controlsHelp = Label("Plot: wheel/drag time · Price scale: wheel zoom, drag range · Double-click for auto", 11);
        controlsHelp.VerticalAlignment = VerticalAlignment.Bottom;
        controlsHelp.Margin = new(12, 0, 0, 10);
        indicatorBar.Children.Add(controlsHelp);
        // Shows only the inputs ReadIndicator reads for the selected kind: MACD uses fast, slow
        // and signal; Bollinger adds deviations to period; every other kind uses period alone.
        void ShowIndicatorFields()
        {
            // Falls back to the enum default while nothing is selected.
            var kind = IndicatorSelector.SelectedItem is IndicatorKind value ? value : default;
            period.Visibility = kind == IndicatorKind.Macd ? Visibility.Collapsed : Visibility.Visible;
            fast.Visibility = slow.Visibility = signal.Visibility = kind == IndicatorKind.Macd ? Visibility.Visible : Visibility.Collapsed;
            deviations.Visibility = kind == IndicatorKind.Bollinger ? Visibility.Visible : Visibility.Collapsed;
        }
        IndicatorSelector.SelectionChanged += (_, _) => ShowIndicatorFields();
        // Run once so the first layout matches the preselected SMA.
        ShowIndicatorFields();
        Add(root, indicatorBar, 3);
        _indicatorTags.Margin = new(0, 0, 0, 6);
        Add(root, _indicatorTags, 4);

        var surfaceFrame = new Border { BorderThickness = new(1), CornerRadius = new(8), Child = Surface };
        StudioTheme.Bind(surfaceFrame, Border.BackgroundProperty, "Studio.ChartBackground");
        StudioTheme.Bind(surfaceFrame, Border.BorderBrushProperty, "Studio.Border");
        Add(root, surfaceFrame, 5);
        _readout.MinHeight = 34;
        _readout.MaxHeight = 44;
        _readout.Margin = new(0, 9, 0, 3);
        _readout.TextWrapping = TextWrapping.Wrap;
        Add(root, _readout, 6);

        var footer = new StackPanel();
        _source.TextWrapping = TextWrapping.Wrap;
        _source.Margin = new(0, 0, 0, 4); footer.Children.Add(_source);
        _status.TextWrapping = TextWrapping.Wrap;
        _status.Margin = new(0, 0, 0, 5);
        AutomationProperties.SetAutomationId(_status, "ChartStatus");
        footer.Children.Add(ErrorPresentation.Wrap(_status, "ChartStatus"));
        footer.Children.Add(_progress);
        Add(root, footer, 7);
        // Fills the tag row with its empty-state hint, since no indicators exist yet.
        RefreshIndicatorTags();
        return root;
    }

    /// <summary>
    /// ??= caches the first task, so the Loaded handler and any explicit caller share a single
    /// initialization.
    /// </summary>
    public Task InitializeAsync() => _initialization ??= InitializeCoreAsync();

    private async Task InitializeCoreAsync()
    {
        // A RefreshCatalogAsync started meanwhile takes a newer number, and this result is then
        // ignored.
        var catalogVersion = ++_catalogVersion;
        try
        {
            var (datasets, choices) = await ReadChartCatalogAsync(_initialCatalog);
            if (_closed || _closing || catalogVersion != _catalogVersion) return;
            _datasets = datasets;
            _updating = true;
            try
            {
                DatasetSelector.ItemsSource = choices;
                // Selects the row that has a part with the requested id, otherwise the first row,
                // or null when the catalog is empty.
                DatasetSelector.SelectedItem =
                    choices.FirstOrDefault(choice => choice.Row.Parts.Any(part => part.DatasetId == _initialDatasetId)) ??
                    choices.FirstOrDefault();
            }
            finally { _updating = false; }
            // Set after the selection so the dataset handler stayed silent; the explicit call
            // below is the only initial load.
            _initialized = true;
            if (_datasets.Length == 0)
            {
                _status.Text = "No chartable datasets yet. Install samples or import trade, quote, or OHLCV data in the Data page.";
                return;
            }
            await LoadChartAsync();
        }
        catch (Exception ex)
        {
            // Failures are reported only while the window is still open.
            if (!_closed && !_closing)
                ErrorPresentation.Show(_status, ex, ErrorContext.Chart, "Could not open the offline catalog");
        }
    }

    public Task RefreshCatalogAsync() => RefreshCatalogAsync(null);

    /// <summary>
    /// Unlike initialization, failures of the catalog read propagate to the caller. The previous
    /// selection is kept by matching its manifest id against the parts of the new rows.
    /// </summary>
    internal async Task RefreshCatalogAsync(DatasetManifest[]? knownSnapshot)
    {
        var catalogVersion = ++_catalogVersion;
        var (datasets, choices) = await ReadChartCatalogAsync(knownSnapshot);
        if (_closed || _closing || catalogVersion != _catalogVersion) return;
        var previous = DatasetSelector.SelectedItem as DatasetChoice;
        var selectedId = previous?.Manifest.DatasetId;
        var selected = choices.FirstOrDefault(choice => choice.Row.Parts.Any(part => part.DatasetId == selectedId));
        var unavailable = selectedId is not null && selected is null;
        // Only filled when the selected dataset disappeared; these are the loads that were running
        // at the moment of cancellation.
        var pending = Array.Empty<Task>();
        if (unavailable)
        {
            // Invalidate outstanding requests for a dataset the catalog no longer exposes.
            _version++;
            CancelAll();
            // Copied because each load removes itself from _loads while it is being awaited.
            pending = [.. _loads];
            Document = null;
            Surface.SetDocument(null);
            IsLoading = false;
            Busy(false);
        }
        _datasets = datasets;
        _updating = true;
        try
        {
            DatasetSelector.ItemsSource = choices;
            DatasetSelector.SelectedItem = selected;
        }
        finally { _updating = false; }
        // Also enables loading when a refresh completes before initialization did.
        _initialized = true;
        if (selected is null)
        {
            _source.Text = "Offline historical data · verified before use";
            _status.Text = choices.Length == 0
                ? "No active chartable datasets. Install samples, import data, or restore a retained dataset in Data."
                : "The previous dataset is no longer active. Choose an active dataset to continue.";
        }
        if (unavailable)
        {
            try { await Task.WhenAll(pending); }
            catch (Exception) { /* Cancelled old loads already cleared the visible busy state. */ }
            return;
        }
        // The selected logical dataset may remain while its backing parts change.
        if (selected is not null && previous is not null &&
            !selected.Row.DatasetIds.SequenceEqual(previous.Row.DatasetIds))
            await LoadChartAsync();
    }

    private async Task<(DatasetManifest[] Datasets, DatasetChoice[] Choices)> ReadChartCatalogAsync(DatasetManifest[]? knownSnapshot)
    {
        // Registered like a chart load, so CancelAll and closing can stop a catalog read too.
        var cancellation = new CancellationTokenSource();
        _loadCancellations.Add(cancellation);
        // Read on the UI thread before Task.Run; without an owner the rows are built for UTC.
        var zone = _themeOwner?.Preferences.DisplayTimeZoneId ?? "UTC";
        // Keep filesystem enumeration off the WPF dispatcher.
        var task = Task.Run(() =>
        {
            cancellation.Token.ThrowIfCancellationRequested();
            // A supplied snapshot skips LoadStartupCatalog; either way the manifests are filtered
            // to chartable kinds and sorted.
            var startup = ChartableCatalog(knownSnapshot ?? _session.Catalog.LoadStartupCatalog(null, cancellation.Token));
            var choices = CatalogViewIndex.ChartRows(startup, _combineDailyFiles, zone, cancellation.Token)
                .Select(row => new DatasetChoice(row))
                .ToArray();
            // A second check so that cancellation during row building discards the work instead of
            // returning it.
            cancellation.Token.ThrowIfCancellationRequested();
            return (startup, choices);
        }, cancellation.Token);
        // Tracked so PendingWork includes the read when the window closes.
        _loads.Add(task);
        try { return await task; }
        finally
        {
            // Runs whether the read succeeds, fails or is cancelled, so neither set keeps a
            // finished entry.
            _loads.Remove(task);
            _loadCancellations.Remove(cancellation);
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Keeps trade, quote and bar datasets only, ordered by display name with ordinal comparison so
    /// the order does not depend on the current culture.
    /// </summary>
    private static DatasetManifest[] ChartableCatalog(IEnumerable<DatasetManifest> datasets) =>
        datasets.Where(dataset => dataset.Metadata.Kind is DataKind.Trade or DataKind.Quote or DataKind.Bar)
            .OrderBy(dataset => dataset.Metadata.DisplayName, StringComparer.Ordinal).ToArray();

    /// <summary>Selects a catalog dataset by identifier after the window has been loaded.</summary>
    public void SetDataset(string datasetId)
    {
        // Matches any backing id of a row, so the id of a single part selects the combined row
        // that contains it.
        var choice = DatasetSelector.Items.OfType<DatasetChoice>()
            .FirstOrDefault(item => item.Row.DatasetIds.Contains(datasetId, StringComparer.Ordinal))
            ?? throw new ArgumentException("Dataset is not in the chartable offline catalog.", nameof(datasetId));
        // Assigning the item fires the dataset handler, which resets the range and loads once the
        // window is initialized.
        DatasetSelector.SelectedItem = choice;
    }

    /// <summary>Selects a timeframe by value, validating that it is offered by the chart UI.</summary>
    public void SetInterval(ChartInterval interval)
    {
        if (!Enum.IsDefined(interval)) throw new ArgumentOutOfRangeException(nameof(interval));
        // Rejects intervals the current source cannot render, with the reason text from
        // CanSelectInterval.
        if (!CanSelectInterval(interval, out var reason)) throw new ArgumentException(reason, nameof(interval));
        TimeframeSelector.SelectedItem = interval;
    }

    /// <summary>Whether the selected source can truthfully render the requested timeframe.</summary>
    public bool CanSelectInterval(ChartInterval interval, out string reason)
    {
        var manifest = (DatasetSelector.SelectedItem as DatasetChoice)?.Manifest;
        // The span learned from an earlier native bar load is used when known; otherwise null
        // leaves the decision to the manifest alone. The manifest itself is null while nothing is
        // selected.
        TimeSpan? source = manifest is not null && _nativeBarSpans.TryGetValue(manifest.DatasetId, out var known)
            ? known : null;
        return ChartCalendar.CanSelect(manifest, interval, out reason, source);
    }

    private void UpdateTimeframeAvailability()
    {
        foreach (var interval in Enum.GetValues<ChartInterval>())
        {
            var valid = CanSelectInterval(interval, out var reason);
            // ContainerFromItem returns null for items not yet generated; those are skipped here
            // and handled when the generator status changes.
            if (TimeframeSelector.ItemContainerGenerator.ContainerFromItem(interval) is ComboBoxItem item)
            {
                item.IsEnabled = valid; item.Opacity = valid ? 1 : .4;
                item.ToolTip = valid ? interval.ToString() : reason;
                // Lets a disabled timeframe still show why it cannot be chosen.
                ToolTipService.SetShowOnDisabled(item, true);
            }
        }
    }

    /// <summary>Launches exactly one latest-request-wins chart load and returns its document.</summary>
    public async Task<ChartResult?> LoadChartAsync()
    {
        if (_closed || _closing) return null;
        // The new version and the cancellation of the previous load come before validation, so
        // even an invalid request discards older results and clears the chart at once.
        var version = ++_version; _latestCancellation?.Cancel(); Document = null; Surface.SetDocument(null);
        ChartRequest request;
        try
        {
            if (DatasetSelector.SelectedItem is not DatasetChoice choice) throw new InvalidOperationException("Choose an offline dataset first.");
            // An incompatible interval is raised as ArgumentException so it lands in the
            // validation catch below.
            if (!CanSelectInterval((ChartInterval)TimeframeSelector.SelectedItem!, out var incompatibility)) throw new ArgumentException(incompatibility);
            var interval = (ChartInterval)TimeframeSelector.SelectedItem!;
            // The indicator list is copied so later edits do not change a request in flight; 5000
            // is the display cap on candles.
            request = new(choice.Manifest.DatasetId, interval, Utc(FromUtcEditor.Text), Utc(ThroughUtcEditor.Text), 5000, [.. _indicators],
                ChartCalendar.IsCalendar(interval) ? CalendarSelector.SelectedItem as string : null);
            // Equal bounds are rejected as well, because the through bound is exclusive and would
            // leave an empty range.
            if (request.StartUtc is not null && request.EndUtc is not null && request.StartUtc >= request.EndUtc)
                throw new FormatException("The UTC through value must be after the from value.");
        }
        catch (Exception validation) when (validation is ArgumentException or FormatException or InvalidOperationException)
        {
            // Returns before any background work starts, and the busy indicators are turned off.
            IsLoading = false; Busy(false); ErrorPresentation.Show(_status, validation, ErrorContext.Chart); return null;
        }
        var cancellation = new CancellationTokenSource(); _latestCancellation = cancellation; _loadCancellations.Add(cancellation);
        IsLoading = true; Busy(true); _status.Text = "Loading the newest verified bars first…";
        // Read on the UI thread before Task.Run, since WPF controls must not be touched from the
        // thread pool.
        var sourceParts = ((DatasetChoice)DatasetSelector.SelectedItem!).Row.Parts.ToArray();
        var sourceName = ((DatasetChoice)DatasetSelector.SelectedItem!).Row.DisplayName;
        // Progress<T> created on the UI thread posts each update back to it. A preview replaces
        // the document only while this load is current, not cancelled and still loading, so a late
        // preview cannot overwrite a finished or newer chart.
        var progress = new Progress<ChartLoadProgress>(update =>
        {
            if (version != _version || _closed || _closing || cancellation.IsCancellationRequested || !IsLoading) return;
            Document = update.Preview;
            Surface.UpdateDocument(update.Preview, 100);
            _source.Text = update.Preview.PriceConvention + " · Recent verified history; older history is loading.";
            _status.Text = $"{update.Preview.Candles.Length:N0} recent bars ready · {update.RecentPartitions:N0}/{update.TotalPartitions:N0} recent files checked. You can pan and zoom. Indicators finish warming when history is ready.";
        });
        // The service call runs on the thread pool so data reading does not block the dispatcher.
        var task = Task.Run(() => _service.LoadSeriesProgressivelyAsync(request, sourceParts, progress, cancellation.Token), cancellation.Token);
        _loads.Add(task);
        try
        {
            var result = await task;
            // A stale or cancelled result returns null without touching the UI.
            if (version != _version || cancellation.IsCancellationRequested || _closed || _closing) return null;
            Document = result; Surface.UpdateDocument(result, 100);
            // Stores the largest bar length for later timeframe checks. For example, candles
            // opening at 09:00 and 09:05 and each closing five minutes later store a span of five
            // minutes.
            if (result.Dataset.Metadata.Kind == DataKind.Bar && result.EffectiveInterval == ChartInterval.Native && result.Candles.Length > 0)
                _nativeBarSpans[result.Dataset.DatasetId] = result.Candles.Select(candle => candle.CloseUtc - candle.OpenUtc).Max();
            // Re-checked now because a bar span may have just been learned.
            UpdateTimeframeAvailability();
            var clipping = result.Dataset.Metadata.Kind == DataKind.Bar
                ? "Complete source bars must fit within the range."
                : "The range filters source ticks; edge candles can contain part of a UTC bucket.";
            _source.Text = result.PriceConvention + " · " + (ChartCalendar.IsCalendar(result.EffectiveInterval)
                ? (result.Request.CalendarTimeZoneId ?? "UTC") + " calendar buckets; weeks start Monday"
                : "UTC buckets") + " · observed candles equally spaced. " + clipping +
                " Indicators begin at the selected range; a retained tail preserves earlier calculations within that range.";
            // The note is added only when no candle carries a volume.
            var volumeNote = result.Candles.Any(candle => candle.Volume is not null) ? string.Empty : " Volume is unavailable for this source.";
            _status.Text = $"{result.Candles.Length:N0} visible candles of {result.TotalCandles:N0} · {result.SourceRows:N0} source rows · {sourceName}." +
                (result.Truncated ? " Display limited to the most recent 5,000 candles in range." : string.Empty) + volumeNote;
            return result;
        }
        catch (OperationCanceledException)
        {
            // Only the current load reports cancellation; a replaced load stays silent because the
            // newer load owns the status line.
            if (version == _version && !_closed && !_closing) _status.Text = "Chart load cancelled.";
            return null;
        }
        catch (Exception ex)
        {
            // If a preview was already shown, the message says that the recent bars remain on
            // screen.
            if (version == _version && !_closed && !_closing)
                ErrorPresentation.Show(_status, ex, ErrorContext.Chart, Document is null ? "Could not load chart" : "Older history could not finish; recent verified bars remain");
            return null;
        }
        finally
        {
            // Runs for every outcome; _latestCancellation is cleared only if a newer load has not
            // already replaced it.
            _loads.Remove(task); _loadCancellations.Remove(cancellation);
            if (ReferenceEquals(_latestCancellation, cancellation)) _latestCancellation = null;
            cancellation.Dispose();
            // Only the current load turns off the busy indicators, so an older load finishing
            // cannot hide the progress of a newer one.
            if (version == _version && !_closed) { IsLoading = false; Busy(false); }
        }
    }

    /// <summary>Cancels the latest running load without disposing or disabling the window.</summary>
    public void CancelLoad()
    {
        // Raising the version discards the cancelled load's previews and result even if it
        // finishes before it sees the token; the busy indicators are hidden at once instead of
        // when the task ends.
        _version++;
        _latestCancellation?.Cancel();
        IsLoading = false; Busy(false);
        _status.Text = Document is null
            ? "Chart load cancelled. Choose a dataset or load a range to continue."
            : "Older history loading cancelled. The verified recent bars remain available; indicators are not fully warmed.";
    }

    /// <summary>Atomically replaces active indicators and loads once; display cap remains 5,000 candles.</summary>
    public async Task<ChartResult?> SetIndicatorsAsync(params IndicatorSpec[] indicators)
    {
        ArgumentNullException.ThrowIfNull(indicators);
        // The list is replaced and the tags rebuilt before loading, so the request and the tags
        // use the new set.
        _indicators.Clear(); _indicators.AddRange(indicators);
        RefreshIndicatorTags(); return await LoadChartAsync();
    }

    /// <summary>Adds one indicator and performs exactly one progressive load.</summary>
    public async Task<ChartResult?> AddIndicatorAsync(IndicatorSpec indicator)
    {
        ArgumentNullException.ThrowIfNull(indicator);
        // Duplicates are found by IndicatorSpec equality; the current document is returned without
        // a reload.
        if (_indicators.Contains(indicator)) { _status.Text = "That indicator and settings are already present."; return Document; }
        // The exception is reported in the status line through AsyncButton when it comes from the
        // Add button.
        if (_indicators.Count >= 12) throw new InvalidOperationException("A chart supports at most 12 indicators.");
        _indicators.Add(indicator); RefreshIndicatorTags(); return await LoadChartAsync();
    }

    /// <summary>Removes one indicator and performs exactly one progressive load.</summary>
    public async Task<ChartResult?> RemoveIndicatorAsync(int index)
    {
        if (index < 0 || index >= _indicators.Count) throw new ArgumentOutOfRangeException(nameof(index));
        _indicators.RemoveAt(index); RefreshIndicatorTags(); return await LoadChartAsync();
    }

    private IndicatorSpec ReadIndicator()
    {
        static int Period(TextBox box)
        {
            // NumberStyles.None rejects signs, surrounding spaces and group separators, so "-5", "
            // 20" and "1,000" all fail, while "0" passes.
            if (!int.TryParse(box.Text, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var value))
                throw new FormatException("Indicator periods must be whole numbers.");
            return value;
        }

        var kind = (IndicatorKind)IndicatorSelector.SelectedItem!;
        if (kind == IndicatorKind.Macd)
            return new(kind, 20, Period(FastPeriodEditor), Period(SlowPeriodEditor), Period(SignalPeriodEditor), 2);
        var deviations = kind == IndicatorKind.Bollinger
            ? double.Parse(DeviationsEditor.Text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture)
            : 2;
        // Non-MACD specs carry fixed 12/26/9 for the MACD fields, and deviations stay 2 unless the
        // kind is Bollinger.
        return new(kind, Period(IndicatorPeriodEditor), 12, 26, 9, deviations);
    }

    private void RefreshIndicatorTags()
    {
        _indicatorTags.Children.Clear();
        for (var index = 0; index < _indicators.Count; index++)
        {
            // The index is copied because a for-loop variable is shared across iterations; without
            // the copy every lambda would see the final count.
            var position = index; var indicator = _indicators[index];
            // Produces labels such as "MACD 12/26/9", "Bollinger 20 · 2σ" and "SMA 20".
            var label = indicator.Kind == IndicatorKind.Macd ? $"MACD {indicator.FastPeriod}/{indicator.SlowPeriod}/{indicator.SignalPeriod}"
                : indicator.Kind == IndicatorKind.Bollinger ? $"Bollinger {indicator.Period} · {indicator.Deviations:G}σ" : $"{indicator.Kind.ToString().ToUpperInvariant()} {indicator.Period}";
            // Removal is by position; because tags are rebuilt after every change, positions stay
            // aligned with _indicators.
            var tag = AsyncButton(label + "   ×", "ChartRemoveIndicator" + index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                () => RemoveIndicatorAsync(position));
            tag.FontSize = 11; tag.Padding = new(10, 4, 10, 4); tag.Margin = new(0, 0, 7, 5);
            StudioTheme.Bind(tag, Control.BackgroundProperty, "Studio.AccentSoft");
            StudioTheme.Bind(tag, Control.BorderBrushProperty, "Studio.AccentSoft");
            StudioTheme.Bind(tag, Control.ForegroundProperty, "Studio.Accent");
            tag.ToolTip = "Remove " + label; _indicatorTags.Children.Add(tag);
            _indicatorTags.Children.Add(IndicatorColorButton(position, label));
        }
        if (_indicators.Count == 0)
            _indicatorTags.Children.Add(Label("Price & volume  ·  Add an indicator to compare trends, volatility, or momentum.", 10));
    }

    /// <summary>Closes after cancelling owned chart work without sleeping on the UI thread.</summary>
    public async Task CloseSafelyAsync()
    {
        // Cancels all work, waits at most two seconds with any timeout or task failure swallowed,
        // then sets _allowClose so OnClosing lets this Close through.
        if (_closed) return;
        _closing = true; _version++; CancelAll();
        try { await Task.WhenAll(PendingWork()).WaitAsync(TimeSpan.FromSeconds(2)); } catch (Exception) { }
        _allowClose = true; IsLoading = false;
        if (!_closed) Close();
    }

    private Task[] PendingWork()
    {
        // Initialization is included because it may still be awaiting its first chart load.
        var pending = _loads.ToList(); if (_initialization is not null) pending.Add(_initialization);
        return pending.ToArray();
    }

    /// <summary>
    /// An async void event handler, because WPF's Closing event cannot await work.
    /// </summary>
    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs args)
    {
        if (_allowClose) return;
        // With no work pending, the close proceeds immediately after cancellation.
        if (_loads.Count == 0 && (_initialization is null || _initialization.IsCompleted))
        { _closing = true; _version++; CancelAll(); return; }
        // Otherwise this close is cancelled, and repeated close attempts during the wait are also
        // cancelled.
        args.Cancel = true;
        if (_closing) return;
        _closing = true; _version++; CancelAll(); _status.Text = "Cancelling chart work before closing…";
        try { await Task.WhenAll(PendingWork()).WaitAsync(TimeSpan.FromSeconds(2)); } catch (Exception) { }
        // Close is posted at background priority so it runs as a fresh close after this handler
        // has finished, and _allowClose lets it pass.
        _allowClose = true; Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Close));
    }
    /// <summary>
    /// Iterates over a copy because owners remove their sources from the set as they finish.
    /// </summary>
    private void CancelAll() { foreach (var cancellation in _loadCancellations.ToArray()) cancellation.Cancel(); }
    private void Busy(bool value) { _progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed; _cancel.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    /// <summary>
    /// A blank value means unbounded; otherwise the text needs an explicit Z or +00:00 suffix, so
    /// values with any other offset, such as +09:00, are rejected before parsing.
    /// </summary>
    private static DateTimeOffset? Utc(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim(); if (!text.EndsWith('Z') && !text.EndsWith("+00:00", StringComparison.Ordinal))
            throw new FormatException("Enter a full timestamp with explicit UTC, for example 2024-01-02T00:00:00Z; leave a bound blank for all history.");
        return DataProtocol.Timestamp(text, new TimestampRule(TimestampMode.Utc, null, null));
    }
    private static TextBox Entry(string id, string text = "") { var box = new TextBox { Text = text, VerticalContentAlignment = VerticalAlignment.Center }; AutomationProperties.SetAutomationId(box, id); return box; }
    /// <summary>
    /// Uses a recycling virtualized panel so long dataset lists create containers only for visible
    /// rows.
    /// </summary>
    private static ComboBox Combo(string id)
    {
        var box = new ComboBox();
        box.ItemsPanel = new(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
        VirtualizingPanel.SetIsVirtualizing(box, true);
        VirtualizingPanel.SetVirtualizationMode(box, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(box, true);
        AutomationProperties.SetAutomationId(box, id);
        return box;
    }
    private static TextBlock Label(string text, double size, FontWeight? weight = null)
    {
        var label = new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, Margin = new(0, 0, 0, 5) };
        StudioTheme.Bind(label, TextBlock.ForegroundProperty, "Studio.Muted");
        return label;
    }
    private static StackPanel Field(string label, FrameworkElement control, double? width = null)
    {
        var panel = new StackPanel { Margin = new(0, 0, 10, 0) };
        if (width is not null) panel.Width = width.Value;
        panel.Children.Add(Label(label, 9, FontWeights.SemiBold));
        panel.Children.Add(control);
        return panel;
    }
    /// <summary>
    /// Wraps a catalog row; Manifest supplies the dataset id that requests use, and Label is the
    /// selector's display text.
    /// </summary>
    private sealed record DatasetChoice(CatalogRow Row)
    {
        public DatasetManifest Manifest => Row.Manifest;
        public string Label => $"{Row.DisplayName} · {Row.Symbol} · {Row.Kind}";
    }
    private Button Button(string text, string id, Action action, bool primary = false)
    {
        var button = new Button { Content = text, Margin = new(0, 0, 7, 0) };
        if (primary) StudioTheme.Primary(button);
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => action(); return button;
    }
    /// <summary>
    /// Exceptions from the awaited action are shown in the status line instead of escaping the
    /// click handler, which would otherwise become an unobserved async void failure.
    /// </summary>
    private Button AsyncButton(string text, string id, Func<Task> action, bool primary = false) => Button(text, id, async () =>
    {
        try { await action(); } catch (OperationCanceledException) { if (!_closed) _status.Text = "Chart action cancelled."; }
        catch (Exception ex) { if (!_closed) ErrorPresentation.Show(_status, ex, ErrorContext.Chart); }
    }, primary);
    private static void Add(Grid grid, UIElement element, int row, int column = 0)
    { Grid.SetRow(element, row); Grid.SetColumn(element, column); grid.Children.Add(element); }
}
