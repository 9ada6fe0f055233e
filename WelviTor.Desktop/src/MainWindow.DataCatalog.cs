/*
 * Keeps the data catalogue panel in step with the session: background retention upkeep, filtering
 * and grouping, selection, provenance display, imports and a short head preview of a dataset.
 * Selection is held in _selectedDatasetIds as source-partition ids, and grid selection is rebuilt
 * from that set whenever the rows change. The _updating flag makes ApplyCatalogFilters return at
 * once while SelectDatasets or ApplyCatalogFilters itself is repopulating the grid, so their
 * control changes do not re-enter the filter. At most one import window is tracked at a time, and
 * a queue opens several files one after another. Previews use a version counter, a cancellation
 * source and a cache of up to eight small head reads so that only the newest request reaches the
 * preview window.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.Studio;
using WelviTor.Execution;
using WelviTor.Strategies;
using WelviTor.Providers;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Yields to the dispatcher at background priority first so pending UI work runs before
    /// maintenance starts. _dataLifecycleClosed is checked after each await because the window can
    /// close while the task is suspended.
    /// </summary>
    private async Task MaintainCatalogInBackgroundAsync(DatasetManifest[] snapshot)
    {
        try
        {
            await Dispatcher.Yield(DispatcherPriority.Background);
            if (_dataLifecycleClosed) return;
            LastMaintenanceResult = await _session.MaintainCatalogAsync(
                snapshot,
                _catalogCancellation.Token);
            if (_dataLifecycleClosed) return;
            // Collects ids whose status is retired or already_retired, then keeps only ids still
            // in the index. For example, with A retired, B already_retired and C kept, and only A
            // indexed, the known catalogue is updated to drop just A.
            var retired = Array.ConvertAll(Array.FindAll(LastMaintenanceResult.Items,
                    x => x.Status is "retired" or "already_retired"),
                x => x.DatasetId);
            retired = Array.FindAll(retired, _catalogIndex.ById.ContainsKey);
            if (retired.Length > 0)
                await UpdateKnownCatalogAsync([], retired);
            // Item errors do not stop the catalogue from being used; they are joined with " · "
            // into the retention note.
            var failures = Array.FindAll(LastMaintenanceResult.Items, x => x.Error is not null);
            if (failures.Length > 0)
                _retentionNote.Text = "Catalogue available. Retention needs attention: " +
                    string.Join(" · ", Array.ConvertAll(failures, x => x.Error!));
        }
        catch (OperationCanceledException) when (_catalogCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancellation through _catalogCancellation is silent; any other failure is reported
            // only while the data lifecycle is still open.
            if (!_dataLifecycleClosed)
                _retentionNote.Text = "Catalogue available. Background maintenance needs attention: " + ex.Message;
        }
    }
    /// <summary>
    /// The combo box shows Label through ToString; a null Value means no group restriction.
    /// </summary>
    private sealed record FolderChoice(string Label, string? Value)
    {
        public override string ToString()
        {
            return Label;
        }
    }

    public void SelectDataset(string id)
    {
        SelectDatasets(id);
    }

    /// <summary>
    /// Every id is checked before any state changes, so one unknown id throws ArgumentException and
    /// leaves the current selection untouched.
    /// </summary>
    public void SelectDatasets(params string[] ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var catalog = _catalogIndex.ById;
        foreach (var id in ids)
            if (!catalog.ContainsKey(id))
                throw new ArgumentException($"Dataset '{id}' is not in this workspace.", nameof(ids));
        if (ConsolidateDailyDatasets.IsChecked == true)
        {
            var wanted = ids.ToHashSet(StringComparer.Ordinal);
            // Expand the selected logical row back to the partitions that
            // currently exist. Do not use the manifest's historical part ids:
            // retention and optimization may already have replaced those
            // materialized parquet objects.
            var view = _catalogIndex.Apply(new CatalogFilter("", CatalogGrouping.Symbol, null, null, null, true, Preferences.DisplayTimeZoneId));
            ids = view.Rows
                .Where(row => row.DatasetIds.Any(wanted.Contains))
                .SelectMany(row => row.DatasetIds)
                .Distinct(StringComparer.Ordinal).ToArray();
        }

        _selectedDatasetIds.Clear();
        foreach (var id in ids)
        {
            _selectedDatasetIds.Add(id);
        }

        // _updating stops ApplyCatalogFilters from re-entering while the grid selection is
        // rebuilt; finally clears it even if the grid throws.
        _updating = true;
        try
        {
            DataGrid.SelectedItems.Clear();
            // With a logical whole-list selection, or 4096 or more visible items, the selection is
            // shown logically rather than by adding each row to SelectedItems. Otherwise every row
            // containing any selected id is added.
            if (_wholeListSelection is { } selection &&
                (selection.IsLogicalSelection || DataGrid.Items.Count >= 4096))
            {
                selection.UseLogicalDisplay();
            }
            else
            {
                foreach (CatalogRow dataset in DataGrid.Items)
                {
                    if (dataset.DatasetIds.Any(_selectedDatasetIds.Contains))
                    {
                        DataGrid.SelectedItems.Add(dataset);
                    }
                }
            }
        }
        finally
        {
            _updating = false;
        }

        // Runs only after the grid reflects the new set, so the summary and workflow listeners
        // read the final selection.
        UpdateDataSelection();
        OnWorkflowCatalogSelectionChanged();
    }
    public DatasetFolderTree DataFolders { get; }

    public void ApplyCatalogFilters(bool resetFolder = false)
    {
        // Returns while SelectDatasets or this method is repopulating controls, whose change
        // events would otherwise call back in here.
        if (_updating) return;
        try
        {
            var grouping = _groupBy.SelectedItem is CatalogGrouping value
                ? value
                : CatalogGrouping.Symbol;
            // In Folders grouping the folder tree supplies the path, otherwise the group combo
            // does; resetFolder drops the restriction altogether.
            var folder = resetFolder
                ? null
                : grouping == CatalogGrouping.Folders
                    ? DataFolders.SelectedPath
                    : (_folders.SelectedItem as FolderChoice)?.Value;
            var filter = new CatalogFilter(_catalogSearch.Text, grouping, folder,
                CatalogDateInput.Parse(_fromUtc.Text, Preferences.DisplayTimeZoneId, false),
                CatalogDateInput.Parse(_throughUtc.Text, Preferences.DisplayTimeZoneId, true),
                ConsolidateDailyDatasets.IsChecked == true, Preferences.DisplayTimeZoneId);
            var view = _catalogIndex.Apply(filter);
            // Any in-progress whole-list selection is cancelled because the rows it walks are
            // about to be replaced.
            _wholeListSelection?.Cancel();
            _updating = true;
            try
            {
                // "All groups" is put first with a null value, and each group label carries its
                // row count.
                var choices = new[] { new FolderChoice("All groups", null) }
                    .Concat(view.Groups.Select(group => new FolderChoice($"{group.Name}  ·  {group.Count}", group.Name))).ToArray();
                _folders.ItemsSource = choices;
                // Falls back to "All groups" when the previous folder is absent from the new view.
                _folders.SelectedItem = choices.FirstOrDefault(choice => choice.Value == folder) ?? choices[0];
                // Exactly one of the folder tree and the group combo is visible, depending on
                // whether grouping is by folders.
                DataFolders.Visibility = grouping == CatalogGrouping.Folders
                    ? Visibility.Visible : Visibility.Collapsed;
                _folders.Visibility = grouping == CatalogGrouping.Folders
                    ? Visibility.Collapsed : Visibility.Visible;
                DataFolders.SetFolders(view.Groups, folder);
                DataGrid.ItemsSource = view.Rows;
                // Unlike SelectDatasets, the 4096-row threshold switches to logical display only
                // when something is actually selected.
                if (_wholeListSelection is { } selection &&
                    (selection.IsLogicalSelection || (view.Rows.Length >= 4096 && _selectedDatasetIds.Count > 0)))
                {
                    selection.UseLogicalDisplay();
                }
                else
                {
                    foreach (var series in view.Rows)
                    {
                        if (series.DatasetIds.Any(_selectedDatasetIds.Contains))
                            DataGrid.SelectedItems.Add(series);
                    }
                }
            }
            finally
            {
                _updating = false;
            }

            UpdateDataSelection();
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            ErrorPresentation.Show(_selectionSummary, ex, context: ErrorContext.DataCatalog);
        }
    }

    /// <summary>
    /// At most two rows are returned, which is enough to tell one selected row from several. In
    /// logical selection mode SelectedItems is not populated, so rows are matched through their
    /// parts against _selectedDatasetIds.
    /// </summary>
    private CatalogRow[] SelectedDisplayRows()
    {
        IEnumerable<CatalogRow> selected = _wholeListSelection?.IsLogicalSelection == true
            ? DataGrid.Items.Cast<CatalogRow>().Where(row =>
                row.Parts.Any(part => _selectedDatasetIds.Contains(part.DatasetId)))
            : DataGrid.SelectedItems.Cast<CatalogRow>();
        return selected.Take(2).ToArray();
    }

    private void UpdateDataSelection()
    {
        UpdateDatasetActions();
        _selectionSummary.Text = (_bulkDatasetSelection ? "Selecting entire list… Escape cancels. " : "") +
            $"{DataGrid.Items.Count:N0} catalogue entries visible · {_datasets.Length:N0} retained source partitions · " +
            $"{_selectedDatasetIds.Count:N0} source partition(s) selected";
        // A combined row of several partitions gets its own summary. When details are open, the
        // JSON lists all parts up to 32; beyond that, for example with 40 parts, it shows
        // PartCount 40, the first 32 parts and a note.
        if (DataGrid.SelectedItem is CatalogRow series && series.PartCount > 1)
        {
            _provenanceSummary.Text =
                $"{series.DisplayName} · {series.Rows:N0} rows across {series.PartCount:N0} source files. " +
                    "All selected days are used together in research. Turn off Combine daily files to inspect or edit a single partition.";
            // JSON is produced only while the details expander is open and is cleared otherwise.
            if (ProvenanceDetails.IsExpanded)
                _provenanceJson.Text = series.PartCount <= 32
                    ? Serialize(series.Parts)
                    : Serialize(new
                    {
                        series.PartCount,
                        FirstReceiptIds = series.Parts.Take(32).ToArray(),
                        Note = "First 32 source partitions shown. Filter by date to inspect a narrower range."
                    });
            else
                _provenanceJson.Clear();
            return;
        }
        // When no grid item is selected, as in logical selection, the manifest of an entry from
        // _selectedDatasetIds is used instead.
        var dataset = (DataGrid.SelectedItem as CatalogRow)?.Manifest
            ?? (_selectedDatasetIds.FirstOrDefault() is { } selectedId
                ? _catalogIndex.ById.GetValueOrDefault(selectedId) : null);
        if (dataset is null)
        {
            _provenanceSummary.Text = "Select a dataset to preview its metadata and recorded source evidence.";
            _provenanceJson.Clear();
            return;
        }

        _provenanceSummary.Text =
            $"SOURCE  {dataset.Source.FileName}  ·  {dataset.Source.Bytes:N0} bytes  ·  " +
            $"{dataset.Events.Count:N0} normalized events  ·  {dataset.Metadata.PriceBasis} price basis";
        if (ProvenanceDetails.IsExpanded)
            _provenanceJson.Text = Serialize(dataset);
        else
            _provenanceJson.Clear();
    }

    /// <summary>
    /// After installing samples and refreshing, an empty selection falls back to the
    /// sample_v2_trades stream, or else to the first dataset. The selected data is then handed to
    /// every workflow operation, provided something is selected.
    /// </summary>
    public async Task InstallSamplesAsync()
    {
        await Track(_session.InstallEnhancedSamplesAsync());
        await RefreshCatalogAsync();
        if (_selectedDatasetIds.Count == 0)
        {
            var series = _datasets.FirstOrDefault(dataset =>
                    dataset.Metadata.StreamId == "sample_v2_trades") ??
                _datasets.FirstOrDefault();
            if (series is not null) SelectDataset(series.DatasetId);
        }
        foreach (var operation in Enum.GetValues<WorkflowOperation>())
        {
            if (_selectedDatasetIds.Count > 0) UseSelectedData(operation);
        }

        _status.Text = _session.Status;
    }

    public ImportDataWindow? ImportWindow { get; private set; }
    /// <summary>
    /// Throws while the session is busy and brings an existing import window forward instead of
    /// opening a second one.
    /// </summary>
    public void OpenDirectImport()
    {
        if (_session.IsBusy)
            throw new InvalidOperationException("Wait for the active operation before importing.");
        if (ImportWindow is { } existing)
        {
            existing.Activate();
            return;
        }

        var picker = ImportDataWindow.SourcePicker();
        picker.Multiselect = true;
        if (picker.ShowDialog(this) != true) return;
        // When every picked file ends in .dbn.zst or .parquet or is accepted for automatic CSV
        // import, they open together as one batch. Otherwise a single file opens the import window
        // and several files are queued.
        if (picker.FileNames.All(x => x.EndsWith(".dbn.zst", StringComparison.OrdinalIgnoreCase) ||
                x.EndsWith(".parquet", StringComparison.OrdinalIgnoreCase) ||
                AutomaticCsvImport.Supports(x)))
        {
            OpenDatabentoFiles(picker.FileNames);
            return;
        }
        if (picker.FileNames.Length == 1) OpenImportPath(picker.FileName);
        else OpenImportQueue(picker.FileNames);
    }

    private void OpenImportQueue(IEnumerable<string> paths)
    {
        // Duplicate paths are dropped, ignoring case, before queueing.
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase)) _importQueue.Enqueue(path);
        OpenNextImport();
    }

    /// <summary>
    /// Each opened window's Closed handler dequeues the next path, so queued files open one at a
    /// time.
    /// </summary>
    private void OpenNextImport()
    {
        if (_importQueue.Count == 0) return;
        var path = _importQueue.Dequeue();
        if (path.EndsWith(".dbn.zst", StringComparison.OrdinalIgnoreCase))
        {
            OpenDatabentoFiles([path]).Closed += (_, _) => OpenNextImport();
            return;
        }
        var window = OpenImportPath(path);
        // The count in the title is taken after dequeue, so it shows the files still waiting
        // behind this one.
        window.Title = $"Import {System.IO.Path.GetFileName(path)} · {_importQueue.Count} file(s) remaining";
        window.Closed += (_, _) => OpenNextImport();
    }

    /// <summary>
    /// Only one import window is tracked. Its Closed handler clears ImportWindow only if it still
    /// refers to this window, so a newer window is not forgotten.
    /// </summary>
    public ImportDataWindow OpenImportPath(string path)
    {
        if (_session.IsBusy)
            throw new InvalidOperationException("Wait for the active operation before importing.");
        if (ImportWindow is { } existing)
        {
            existing.Activate();
            return existing;
        }

        var window = new ImportDataWindow(this, path) { Owner = this };
        ImportWindow = window;
        window.Closed += (_, _) =>
        {
            if (ImportWindow == window) ImportWindow = null;
        };
        window.Show();
        return window;
    }

    internal Task<ImportSourcePreview> PreviewImportSourceAsync(ImportRequest request, CancellationToken token)
    {
        return _session.Catalog.PreviewSourceAsync(request, token);
    }

    internal async Task<DatasetManifest> PublishDirectImportAsync(ImportRequest request, CancellationToken token)
    {
        // Goes through Track like the other session imports, unlike the preview call above.
        return await Track(_session.ImportAsync(request, token));
    }

    private async Task ImportDialogAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open a mapped JSON ImportRequest",
            Filter = "Import request (*.json)|*.json",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;
        var text = await File.ReadAllTextAsync(dialog.FileName);
        // A JSON document that deserializes to null is rejected as empty, and a relative
        // sourcePath is rejected before any import starts.
        var request = JsonSerializer.Deserialize<ImportRequest>(text, Json) ??
            throw new InvalidDataException("Import request is empty.");
        if (!System.IO.Path.IsPathFullyQualified(request.SourcePath))
            throw new InvalidDataException("ImportRequest.sourcePath must be absolute.");
        var manifest = await Track(_session.ImportAsync(request));
        // The new manifest is merged into the catalogue before selection, because SelectDatasets
        // throws for ids missing from the index.
        await IncludeImportedDatasetsAsync([manifest]);
        SelectDataset(manifest.DatasetId);
    }

    public DatasetPreviewWindow? DataPreviewWindow { get; private set; }
    public Task? DatasetPreviewCompletion { get; private set; }
    private void InitializeDatasetPreview()
    {
        // A double-click is recognised in two steps: the press records the row and position, and
        // the release confirms the gesture. Both values are reset on every press so an earlier
        // press cannot leak into this one.
        DataGrid.PreviewMouseLeftButtonDown += (_, e) =>
        {
            pointerDataset = null;
            pointerClickCount = 0;
            // Selected count 1 is passed here because the grid may not have updated its selection
            // at press time; the real count is checked on release.
            if (!AllowsDatasetPreviewGesture(Keyboard.Modifiers, e.ClickCount, 1, false))
                return;
            if (Ancestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item is not CatalogRow row)
                return;
            pointerDataset = row.DatasetId;
            pointerClickCount = e.ClickCount;
            pointerStart = e.GetPosition(DataGrid);
        };
        // handledEventsToo lets this handler see releases the DataGrid has already marked handled.
        DataGrid.AddHandler(
            MouseLeftButtonUpEvent,
            new MouseButtonEventHandler((_, e) =>
        {
            var dataset = pointerDataset;
            var clickCount = pointerClickCount;
            pointerDataset = null;
            pointerClickCount = 0;
            if (dataset is null ||
                !AllowsDatasetPreviewGesture(Keyboard.Modifiers, clickCount,
                    DataGrid.SelectedItems.Count, false))
                return;
            var position = e.GetPosition(DataGrid);
            // Movement beyond the system drag distance between press and release counts as a drag,
            // so no preview opens.
            if (Math.Abs(position.X - pointerStart.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(position.Y - pointerStart.Y) > SystemParameters.MinimumVerticalDragDistance) return;
            var row = Ancestor<DataGridRow>(e.OriginalSource as DependencyObject);
            // The release must land on the same dataset's row, and that row must be the only
            // selected one.
            if (row?.Item is CatalogRow catalogRow && catalogRow.DatasetId == dataset &&
                DataGrid.SelectedItems.Count == 1 && row.IsSelected)
                DatasetPreviewCompletion = OpenDatasetPreviewAsync(dataset);
        }), handledEventsToo: true);
        // Leaving the grid, or losing capture while the pointer is outside it, abandons the
        // pending gesture.
        DataGrid.MouseLeave += (_, _) => pointerDataset = null;
        DataGrid.LostMouseCapture += (_, _) =>
        {
            if (!DataGrid.IsMouseOver) pointerDataset = null;
        };
        DataGrid.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) pointerDataset = null;
            // Enter with no modifiers previews the single display row and is marked handled so the
            // grid does not also act on it.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None &&
                SelectedDisplayRows() is { Length: 1 } selected)
            {
                e.Handled = true;
                DatasetPreviewCompletion = OpenDatasetPreviewAsync(selected[0].DatasetId);
            }
        };
        // When the main window closes, the version is bumped and the request cancelled so any
        // in-flight preview is discarded; the cached reads are then released.
        Closed += (_, _) =>
        {
            previewVersion++;
            previewCancellation?.Cancel();
            DataPreviewWindow?.Close();
            previewCache.Clear();
        };
    }
    /// <summary>
    /// Both call sites pass dragged as false and check movement themselves.
    /// </summary>
    public static bool AllowsDatasetPreviewGesture(
        ModifierKeys modifiers, int clickCount, int selectedCount, bool dragged) =>
        modifiers == ModifierKeys.None && clickCount == 2 && selectedCount == 1 && !dragged;

    /// <summary>
    /// Walks up visual parents for Visual elements and logical parents otherwise, so clicks on
    /// content elements such as text runs still find their row.
    /// </summary>
    private static T? Ancestor<T>(DependencyObject? value) where T : DependencyObject
    {
        while (value is not null)
        {
            if (value is T result) return result;
            value = value is Visual ? VisualTreeHelper.GetParent(value) : LogicalTreeHelper.GetParent(value);
        }
        return null;
    }

    public async Task OpenDatasetPreviewAsync(string datasetId)
    {
        // SingleOrDefault also throws when two active datasets share the id.
        var dataset = (_datasets.SingleOrDefault(item => item.DatasetId == datasetId)) ??
            throw new InvalidOperationException("Select an active dataset to preview.");
        // Raising the version and cancelling the previous source makes any older preview still
        // running discard its result.
        var version = ++previewVersion;
        previewCancellation?.Cancel();
        previewCancellation?.Dispose();
        var cancellation = previewCancellation = new CancellationTokenSource();
        var window = DataPreviewWindow;
        if (window is null)
        {
            window = new DatasetPreviewWindow(this) { Owner = this };
            DataPreviewWindow = window;
            // Closing the preview window invalidates the running request as well, but only while
            // it is still the tracked window.
            window.Closed += (_, _) =>
            {
                if (DataPreviewWindow == window)
                {
                    DataPreviewWindow = null;
                    previewVersion++;
                    previewCancellation?.Cancel();
                }
            };
            window.Show();
        }
        window.ShowLoading(dataset);
        try
        {
            // When the visible row combines several partitions, the preview reads across all of
            // them; otherwise just the dataset is read.
            var series = DataGrid.Items.OfType<CatalogRow>().FirstOrDefault(x =>
                x.DatasetIds.Contains(datasetId));
            var parts = series?.Parts ?? [dataset];
            var records = new List<DatasetPreviewRow>();
            var bytes = 0L;
            foreach (var part in parts)
            {
                if (!previewCache.TryGetValue(part.DatasetId, out var partial))
                {
                    partial = await _session.Catalog.ReadHeadPreviewAsync(part.DatasetId, cancellation.Token);
                    // Bound UI memory: never retain a large preview or an
                    // unbounded number of them. At most eight previews stay cached.
                    if (partial.BytesRead <= 1024 * 1024)
                    {
                        // When eight previews are already cached, the entry returned first by Keys
                        // is evicted. Reads over 1 MiB are used but never cached.
                        if (previewCache.Count >= 8)
                        {
                            previewCache.Remove(previewCache.Keys.First());
                        }
                        previewCache[part.DatasetId] = partial;
                    }
                }
                // Re-checked after every await, since a newer request or a close may have taken
                // over meanwhile.
                if (version != previewVersion || cancellation.IsCancellationRequested) return;
                bytes += partial.BytesRead;
                // Takes only as many records as still fit under ten and renumbers them across
                // parts. With six records in part A and eight in B, A gives records 1 to 6, B
                // gives 7 to 10, and the loop stops.
                foreach (var row in partial.Records.Take(10 - records.Count))
                    records.Add(row with { Record = records.Count + 1 });
                if (records.Count == 10) break;
            }
            // The preview is attributed to the first part, while its byte count covers every part
            // that was read.
            var preview = new DatasetHeadPreview(parts[0], records.ToArray(), bytes);
            if (version == previewVersion && !cancellation.IsCancellationRequested && DataPreviewWindow == window)
                window.ShowPreview(preview, series);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception failure)
        {
            // A failure is shown only if this request is still the current one for the same
            // window.
            if (version == previewVersion && DataPreviewWindow == window)
                window.ShowFailure("Cannot preview this dataset: " + failure.Message);
        }
    }
}
