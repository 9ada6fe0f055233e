/*
 * Builds the read-only settings page and the small WPF control factories (labels, entries, code
 * boxes, grids, cards, buttons) that other pages of the window use, and runs the dataset lifecycle
 * actions: unloading, restoring and deleting datasets through the session, and a single retention
 * window. InitializeDataLifecycle subscribes to the session's Changed event and unsubscribes when
 * the window closes. Each change re-evaluates which dataset buttons are enabled, from the busy
 * state and the current selection. Unloading refreshes the catalog, the status bar and any open
 * retention window, in that order.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using WelviTor.Data;
using WelviTor.Studio;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    private FrameworkElement BuildSettingsPage()
    {
        var panel = new StackPanel();
        panel.Children.Add(BuildPreferenceSettings());
        panel.Children.Add(Label("This session", size: 20, weight: FontWeights.SemiBold));
        panel.Children.Add(Label("Paths are selected at launch. The default workspace is dedicated to the independent preview.", brush: Muted));
        var o = _session.Options;
        // Each pair becomes a caption plus a read-only entry whose automation id is "Setting" plus
        // the name with spaces removed, so "Reference assemblies" gives
        // "SettingReferenceassemblies" and ".NET host" gives "Setting.NEThost".
        foreach (var (name, value) in new[] { ("Workspace", o.WorkspaceRoot), (".NET host", o.Toolchain.DotnetPath), ("C# compiler", o.Toolchain.CompilerPath), ("Reference assemblies", o.Toolchain.ReferenceDirectory), ("Strategy worker", o.WorkerPath), ("SDK identity", o.Toolchain.SdkVersion) })
        {
            panel.Children.Add(Label(name.ToUpperInvariant(), 10, FontWeights.SemiBold, Muted));
            var box = Entry($"Setting{name.Replace(" ", "", StringComparison.Ordinal)}", value);
            box.IsReadOnly = true;
            box.Margin = new(0, 2, 0, 15);
            panel.Children.Add(box);
        }
        panel.Children.Add(Label("Launch flags", 17, FontWeights.SemiBold));
        panel.Children.Add(Label("--workspace  --dotnet  --compiler  --references  --worker  --sdk-version\n\nAll path arguments must be absolute. Strategy compilation and execution use this explicit toolchain. Background work can be cancelled from the status bar.", brush: Muted));
        return new ScrollViewer { Content = Card(panel, 24), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private static TextBlock Label(string text, double size = 13, FontWeight? weight = null, Brush? brush = null)
    {
        var label = new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 10) };
        // With no explicit brush and a weight of SemiBold or heavier, the label takes the
        // section-heading colour; otherwise BrushRole picks the role. So "Launch flags" at
        // SemiBold is a heading, while the SemiBold captions passed Muted keep Muted's role.
        StudioTheme.Bind(label, TextBlock.ForegroundProperty,
            brush is null && weight is { } resolved && resolved.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight() ? "Studio.SectionHeading" : BrushRole(brush));
        return label;
    }

    private static TextBox Entry(string id, string text = "")
    {
        var box = new TextBox { Text = text, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(box, id);
        return box;
    }
    /// <summary>
    /// Multi-line monospace editor that keeps tabs and newlines as typed and scrolls instead of
    /// wrapping.
    /// </summary>
    private static TextBox CodeBox(string id, bool readOnly = false)
    {
        var box = Entry(id, "");
        box.FontFamily = new FontFamily("Consolas");
        box.FontSize = 13;
        box.AcceptsReturn = true;
        box.AcceptsTab = true;
        box.IsReadOnly = readOnly;
        box.TextWrapping = TextWrapping.NoWrap;
        box.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        box.SpellCheck.IsEnabled = false;
        return box;
    }
    private static DataGrid MakeGrid(string id)
    {
        // AutoGenerateColumns is off, so callers must add every column through Column.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false,
            CanUserReorderColumns = true, HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(1), RowHeight = 33, ColumnHeaderHeight = 36, SelectionUnit = DataGridSelectionUnit.FullRow,
            EnableRowVirtualization = true, EnableColumnVirtualization = true
        };
        // Recycling virtualization only works while CanContentScroll is true; the pixel scroll
        // unit keeps scrolling smooth despite that.
        VirtualizingPanel.SetScrollUnit(grid, ScrollUnit.Pixel);
        VirtualizingPanel.SetVirtualizationMode(grid, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(grid, true);
        StudioTheme.Bind(grid, Control.BackgroundProperty, "Studio.Surface");
        StudioTheme.Bind(grid, Control.BorderBrushProperty, "Studio.Border");
        StudioTheme.Bind(grid, DataGrid.HorizontalGridLinesBrushProperty, "Studio.Border");
        StudioTheme.Bind(grid, DataGrid.AlternatingRowBackgroundProperty, "Studio.Raised");
        AutomationProperties.SetAutomationId(grid, id);
        return grid;
    }
    /// <summary>
    /// Widths are star-relative, so a column of width 2 takes twice the share of a width 1 column,
    /// and none shrinks below 68 pixels.
    /// </summary>
    private static void Column(DataGrid grid, string header, string binding, double width = 1) => grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(binding), Width = new DataGridLength(width, DataGridLengthUnitType.Star), MinWidth = 68 });
    private static StackPanel Row() => new() { Orientation = Orientation.Horizontal, Margin = new(0, 8, 0, 12) };
    private Button Button(string text, string id, Action action, bool primary = false)
    {
        var button = new Button { Content = text, Margin = new(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        if (primary) StudioTheme.Primary(button);
        AutomationProperties.SetAutomationId(button, id);
        // Clicks run through RunUi rather than calling the action directly.
        button.Click += (_, _) => RunUi(action);
        return button;
    }
    /// <summary>
    /// The async action is awaited inside UiAsync, and that wrapper is handed to Button as an
    /// ordinary Action.
    /// </summary>
    private Button AsyncButton(string text, string id, Func<Task> action, bool primary = false) => Button(text, id, async () => await UiAsync(action), primary);
    private static Border Card(UIElement child, double padding = 18)
    {
        var border = new Border { BorderThickness = new(1), CornerRadius = new(8), Padding = new(padding), Child = child };
        StudioTheme.Bind(border, Border.BackgroundProperty, "Studio.Surface");
        StudioTheme.Bind(border, Border.BorderBrushProperty, "Studio.Border");
        return border;
    }
    private static Border StatCard(string heading, TextBlock value)
    {
        var panel = new StackPanel();
        panel.Children.Add(Label(heading, 10, FontWeights.SemiBold, Muted));
        // The value shows a dash until the caller, which keeps this TextBlock, writes a real
        // figure into it.
        value.FontSize = 24; value.FontWeight = FontWeights.SemiBold; value.Text = "—"; StudioTheme.Bind(value, TextBlock.ForegroundProperty, "Studio.Text");
        panel.Children.Add(value);
        var border = Card(panel);
        border.Margin = new(0, 0, 12, 0);
        return border;
    }
    private static Grid Rows(params GridLength[] heights)
    {
        var grid = new Grid();
        foreach (var h in heights) grid.RowDefinitions.Add(new RowDefinition { Height = h });
        return grid;
    }
    /// <summary>
    /// Row and column are set before the element joins the grid; column defaults to the first.
    /// </summary>
    private static void At(Grid grid, UIElement element, int row, int column = 0)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }
    private static string Serialize<T>(T item) => JsonSerializer.Serialize(item, Json);
    public TextBox DataFilterEditor => _catalogSearch;
    public TextBox FromUtcEditor => _fromUtc;
    public TextBox ThroughUtcEditor => _throughUtc;
    public ComboBox GroupingSelector => _groupBy;
    public ListBox FolderSelector => _folders;
    public Button UnloadSelectedButton { get; private set; } = null!;
    public Button ManageUnloadedButton { get; private set; } = null!;
    public DatasetRetentionWindow? RetentionWindow { get; private set; }
    public DatasetLifecycleResult? LastDatasetLifecycleResult { get; private set; }
    public DatasetLifecycleResult? LastMaintenanceResult { get; private set; }
    public Expander ProvenanceDetails { get; private set; } = null!;
    public bool IsCatalogLoading => _catalogLoading;
    public string CatalogLoadingText => _catalogLoadingText;

    /// <summary>
    /// Ids missing from the catalog index resolve to null and are dropped by OfType, so the result
    /// can be shorter than the input; order is kept.
    /// </summary>
    private DatasetManifest[] CatalogSelection(IEnumerable<string> ids) => ids.Select(id => _catalogIndex.ById.GetValueOrDefault(id)).OfType<DatasetManifest>().ToArray();

    private void ShowCatalogLoading(string text)
    {
        // The text is stored before UpdatePageInteraction runs, so that call and
        // CatalogLoadingText see the new message.
        _catalogLoadingText = text;
        _status.Text = text;
        UpdatePageInteraction();
        _progress.Visibility = Visibility.Visible;
        _progress.IsIndeterminate = true;
    }

    private void InitializeDataLifecycle()
    {
        _session.Changed += OnDatasetSessionChanged;
        // On close the flag stops queued session callbacks, catalog work is cancelled, and the
        // handler is detached so the session no longer refers to this window.
        Closed += (_, _) =>
        {
            _dataLifecycleClosed = true;
            _catalogCancellation.Cancel();
            _session.Changed -= OnDatasetSessionChanged;
        };
        UpdateDatasetActions();
    }

    private void OnDatasetSessionChanged()
    {
        // Skips updates once the window is closed or the dispatcher is shutting down.
        if (_dataLifecycleClosed || Dispatcher.HasShutdownStarted)
            return;
        // Changed may be raised off the UI thread; in that case the update is queued with
        // BeginInvoke and not waited for.
        if (Dispatcher.CheckAccess())
            UpdateDatasetActions();
        else
            _ = Dispatcher.BeginInvoke(new Action(UpdateDatasetActions));
    }

    private void UpdateDatasetActions()
    {
        // The buttons are created later than the subscription, so events arriving before the page
        // exists are ignored.
        if (UnloadSelectedButton is null)
            return;
        // True when at least one selected id is in the catalog and is not a bundled sample; a
        // selection made only of samples or unknown ids disables Unload.
        var canUnload = _selectedDatasetIds.Any(id => _catalogIndex.ById.TryGetValue(id, out var dataset) && !SamplePack.IsBundledSample(dataset));
        UnloadSelectedButton.IsEnabled = !_session.IsBusy && !_bulkDatasetSelection && canUnload;
        ManageUnloadedButton.IsEnabled = !_session.IsBusy;
        _refreshCatalogButton.IsEnabled = !_session.IsBusy;
        DownloadApiDataButton.IsEnabled = !_session.IsBusy;
        DownloadHistoryDataButton.IsEnabled = !_session.IsBusy;
        UpdateMetadataAction();
        // The protection note appears only when something is selected and none of it can be
        // unloaded.
        _retentionNote.Text = _selectedDatasetIds.Count > 0 && !canUnload
            ? "Bundled samples are protected. Unload selected permanently removes custom data from Studio."
            : "Unload selected permanently removes data from Studio. Workspace copies are reclaimed in the background; original import files are kept.";
    }

    public Task<DatasetLifecycleResult> UnloadSelectedDatasetsAsync()
        => UnloadDatasetSelectionAsync([.. _selectedDatasetIds]);

    private async Task<DatasetLifecycleResult> UnloadDatasetSelectionAsync(string[] ids)
    {
        if (ids.Length == 0)
            throw new InvalidOperationException("Select one or more custom datasets to unload.");
        // The catalog dictionary is read on the UI thread before work moves to the thread pool.
        var currentCatalogue = _catalogIndex.ById;
        // Bundled samples in the request are passed as protected ids to the session.
        var protectedIds = await Task.Run(() => ids.Where(id => currentCatalogue.TryGetValue(id, out var dataset) && SamplePack.IsBundledSample(dataset)).ToArray());
        var result = await this.Track(_session.UnloadPermanentlyAsync(ids, protectedIds: protectedIds));
        LastDatasetLifecycleResult = result;
        // Only items reported as unloaded permanently, already removed or not found count as
        // completed; ids with any other status stay in the catalog.
        var completed = await Task.Run(() => (ids: result.Items
            .Where(x => x.Status is "unloaded_permanently" or "already_removed" or "not_found")
            .Select(x => x.DatasetId).ToArray(), summary: LifecycleSummary(result)));
        // Only the completed ids are passed, with an empty first collection.
        await UpdateKnownCatalogAsync([], completed.ids);
        _status.Text = completed.summary + " · Storage cleanup runs in the background.";
        SchedulePermanentCleanup();
        // An open retention window is reloaded before it shows the result, so its list and
        // activity agree.
        if (RetentionWindow is { } retention)
        {
            await retention.ReloadAsync();
            retention.ShowActivity(result, completed.summary);
        }
        return result;
    }

    /// <summary>
    /// Restored datasets reappear through a full catalog refresh rather than an incremental update.
    /// </summary>
    internal async Task<DatasetLifecycleResult> RestoreUnloadedDatasetsAsync(string[] ids)
    {
        var result = await this.Track(_session.RestoreDatasetsAsync(ids));
        LastDatasetLifecycleResult = result;
        await RefreshCatalogAsync();
        _status.Text = LifecycleSummary(result);
        return result;
    }

    internal async Task<DatasetLifecycleResult> DeleteUnloadedDatasetsAsync(string[] ids)
    {
        // No protected ids are passed here, and unlike unloading, neither the catalog nor the
        // retention window is touched; only cleanup and the status text follow.
        var result = await this.Track(_session.UnloadPermanentlyAsync(ids));
        LastDatasetLifecycleResult = result;
        SchedulePermanentCleanup();
        _status.Text = LifecycleSummary(result);
        return result;
    }

    public DatasetRetentionWindow OpenUnloadedDatasets()
    {
        // Only one retention window exists; a second request brings the existing one forward.
        if (RetentionWindow is { } existing)
        {
            existing.Activate();
            return existing;
        }
        var window = new DatasetRetentionWindow(this, _session) { Owner = this };
        RetentionWindow = window;
        window.Closed += (_, _) =>
        {
            // The reference is cleared only if it still points at this window, so a newer window
            // is not forgotten.
            if (ReferenceEquals(RetentionWindow, window))
                RetentionWindow = null;
        };
        // The newest lifecycle result is replayed into a freshly opened window.
        if (LastDatasetLifecycleResult is { } result)
            window.ShowActivity(result, null);
        window.Show();
        return window;
    }

    private async Task RefreshOpenChartCatalogsAsync()
    {
        // Chart windows refresh one after another, each awaited before the next starts.
        foreach (var window in OpenChartWindows)
            await window.RefreshCatalogAsync(_datasets);
    }

    /// <summary>
    /// Counts items per status in order of first appearance, e.g. statuses unloaded_permanently,
    /// unloaded_permanently, not_found give "2 unloaded permanently · 1 not found"; an empty result
    /// gives the no-cleanup message.
    /// </summary>
    internal static string LifecycleSummary(DatasetLifecycleResult result)
    {
        if (result.Items.Length == 0)
            return "No expired datasets needed cleanup.";
        return string.Join(" · ", result.Items
            .GroupBy(item => item.Status, StringComparer.Ordinal)
            .Select(group => $"{group.Count()} {group.Key.Replace('_', ' ')}"));
    }
}
