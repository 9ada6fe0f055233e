/*
 * Runs a batch import of files in a WPF window. The constructor lays out the window and adds one
 * "Waiting" row per distinct path, and the Loaded event starts RunAsync. RunAsync first inspects
 * every path's metadata on a worker thread and notes which missing CSV values fall back to the
 * settings defaults. It then hands the paths to the owner's import routine, swapping grid rows as
 * progress reports arrive. When the import ends, it rebuilds the grid from the result and starts a
 * catalogue refresh. The shared running flag decides whether the button and window closing cancel
 * or close, and whether dropped rows can be inspected.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using WelviTor.Data;
using WelviTor.Studio;

namespace WelviTor.Desktop;

public sealed class DatabentoBatchWindow : Window
{
    private readonly MainWindow owner;
    private readonly string[] paths;
    /// <summary>
    /// One token source is shared by metadata inspection, the import, the cancel button and the
    /// closing handler. It is disposed when the window has closed.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    private readonly ObservableCollection<BatchImportItem> items = new();
    private readonly TextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 10, 0, 10),
    };
    private readonly Button cancel = new()
    {
        Content = "Cancel import",
        Margin = new Thickness(0, 0, 10, 0),
    };
    private readonly Button dropped = new()
    {
        Content = "Inspect dropped rows…",
        IsEnabled = false,
        Margin = new Thickness(10, 0, 0, 0),
    };
    private readonly TextBlock title = new() { FontSize = 23 };
    private readonly TextBlock metadataNote = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8),
        Visibility = Visibility.Collapsed,
    };
    private readonly TextBlock workerNote = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 8),
    };
    /// <summary>
    /// Set when RunAsync starts and cleared once the result is stored or in its finally block.
    /// While it is true, the button cancels instead of closing, and window closing is refused.
    /// </summary>
    private bool running;
    /// <summary>
    /// Report path shown in the open dropped-rows window, so that asking for the same report again
    /// activates that window instead of opening another.
    /// </summary>
    private string? inspectedReportPath;
    public DroppedRowsWindow? DroppedRowsWindow { get; private set; }
    public string MetadataDefaultsText => metadataNote.Text;
    public DataGrid FilesGrid { get; }
    public BatchImportResult? Result { get; private set; }
    public Task? ImportTask { get; private set; }
    public Task? CatalogRefreshTask { get; private set; }
    public string StatusText => status.Text;
    public bool IsImportRunning => running;

    public DatabentoBatchWindow(MainWindow owner, string[] paths)
    {
        ExecutionChartRendering.Install(this);
        this.owner = owner;
        ImportDefaults = owner.Preferences.MissingCsvImportDefaults();
        // Duplicates are removed without regard to case, so "a.csv" and "A.CSV" give a single grid
        // row and a single import entry.
        this.paths = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        Title = "Import files — WelviTorer Studio";
        Width = 1000;
        Height = 600;
        MinWidth = 720;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StudioTheme.Install(this, owner.CurrentTheme);
        Grid root = new() { Margin = new Thickness(22) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        StackPanel header = new();
        // The worker count shown is the smaller of the file count and the recommended parallelism.
        // For example, 3 files with a recommendation of 8 reads "3 parallel workers".
        title.Text = string.Concat("Importing ", this.paths.Length, " file(s) · ", Math.Min(this.paths.Length, ImportParallelism.Recommended), " parallel workers");
        header.Children.Add(title);
        header.Children.Add(new TextBlock
        {
            Text = "Invalid rows are skipped and available for inspection after import. Compatible daily files appear together by symbol in Data.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 15),
        });
        header.Children.Add(workerNote);
        AutomationProperties.SetAutomationId(metadataNote, "BatchImportDefaults");
        header.Children.Add(metadataNote);
        root.Children.Add(header);

        FilesGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            EnableRowVirtualization = true,
        };
        foreach ((string columnHeader, string binding, double width) in new (string, string, double)[]
                 { ("File", nameof(BatchImportItem.FileName), 2.0), ("Status", nameof(BatchImportItem.Status), 1.3), ("Details", nameof(BatchImportItem.Details), 2.5) })
        {
            FilesGrid.Columns.Add(new DataGridTextColumn
            {
                Header = columnHeader,
                Binding = new System.Windows.Data.Binding(binding),
                Width = new DataGridLength(width, DataGridLengthUnitType.Star),
            });
        }
        FilesGrid.ItemsSource = items;
        AutomationProperties.SetAutomationId(FilesGrid, "BatchImportFiles");
        Grid.SetRow(FilesGrid, 1);
        root.Children.Add(FilesGrid);

        FrameworkElement statusContent = ErrorPresentation.Wrap(status, "BatchImportStatus");
        AutomationProperties.SetAutomationId(statusContent, "BatchImportStatus");
        Grid.SetRow(statusContent, 2);
        root.Children.Add(statusContent);
        StackPanel controls = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        controls.Children.Add(cancel);
        controls.Children.Add(dropped);
        AutomationProperties.SetAutomationId(cancel, "BatchImportClose");
        AutomationProperties.SetAutomationId(dropped, "InspectDroppedRows");
        Grid.SetRow(controls, 3);
        root.Children.Add(controls);
        Content = root;

        foreach (string path in this.paths)
            items.Add(new BatchImportItem(path, "Waiting", "", []));
        // One button serves two roles: during an import it requests cancellation, otherwise it
        // closes the window. RunAsync's finally block relabels it "Close".
        cancel.Click += (_, _) =>
        {
            if (running)
                cancellation.Cancel();
            else
                Close();
        };
        dropped.Click += (_, _) => OpenDroppedRows();
        FilesGrid.SelectionChanged += (_, _) => UpdateDroppedRowsAction();
        Closing += OnClosing;
        Closed += (_, _) => cancellation.Dispose();
        // The ??= means a later Loaded event reuses the existing task instead of starting a second
        // import.
        Loaded += (_, _) => ImportTask ??= RunAsync();
    }

    public CsvImportDefaults ImportDefaults { get; }

    private async Task RunAsync()
    {
        try
        {
            // Set before the metadata inspection, so that a click or a close during inspection
            // cancels instead of closing.
            running = true;
            title.Text = "Checking import metadata…";
            workerNote.Text = ImportParallelism.Describe(paths.Length);
            // Inspection runs on the thread pool to keep the UI responsive. The token is also
            // passed to Task.Run, so a cancellation made before the task starts skips it entirely.
            CsvMetadataReview[] previews = await Task.Run(
                () => CsvBatchReview.InspectAsync(paths, cancellation.Token),
                cancellation.Token);
            if (previews.Length > 0)
            {
                List<string> missing = new();
                if (previews.Any(x => x.NeedsTimeZone))
                    missing.Add("source time zone " + ImportDefaults.SourceTimeZone);
                if (previews.Any(x => x.NeedsCurrency))
                    missing.Add("price currency " + ImportDefaults.Currency);
                metadataNote.Text = "Missing CSV values use Settings: " + string.Join(" · ", missing) +
                    ". Source values take precedence. Change imported values with Edit metadata.";
                metadataNote.Visibility = Visibility.Visible;
            }
            // Turns a cancellation that the inspection did not observe itself into
            // OperationCanceledException before the import begins.
            cancellation.Token.ThrowIfCancellationRequested();
            title.Text = "Importing " + paths.Length + " file(s) · " + Math.Min(paths.Length, ImportParallelism.Recommended) + " parallel workers";
            BatchImportResult result = await owner.ImportDatabentoFilesAsync(
                paths, new Progress<BatchImportItem>(item =>
                {
                    // Reports that arrive after running is cleared are ignored, so they cannot
                    // overwrite the final rows from the result.
                    if (!running) return;
                    for (int index = 0; index < items.Count; index++)
                    {
                        if (items[index].Path == item.Path)
                        {
                            // Assigning a new element raises a collection change, which makes the
                            // grid redraw that row.
                            items[index] = item;
                            break;
                        }
                    }
                    // The finished count is recounted from the rows on every report. For example,
                    // 2 of 5 rows finished gives "2 / 5 files completed · name · status".
                    status.Text = $"{items.Count(x => x.IsFinished)} / {paths.Length} files completed · {Path.GetFileName(item.Path)} · {item.Status}";
                }),
                cancellation.Token, csvDefaults: ImportDefaults);
            Result = result;
            // The selection is captured before Clear, because clearing the rows drops it.
            string? selectedPath = (FilesGrid.SelectedItem as BatchImportItem)?.Path;
            running = false;
            items.Clear();
            foreach (BatchImportItem item in Result.Items)
                items.Add(item);
            // The selection goes to the previously selected file, else the first file with dropped
            // rows, else the first row. This lets the inspect button become usable right away.
            FilesGrid.SelectedItem = items.FirstOrDefault(x => x.Path == selectedPath) ??
                items.FirstOrDefault(x => x.DropReport?.Count > 0) ??
                items.FirstOrDefault();
            // Any status not starting with "Imported" counts as a failure. For example, 5 results
            // with 4 starting "Imported" add "· 1 file(s) could not be imported".
            int failed = Result.Items.Count(x => !x.Status.StartsWith("Imported", StringComparison.Ordinal));
            title.Text = "Import finished";
            status.Text = $"{Result.Items.Length} / {paths.Length} files completed · {Result.Summary}" +
                (failed > 0 ? $" · {failed} file(s) could not be imported" : "");
            UpdateDroppedRowsAction();
        }
        catch (OperationCanceledException)
        {
            // Rows keep their last reported state, because the grid is rebuilt only on success.
            status.Text = "Import cancelled. Completed datasets are kept.";
        }
        catch (Exception exception)
        {
            ErrorPresentation.Show(status, exception, ErrorContext.Import, "Import files");
        }
        finally
        {
            // Runs on every exit path, so the button then closes the window and a later close
            // request is no longer refused.
            running = false;
            cancel.Content = "Close";
            UpdateDroppedRowsAction();
        }
        // The refresh starts only when an import result exists. RunAsync does not await it; it is
        // exposed through CatalogRefreshTask instead.
        if (Result is not null)
            CatalogRefreshTask = RefreshCatalogAsync(Result);
    }

    private async Task RefreshCatalogAsync(BatchImportResult result)
    {
        try
        {
            await owner.RefreshAfterBatchImportAsync(result);
        }
        catch (Exception exception)
        {
            // A refresh failure is reported only while the window is still visible. Otherwise it
            // is swallowed.
            if (IsVisible)
            {
                status.Text = string.Concat(
                    result.Summary,
                    " · Catalogue refresh failed: ",
                    exception.Message);
            }
        }
    }

    private void UpdateDroppedRowsAction()
    {
        // The button is enabled only when no import is running, a result exists, and the selected
        // row has a non-empty drop report.
        dropped.IsEnabled = !running && Result is not null &&
            FilesGrid.SelectedItem is BatchImportItem { DropReport.Count: > 0 };
        dropped.ToolTip = FilesGrid.SelectedItem is not BatchImportItem selected
            ? "Select an imported file to inspect its dropped rows."
            : selected.DropReport is { Count: > 0 }
                ? "Inspect dropped rows from " + selected.FileName
                : "No dropped-row report is available for this file.";
    }

    public void OpenDroppedRows()
    {
        // These are the same conditions as the button's enablement, so a direct call does nothing
        // when the button would be disabled.
        if (running || Result is null || FilesGrid.SelectedItem is not BatchImportItem item ||
            item.DropReport is not { Count: > 0 } report)
        {
            return;
        }
        // Only one dropped-rows window is kept: the same report reactivates it, and a different
        // report closes it and opens a new one.
        if (DroppedRowsWindow is { IsVisible: true } existing)
        {
            if (inspectedReportPath == report.Path)
            {
                existing.Activate();
                return;
            }
            existing.Close();
        }
        inspectedReportPath = report.Path;
        DroppedRowsWindow = new DroppedRowsWindow(
            new[] { report }, owner.CurrentTheme, item.Path)
        {
            // The main window owns it, so closing this batch window does not close the
            // dropped-rows window.
            Owner = owner,
        };
        DroppedRowsWindow.Show();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!running)
            return;
        // Closing is refused while an import runs. Cancellation is requested instead, and once
        // RunAsync finishes, running is false and the next close goes through.
        e.Cancel = true;
        cancellation.Cancel();
        status.Text = "Cancelling active files; waiting for cleanup…";
    }
}
