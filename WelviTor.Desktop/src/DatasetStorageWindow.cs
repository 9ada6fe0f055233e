/*
 * Runs storage compaction over the whole data catalog from a small window, showing live counts and
 * the workspace drive's free space. RunAsync owns a CancellationTokenSource for each run, and that
 * field being non-null is the single "running" flag used by the guard, the pause button, the close
 * handler and IsCompacting. Progress reports are not drawn directly: SnapshotProgress keeps only
 * the latest one, and a 250 ms DispatcherTimer on the UI thread reads it. Pause and window close
 * both cancel the token. A close during a run is deferred until RunAsync's cleanup finishes, and
 * that cleanup then closes the window.
 */
using WelviTor.Data;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WelviTor.Desktop;

public sealed class DatasetStorageWindow : Window
{
    private readonly DataCatalog catalog;
    private readonly string workspace;
    private readonly TextBlock status;
    private readonly TextBlock failure;
    private readonly Button start;
    private readonly Button pause;
    private readonly ProgressBar activity;
    /// <summary>
    /// One instance is reused across runs, so its last snapshot and failure text carry over into
    /// the next run until new reports replace them.
    /// </summary>
    private readonly SnapshotProgress progress;
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Set when the user closes during a run; RunAsync's cleanup reads it and closes the window
    /// once the run has stopped.
    /// </summary>
    private bool closeAfterPause;

    public StorageCompactionSummary? Result { get; private set; }
    public bool IsCompacting => cancellation is not null;
    public DatasetStorageWindow(MainWindow owner, DataCatalog catalog, string workspace)
    {
        status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 14, 0, 12) };
        failure = new() { TextWrapping = TextWrapping.Wrap };
        start = new() { Content = "Compact existing datasets", Margin = new(0, 0, 8, 0) };
        pause = new() { Content = "Pause", IsEnabled = false };
        activity = new() { Height = 5, Margin = new(0, 12, 0, 0), Visibility = Visibility.Collapsed };
        progress = new();
        this.catalog = catalog;
        this.workspace = workspace;
        Owner = owner;
        Title = "Dataset storage — WelviTorer Studio";
        Width = 740; Height = 440; MinWidth = 600; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ExecutionChartRendering.Install(this);
        StudioTheme.Install(this, owner.CurrentTheme);
        AutomationProperties.SetAutomationId(this, "DatasetStorageWindow");
        AutomationProperties.SetAutomationId(start, "CompactDatasetStorage");
        AutomationProperties.SetAutomationId(pause, "PauseDatasetCompaction");

        var layout = new StackPanel { Margin = new(24) };
        layout.Children.Add(new TextBlock
        { Text = "Dataset storage", FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 16) });
        layout.Children.Add(new TextBlock
        {
            Text = "New imports use shared compressed originals and compressed replay data. Decoded CSV is recreated when needed; binary conversions retain a compressed checkpoint.",
            TextWrapping = TextWrapping.Wrap
        });
        layout.Children.Add(new TextBlock
        {
            Text = "Compact datasets imported before M166 to reclaim space. Each dataset needs this only once; new imports are already compact. Each replacement is verified before its old copies are removed. Saved runs and dataset identities are preserved. Datasets currently in use are skipped. You can pause and resume safely. Compacted datasets require M166 or later.",
            TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 8)
        });
        status.Text = FreeSpace();
        layout.Children.Add(status);
        layout.Children.Add(failure);
        var commands = new WrapPanel { Margin = new(0, 16, 0, 0) };
        commands.Children.Add(start); commands.Children.Add(pause);
        layout.Children.Add(commands);
        layout.Children.Add(activity);
        var unloaded = new Button
        {
            Content = "Manage data unloaded by older versions…",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new(0, 14, 0, 0)
        };
        AutomationProperties.SetAutomationId(unloaded, "LegacyUnloadedData");
        unloaded.Click += (_, _) => owner.OpenUnloadedDatasets();
        layout.Children.Add(unloaded);
        Content = new ScrollViewer { Content = layout, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        StudioTheme.Bind(status, TextBlock.ForegroundProperty, "Studio.Muted");

        start.Click += async (_, _) => await RunAsync();
        // Only requests the stop; the buttons and status are restored by RunAsync when the catalog
        // call returns or throws.
        pause.Click += (_, _) =>
        {
            cancellation?.Cancel();
            pause.IsEnabled = false;
            status.Text = "Pausing safely…";
        };
        // The first close attempt is cancelled and turned into a pause; the second Close, from
        // RunAsync's finally, finds cancellation null and goes through.
        Closing += (_, e) =>
        {
            if (cancellation is null) return;
            e.Cancel = true;
            closeAfterPause = true;
            cancellation.Cancel();
        };
    }

    private string FreeSpace()
    {
        try
        {
            // 1073741824 is 2^30 bytes per GiB; e.g. 53,687,091,200 free bytes show as "50.0 GiB".
            double gib = new DriveInfo(Path.GetPathRoot(workspace)!).AvailableFreeSpace / 1073741824.0;
            return $"Workspace drive free space: {gib:F1} GiB.";
        }
        catch (IOException) { return ""; }
    }

    private async Task RunAsync()
    {
        // Ignores a second start while a run is active.
        if (cancellation is not null) return;
        var stop = new CancellationTokenSource();
        try
        {
            cancellation = stop;
            start.IsEnabled = false; pause.IsEnabled = true; Result = null;
            failure.Text = ""; activity.Visibility = Visibility.Visible; activity.IsIndeterminate = true;
            status.Text = "Verifying and compressing data. Large datasets can take several minutes.";
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            timer.Tick += (_, _) =>
            {
                var snapshot = progress.Latest;
                // Null until the catalog reports for the first time, so the initial message stays
                // up.
                if (snapshot is null) return;
                status.Text = $"{snapshot.Examined:N0} examined · {snapshot.Compacted:N0} compacted · {snapshot.AlreadyCompact:N0} already compact · {snapshot.Protected:N0} protected · {snapshot.Skipped:N0} skipped · {snapshot.Failed:N0} need attention\n{FreeSpace()}";
                failure.Text = progress.Failure ?? "";
            };
            timer.Start();
            try
            {
                // Awaited from a UI event handler, so the code after it resumes on the UI thread;
                // a pause can also end here normally, reported through Result.Cancelled.
                Result = await catalog.CompactStorageAsync(progress, stop.Token);
                var value = Result.Progress;
                status.Text = $"{(Result.Cancelled ? "Paused" : "Finished")} · {value.Compacted:N0} compacted · {value.AlreadyCompact:N0} already compact · {value.Protected:N0} protected · {value.Skipped:N0} skipped · {value.Failed:N0} need attention\n{FreeSpace()}";
                failure.Text = progress.Failure ?? "";
            }
            catch (OperationCanceledException)
            {
                status.Text = "Paused. Resume compaction to continue.";
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
            {
                status.Text = "Compaction needs attention. Existing data is retained.";
                failure.Text = ex.Message;
            }
            finally
            {
                // Cancellation is cleared before Close so the Closing handler lets the window
                // close instead of deferring again.
                timer.Stop(); cancellation = null;
                start.IsEnabled = true; start.Content = "Resume / compact datasets";
                pause.IsEnabled = false; activity.IsIndeterminate = false; activity.Visibility = Visibility.Collapsed;
                if (closeAfterPause) Close();
            }
        }
        finally
        {
            // Disposed only after the field was cleared, so the pause and close handlers can no
            // longer reach this source.
            stop.Dispose();
        }
    }

    /// <summary>
    /// Report may be called from the compaction's threads; it only stores references, using
    /// volatile writes, and the UI timer reads them with volatile reads.
    /// </summary>
    private sealed class SnapshotProgress : IProgress<StorageCompactionProgress>
    {
        private StorageCompactionProgress? latest;
        private string? failure;
        public StorageCompactionProgress? Latest => Volatile.Read(ref latest);
        public string? Failure => Volatile.Read(ref failure);
        public void Report(StorageCompactionProgress value)
        {
            Volatile.Write(ref latest, value);
            var last = value.Last;
            // Keeps the latest failed or cleanup_pending detail, cut to 1000 characters; later
            // successful reports do not clear it.
            if (last is { Status: "failed" or "cleanup_pending" } &&
                last.Detail is { } detail)
                Volatile.Write(ref failure, detail.Length > 1000 ? detail[..1000] : detail);
        }
    }
}
