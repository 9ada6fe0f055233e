/*
 * Builds the main window's data catalogue page and keeps the dataset catalogue behind it loaded
 * and current. BuildDataPage lays out six rows: the search header, the filters, the download and
 * unload actions, the folder list beside the dataset grid, the selection summary and the
 * provenance expander. It wires each filter control to ApplyCatalogFilters. Selection is kept as a
 * set of dataset ids in _selectedDatasetIds rather than as grid rows. Full rescans and import
 * merges are chained through _catalogRefresh so they run one after another. Both paths end in
 * PublishCatalogAsync, which builds the view index in the background and then swaps in the new
 * snapshot, index and count.
 */
using System.Globalization;
using WelviTor.Data;
using WelviTor.Studio;
using System.Windows;
using System.Windows.Controls;

namespace WelviTor.Desktop;

public sealed partial class MainWindow
{
    private FrameworkElement BuildDataPage()
    {
        // Row 3 is the only star row, so the folder list and dataset grid take whatever height the
        // five auto-sized rows leave.
        var page = Rows(GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto);

        var header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var search = new StackPanel();
        search.Children.Add(Label("Search name, symbol or source", 11, FontWeights.SemiBold, Muted));
        _catalogSearch.Margin = new Thickness(0, 0, 16, 0);
        search.Children.Add(_catalogSearch);
        header.Children.Add(search);
        var headerActions = Row();
        headerActions.VerticalAlignment = VerticalAlignment.Bottom;
        headerActions.Margin = new Thickness(0);
        headerActions.Children.Add(AsyncButton("Install samples", "DataInstallSamples", InstallSamplesAsync, false));
        headerActions.Children.Add(Button("Open chart", "OpenChart", () => RunUi(() => OpenChart()), false));
        headerActions.Children.Add(AsyncButton("Preview selected", "PreviewSelectedData", async () =>
        {
            var selected = SelectedDisplayRows();
            // A selection of zero rows or of several rows throws with the message below; only a
            // single row's DatasetId is previewed.
            if (selected.Length != 1) throw new InvalidOperationException("Select one dataset to preview.");
            await OpenDatasetPreviewAsync(selected[0].DatasetId);
        }, false));
        var importButton = Button("Import data…", "ImportData", () => RunUi(OpenDirectImport), true);
        importButton.ToolTip = "Import CSV, CSV.GZ, ZIP, Parquet, DBN.ZST or a saved JSON import request with preview";
        headerActions.Children.Add(importButton);
        Grid.SetColumn(headerActions, 1);
        header.Children.Add(headerActions);
        At(page, header, 0);

        var filters = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        _groupBy.ItemsSource = Enum.GetValues<CatalogGrouping>();
        // Symbol grouping is the default each time the page is built.
        _groupBy.SelectedItem = CatalogGrouping.Symbol;
        System.Windows.Automation.AutomationProperties.SetAutomationId(_groupBy, "CatalogGrouping");
        filters.Children.Add(Field("Group by", _groupBy, 140));
        filters.Children.Add(CatalogDateField("From · optional", _fromUtc, through: false));
        filters.Children.Add(CatalogDateField("Through · optional", _throughUtc, through: true));
        // Clearing resets the search and both date boxes, moves the folder list to its first entry
        // and passes true, as a grouping change does, whereas plain text edits pass false.
        var clear = Button("Clear filters", "ClearFilters", () => { _catalogSearch.Clear(); _fromUtc.Clear(); _throughUtc.Clear(); _folders.SelectedIndex = 0; ApplyCatalogFilters(true); });
        clear.VerticalAlignment = VerticalAlignment.Bottom;
        filters.Children.Add(clear);
        At(page, filters, 1);
        ConsolidateDailyDatasets.Content = "Combine daily files by symbol";
        ConsolidateDailyDatasets.IsChecked = true;
        ConsolidateDailyDatasets.VerticalAlignment = VerticalAlignment.Bottom;
        ConsolidateDailyDatasets.Margin = new Thickness(8, 0, 0, 8);
        System.Windows.Automation.AutomationProperties.SetAutomationId(ConsolidateDailyDatasets, "ConsolidateDailyDatasets");
        ConsolidateDailyDatasets.ToolTip = "Show compatible, non-overlapping daily partitions as one multi-day dataset. Turn off to inspect or edit individual source files.";
        filters.Children.Add(ConsolidateDailyDatasets);
        // Checking and unchecking both refilter, so the grid switches between combined rows and
        // individual daily files straight away.
        ConsolidateDailyDatasets.Checked += (_, _) => ApplyCatalogFilters(false);
        ConsolidateDailyDatasets.Unchecked += (_, _) => ApplyCatalogFilters(false);

        var datasetActions = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        var downloadActions = new WrapPanel();
        DownloadApiDataButton = Button("Download API data…", "DownloadApiData", () => RunUi(() => OpenJQuantsDownload()), true);
        downloadActions.Children.Add(DownloadApiDataButton);
        DownloadHistoryDataButton = Button("FMP / NewsAPI…", "DownloadHistoryData", () => RunUi(() => OpenHistoryDownload(HistoryDownloadKind.FmpDailyPrices)), false);
        downloadActions.Children.Add(DownloadHistoryDataButton);
        downloadActions.Children.Add(CreateMetadataButton());
        UnloadSelectedButton = AsyncButton("Unload selected", "UnloadSelectedData", async () => await ConfirmPermanentUnloadAsync(), false);
        ManageUnloadedButton = Button("Previously unloaded…", "ManageUnloadedData", () => RunUi(() => OpenUnloadedDatasets()), false);
        _refreshCatalogButton = AsyncButton("Refresh catalog", "RefreshCatalog", RefreshCatalogAsync, false);
        downloadActions.Children.Add(UnloadSelectedButton);
        downloadActions.Children.Add(_refreshCatalogButton);
        datasetActions.Children.Add(downloadActions);
        StudioTheme.Bind(_retentionNote, TextBlock.ForegroundProperty, "Studio.Muted");
        _retentionNote.FontSize = 11;
        _retentionNote.TextWrapping = TextWrapping.Wrap;
        _retentionNote.Margin = new Thickness(0, 7, 0, 0);
        datasetActions.Children.Add(_retentionNote);
        At(page, datasetActions, 2);

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(245) });
        content.ColumnDefinitions.Add(new ColumnDefinition());
        StudioTheme.Bind(_folders, Control.BorderBrushProperty, "Studio.Border");
        StudioTheme.Bind(_folders, Control.BackgroundProperty, "Studio.Surface");
        _folders.Margin = new Thickness(0, 0, 12, 0);
        _folders.DisplayMemberPath = "Label";
        System.Windows.Automation.AutomationProperties.SetAutomationId(_folders, "CatalogFolders");
        content.Children.Add(_folders);
        content.Children.Add(DataFolders);
        DataFolders.Margin = new Thickness(0, 0, 12, 0);
        // The _updating guard keeps the folder tree from refiltering while the code itself is
        // changing the selection.
        DataFolders.PathSelected += _ => { if (!_updating) ApplyCatalogFilters(false); };
        DataGrid.SelectionMode = DataGridSelectionMode.Extended;
        Column(DataGrid, "Dataset", nameof(CatalogRow.DisplayName), 2.1);
        Column(DataGrid, "Symbol", nameof(CatalogRow.Symbol), 0.65);
        Column(DataGrid, "Kind", nameof(CatalogRow.Kind), 0.7);
        Column(DataGrid, "Format", nameof(CatalogRow.Format), 0.7);
        Column(DataGrid, "Vendor", nameof(CatalogRow.Vendor), 1);
        Column(DataGrid, "Rows", nameof(CatalogRow.Rows), 0.6);
        AddSourceTimeZoneColumn();
        Column(DataGrid, "First UTC", nameof(CatalogRow.FirstUtc), 1.4);
        Column(DataGrid, "Last UTC", nameof(CatalogRow.LastUtc), 1.4);
        // The zone is applied once now and again after every display preference change, so the
        // time columns follow the chosen zone.
        ApplyDisplayTimeZone();
        DisplayPreferencesChanged += _ => ApplyDisplayTimeZone();
        Grid.SetColumn(DataGrid, 1);
        content.Children.Add(DataGrid);
        At(page, content, 3);

        var selection = new StackPanel { Margin = new Thickness(0, 6, 0, 4) };
        StudioTheme.Bind(_selectionSummary, TextBlock.ForegroundProperty, "Studio.Success");
        _selectionSummary.TextWrapping = TextWrapping.Wrap;
        selection.Children.Add(ErrorPresentation.Wrap(_selectionSummary, "DataSelectionStatus"));
        selection.Children.Add(Label("Double-click to preview the first 10 records. Ctrl+A selects the entire filtered list. Ctrl/Shift-click selects a custom range.", 11, brush: Muted));
        At(page, selection, 4);

        _provenanceSummary.TextWrapping = TextWrapping.Wrap;
        _provenanceSummary.FontSize = 11;
        StudioTheme.Bind(_provenanceSummary, TextBlock.ForegroundProperty, "Studio.Muted");
        _provenanceJson.Height = 140;
        var provenanceContent = new StackPanel();
        provenanceContent.Children.Add(_provenanceSummary);
        provenanceContent.Children.Add(_provenanceJson);
        var provenanceExpander = new Expander { Header = "Detailed provenance · JSON", Content = provenanceContent, IsExpanded = false };
        ProvenanceDetails = provenanceExpander;
        // Opening the expander recomputes the selection, so the provenance summary and JSON match
        // the rows selected at that moment.
        ProvenanceDetails.Expanded += (_, _) => UpdateDataSelection();
        System.Windows.Automation.AutomationProperties.SetAutomationId(ProvenanceDetails, "DataProvenanceDetails");
        At(page, ProvenanceDetails, 5);

        _catalogSearch.TextChanged += (_, _) => ApplyCatalogFilters(false);
        _fromUtc.TextChanged += (_, _) => ApplyCatalogFilters(false);
        _throughUtc.TextChanged += (_, _) => ApplyCatalogFilters(false);
        _groupBy.SelectionChanged += (_, _) => { if (!_updating) ApplyCatalogFilters(true); };
        _folders.SelectionChanged += (_, _) => { if (!_updating) ApplyCatalogFilters(false); };
        DataGrid.SelectionChanged += (_, args) =>
        {
            if (_updating) return;
            // Removed rows are handled before added rows. When a deselected row and a newly
            // selected row share a dataset id, the id is removed first and then added back, so it
            // stays selected.
            foreach (CatalogRow row in args.RemovedItems) _selectedDatasetIds.ExceptWith(row.DatasetIds);
            foreach (CatalogRow row in args.AddedItems) _selectedDatasetIds.UnionWith(row.DatasetIds);
            UpdateDataSelection();
        };
        // The lambdas passed here let the whole-list selector set _updating, clear the id set, add
        // the ids of given rows, then reset _updating and refresh. They also let it collect every
        // part id in the background, test whether a row counts as selected, and toggle a single
        // row.
        _wholeListSelection = new WholeListDatasetSelection(DataGrid, value =>
        {
            _bulkDatasetSelection = value;
            UpdateDataSelection();
            OnWorkflowCatalogSelectionChanged();
            // When bulk selection ends and the selector holds an error, that error is shown in the
            // selection summary.
            if (!value && _wholeListSelection?.Error is { } error) ErrorPresentation.Show(_selectionSummary, error, ErrorContext.DataCatalog, null);
        }, () => _updating = true, () => _selectedDatasetIds.Clear(), rows =>
        {
            foreach (CatalogRow row in rows) _selectedDatasetIds.UnionWith(row.DatasetIds);
        }, () =>
        {
            _updating = false;
            UpdateDataSelection();
        }, async (rows, token) =>
        {
            var selected = await Task.Run(() =>
            {
                var all = new HashSet<string>(StringComparer.Ordinal);
                foreach (CatalogRow row in rows)
                {
                    token.ThrowIfCancellationRequested();
                    // The whole-list path gathers ids from row.Parts, while single-row changes use
                    // row.DatasetIds.
                    foreach (DatasetManifest part in row.Parts) all.Add(part.DatasetId);
                }
                return all;
            }, token);
            // The token is checked again after the await, so a cancelled run never replaces the
            // current selection set.
            token.ThrowIfCancellationRequested();
            _selectedDatasetIds = selected;
        }, item => item is CatalogRow row && row.Parts.Any(part => _selectedDatasetIds.Contains(part.DatasetId)), item =>
        {
            var row = (CatalogRow)item;
            // If any part of a row is selected, clicking it clears all of that row's ids. For
            // example, a row with three parts and one selected ends with none selected; a row with
            // no selected parts gets all three.
            if (row.Parts.Any(part => _selectedDatasetIds.Contains(part.DatasetId))) _selectedDatasetIds.ExceptWith(row.DatasetIds);
            else _selectedDatasetIds.UnionWith(row.DatasetIds);
            UpdateDataSelection();
            OnWorkflowCatalogSelectionChanged();
        });
        InitializeDatasetPreview();
        return page;
    }

    /// <summary>
    /// Stacks a small semibold caption above the control, at a fixed width with a 12-unit right gap
    /// for the wrap panel.
    /// </summary>
    private static StackPanel Field(string label, FrameworkElement control, double width)
    {
        var panel = new StackPanel { Width = width, Margin = new Thickness(0, 0, 12, 0) };
        panel.Children.Add(Label(label, 11, FontWeights.SemiBold, Muted));
        panel.Children.Add(control);
        return panel;
    }
    /// <summary>
    /// At startup the discovery task and the refresh chain are the same task, so later refreshes
    /// and merges wait for it.
    /// </summary>
    private Task LoadStartupCatalogAsync() => _catalogDiscovery = _catalogRefresh = RefreshCatalogCoreAsync(startup: true);
    public Task RefreshCatalogAsync()
    {
        // A refresh requested while discovery is still running returns that same task, so repeated
        // clicks share one scan.
        var active = _catalogDiscovery; if (active is not null && !active.IsCompleted) return active;
        // The new scan waits for the previous refresh, which may be an import merge, so scans and
        // merges never run at once.
        return _catalogDiscovery = _catalogRefresh = DiscoverCatalogAfterAsync(_catalogRefresh);
    }
    private async Task DiscoverCatalogAfterAsync(Task previous)
    {
        if (previous is not null && !previous.IsCompleted) await previous;
        await RefreshCatalogCoreAsync(startup: false);
    }
    internal async Task IncludeImportedDatasetsAsync(IEnumerable<DatasetManifest> manifests)
    {
        // Manifests with the same DatasetId are collapsed to the first one; an empty input returns
        // without touching the catalogue.
        var added = manifests.DistinctBy(x => x.DatasetId).ToArray();
        if (added.Length == 0) return;
        // When no scan has finished yet, a full refresh runs first so the merge below starts from
        // a discovered catalogue.
        if (!_catalogDiscovered) await RefreshCatalogAsync();
        await UpdateKnownCatalogAsync(added, []);
    }
    /// <summary>
    /// The wait loops rather than waiting once, because another caller may install a new
    /// _catalogRefresh while this one waits. The merge must start only after no refresh is pending.
    /// </summary>
    private async Task UpdateKnownCatalogAsync(DatasetManifest[] added, string[] removed)
    {
        while (_catalogRefresh is { IsCompleted: false } active) await active;
        if (_dataLifecycleClosed) return;
        // _datasets is read after the wait, so the merge starts from the latest published
        // snapshot.
        var next = MergeKnownCatalogAsync(_datasets, added, removed);
        // Recording the merge as _catalogRefresh makes later merges and refreshes queue behind it.
        _catalogRefresh = next;
        await next;
    }
    private async Task MergeKnownCatalogAsync(DatasetManifest[] current, DatasetManifest[] added, string[] removed)
    {
        var snapshot = await Task.Run(() =>
        {
            // With nothing added, removals only filter the array and keep its existing order.
            if (added.Length == 0)
            {
                var excluded = removed.ToHashSet(StringComparer.Ordinal);
                return current.Where(x => !excluded.Contains(x.DatasetId)).ToArray();
            }
            var datasets = current.ToDictionary(x => x.DatasetId, StringComparer.Ordinal);
            foreach (string id in removed) datasets.Remove(id);
            // Added manifests replace any with the same id. For example, current [a, b] with b
            // removed and [c, a′] added gives [a′, c], sorted ordinally by id.
            foreach (DatasetManifest manifest in added) datasets[manifest.DatasetId] = manifest;
            return datasets.Values.OrderBy(x => x.DatasetId, StringComparer.Ordinal).ToArray();
        }, _catalogCancellation.Token);
        await PublishKnownCatalogAsync(snapshot);
    }
    private async Task PublishKnownCatalogAsync(DatasetManifest[] snapshot)
    {
        await PublishCatalogAsync(snapshot);
        // Open charts get the new catalogue unless the data lifecycle closed while the catalogue
        // was being published.
        if (!_dataLifecycleClosed) await RefreshOpenChartCatalogsAsync();
    }
    /// <summary>Background catalog maintenance started by the latest catalog refresh.</summary>
    public Task CatalogMaintenanceTask { get; private set; } = Task.CompletedTask;
    private async Task PublishCatalogAsync(DatasetManifest[] snapshot)
    {
        // The zone is read before the background work, so the index uses the preference in effect
        // at publish time.
        string zone = Preferences.DisplayTimeZoneId;
        var index = await Task.Run(() => new CatalogViewIndex(snapshot, zone, false), _catalogCancellation.Token);
        // When the lifecycle closed during indexing, the result is dropped and no shared state
        // changes.
        if (_dataLifecycleClosed) return;
        _datasets = snapshot;
        _catalogIndex = index;
        // Selected ids that no longer exist in the new index are dropped from the selection.
        _selectedDatasetIds.IntersectWith(index.ById.Keys);
        InvalidateDatasetPreviews();
        _dataCount.Text = _datasets.Length.ToString(CultureInfo.InvariantCulture);
        ApplyCatalogFilters(false);
        OnWorkflowCatalogSelectionChanged();
    }
    private async Task RefreshCatalogCoreAsync(bool scheduleMaintenance = true, bool startup = false)
    {
        _catalogLoading = true;
        ShowCatalogLoading("Refreshing data catalogue… Historical ticks stay on disk.");
        int completed = 0;
        string? previousPhase = null;
        bool reading = true;
        bool loaded = false;
        // Progress<T> raises its callback on the context captured here. Within one phase the count
        // never goes back: reports of 40 and then 35 show 40, while a new phase starts again from
        // its own count. With a total this reads "Phase… 40 / 120 partitions".
        var progress = new Progress<CatalogLoadProgress>(value =>
        {
            // After the read finishes, late reports are ignored so they cannot overwrite the
            // "Preparing catalogue view…" message.
            if (!reading || _dataLifecycleClosed) return;
            string phase = value.Phase ?? "Refreshing data catalogue";
            completed = string.Equals(phase, previousPhase, StringComparison.Ordinal)
                ? Math.Max(completed, value.Completed)
                : value.Completed;
            previousPhase = phase;
            ShowCatalogLoading(value.Total > 0
                ? $"{phase}… {completed:N0} / {value.Total:N0} partitions"
                : completed > 0 ? $"{phase}… {completed:N0} processed" : phase + "…");
        });
        try
        {
            // Startup uses LoadStartupCatalog and later refreshes use ListIndexed; both report
            // through the same progress handler.
            var snapshot = await Task.Run(() => startup
                ? _session.Catalog.LoadStartupCatalog(progress, _catalogCancellation.Token)
                : _session.Catalog.ListIndexed(progress, _catalogCancellation.Token));
            reading = false;
            if (_dataLifecycleClosed) return;
            ShowCatalogLoading("Preparing catalogue view…");
            await PublishCatalogAsync(snapshot);
            // These flags are set only after a successful publish, so _catalogDiscovered never
            // turns true for a failed or abandoned scan.
            _catalogDiscovered = true; loaded = true; _catalogLoading = false; UpdateSessionStatus(); UpdateDatasetActions(); SchedulePermanentCleanup();
            if (RetentionWindow is { } retention) await retention.ReloadAsync();
            await RefreshOpenChartCatalogsAsync();
            // New maintenance starts only when the previous task has finished, so at most one
            // maintenance task runs from here.
            if (scheduleMaintenance && CatalogMaintenanceTask.IsCompleted) CatalogMaintenanceTask = MaintainCatalogInBackgroundAsync(snapshot);
        }
        finally
        {
            // This block runs after an exception or cancellation too, clearing the loading state.
            // The "ready" status appears only when a snapshot was published.
            reading = false;
            _catalogLoading = false;
            if (!_dataLifecycleClosed)
            {
                UpdateSessionStatus();
                if (loaded) _status.Text = $"Data catalogue ready · {_datasets.Length:N0} retained partitions.";
            }
        }
    }
}
